namespace DesktopClient.Tray.Windows.Settings
{
    /// <summary>
    /// A tab of the settings window. The window loads every tab when shown, validates all of them
    /// on OK and saves them only if all are valid.
    /// </summary>
    public interface SettingsTab
    {
        void Load();

        void Save();

        void SetNoActiveUserView();

        bool Validate();

        void Register(ISettingsWindow settingsWindow);

        void Refresh();
    }
}
