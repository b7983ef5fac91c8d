namespace DesktopClient.Tray.Windows.Settings
{
    public interface ISettingsWindow
    {
        bool IsVisible();

        void Show();

        /// <summary>
        /// Refreshes every tab, e.g. after a login was added or removed.
        /// </summary>
        void Refresh();
    }
}
