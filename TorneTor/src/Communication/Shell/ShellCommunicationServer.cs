namespace TorneTor.Communication.Shell
{
    /// <summary>
    /// Overlay states the shell side can show for a file; callers may rely on the member order.
    /// </summary>
    enum OverlayType
    {
        PENDING_CHANGE,
        CONFLICT,
        SYNCING,
        SYNCED,
        ERROR
    }
    
    /// <summary>
    /// Server answering Windows shell requests, for example which overlay to draw for a path.
    /// </summary>
    public interface ShellCommunicationServer
    {
        // starts a thread for listening to windows shell requests.
        void Start();

        // stops the listening thread 
        void Stop();
    }

}
