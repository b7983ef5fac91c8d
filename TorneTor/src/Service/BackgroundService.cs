namespace TorneTor.Service
{
    /// <summary>
    /// Runs work in the background; RequestRun starts a cycle early without waiting for the usual
    /// interval.
    /// </summary>
    public interface BackgroundService
    {
        // starts the service
        void Start();

        // stops the service
        void Stop();

        // request immediate activation
        void RequestRun();
    }

}
