namespace TorneTor.CommunicationService
{
    /// <summary>
    /// Where the shell service listens; the Explorer extension and CoreShellConnection call it
    /// there.
    /// </summary>
    public static class CommunicationConfig
    {
        public const string ShellCommunicationUrl = "net.pipe://localhost/TorneTor/ShellCommunication";
    }
}
