using System.Windows;
using System.Windows.Controls;
using TorneTor.Utils;
using DesktopClient.Tray.Windows.DataPath;

namespace DesktopClient.Tray.Windows.Settings.Tabs
{
    /// <summary>
    /// Shows where documents are synced to and where the data is kept; the change is made in the
    /// data path window, which applies it at once.
    /// </summary>
    public partial class UploadSettingsTab : TabItem, SettingsTab
    {
        public UploadSettingsTab()
        {
            InitializeComponent();
        }

        public void Load()
        {
            SyncDirText.Text = DataPathUtils.SyncBaseDir;
            DataDirText.Text = DataPathUtils.DataDir;
            ChangeButton.IsEnabled = !DataPathUtils.IsDisableDataPathChange;
        }

        public void Save()
        {
        }

        public void SetNoActiveUserView()
        {
        }

        public bool Validate()
        {
            return true;
        }

        public void Register(ISettingsWindow settingsWindow)
        {
        }

        public void Refresh()
        {
        }

        private void ChangeButton_Click(object sender, RoutedEventArgs e)
        {
            new DataPathWindow().ShowDialog();
            Load();
        }
    }
}
