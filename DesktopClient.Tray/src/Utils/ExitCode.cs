namespace DesktopClient.Tray.Utils
{
    /// <summary>
    /// Process exit codes. App.Application_Exit skips stopping the core for code 2, the second
    /// instance that never started it; 3 (mount given up) and 4 (no data folder) are written as
    /// literals where they are used.
    /// </summary>
    public enum ExitCode
    {
        ERROR_INVALID_FUNCTION = 1,
        ERROR_ALREADY_RUNNING = 2
    }

    public static class ExitCodeExtensions
    {
        public static int GetCode(this ExitCode exitCode)
        {
            return (int)exitCode;
        }
    }
}
