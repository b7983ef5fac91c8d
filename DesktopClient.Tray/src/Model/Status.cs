namespace DesktopClient.Tray.Model
{
    /// <summary>
    /// State shown by the tray icon.
    /// </summary>
    public enum Status
    {
        UP_TO_DATE,
        SYNCING,
        ERROR
    }
}
