/*
 * Tells the user the mount point is in use and offers three ways on: quit the application, retry,
 * or choose another data path.
 */
using System.Windows;

using TorneTor.Localization;

using DesktopClient.Tray.Windows.DataPath;

namespace DesktopClient.Tray.Windows.Dialog
{
    /// <summary>
    /// Interaction logic for MountingFailedDialog.xaml
    /// </summary>
    public partial class MountingFailedDialog : Window
    {
        public MountingFailedDialog(string path)
        {
            InitializeComponent();
            this.description.Text = string.Format(Messages.MountPointInUseText, path);
        }

        private void QuitButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            // Exits the whole application with exit code 3.
            Application.Current.Shutdown(3);
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult true tells the caller to try mounting again.
            this.DialogResult = true;
            Close();
        }

        private void ChangeButton_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is not set here, so the caller sees no retry; the data path window
            // opens without blocking and forces a remount.
            Close();
            var folderBrowserDialog = new DataPathWindow { ForceRemount = true };

            folderBrowserDialog.Show();
        }
    }
}
