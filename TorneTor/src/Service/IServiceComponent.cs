namespace TorneTor.Service
{
    /// <summary>
    /// The bool gives the new state: true when connected.
    /// </summary>
    public delegate void ConnectivityStateChangeHandler(bool isConnected);

    /// <summary>
    /// Unit of work that a BackgroundService calls again and again.
    /// </summary>
    public interface IServiceComponent
    {
        // invoked periodically by a BackgroundService implementation to do this components work
        void DoWork();
    }
}
