using System.Windows;
using System.Windows.Controls;
using TorneTor.Localization;
using TorneTor.Utils;
using Forms = System.Windows.Forms;

namespace DesktopClient.Tray.Controls
{
    /// <summary>
    /// Picks the sync (mount) folder, the data folder and the drive type. A sync folder may also
    /// be typed as a bare drive letter such as "X:".
    /// </summary>
    public partial class DataPathChanger : UserControl
    {
        public DataPathChanger()
        {
            InitializeComponent();
            DriveTypes.Items.Add(Messages.DriveTypeFixed);
            DriveTypes.Items.Add(Messages.DriveTypeNetwork);
            DriveTypes.Items.Add(Messages.DriveTypeRemovable);
        }

        public string Label
        {
            get => LabelText.Text;
            set => LabelText.Text = value;
        }

        public string SelectedSyncDir
        {
            get => SyncDir.Text;
            set => SyncDir.Text = value;
        }

        public string SelectedDataDir
        {
            get => DataDir.Text;
            set => DataDir.Text = value;
        }

        /// <summary>
        /// The drive type as DriveTypeUtils.ConstantToMessage shows it.
        /// </summary>
        public string DriveType
        {
            get => DriveTypes.SelectedItem as string;
            set => DriveTypes.SelectedItem = value;
        }

        /// <summary>
        /// The chosen folder is the parent: the sync folder is created inside it.
        /// </summary>
        private void BrowseSyncDir_Click(object sender, RoutedEventArgs e)
        {
            var root = BrowseFolder();
            if (root != null)
            {
                SelectedSyncDir = DataPathUtils.GetSyncDir(root);
            }
        }

        private void BrowseDataDir_Click(object sender, RoutedEventArgs e)
        {
            var root = BrowseFolder();
            if (root != null)
            {
                SelectedDataDir = DataPathUtils.GetDataDir(root);
            }
        }

        private static string BrowseFolder()
        {
            using (var dialog = new Forms.FolderBrowserDialog())
            {
                return dialog.ShowDialog() == Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}
