using System.Windows.Controls;

using TorneTor.Localization;

namespace DesktopClient.Tray.Windows.Main
{
    public partial class SyncStatus : UserControl
    {
        public SyncStatus() : base()
        {
            // Creates the XAML-declared elements SyncingText, Synced and Syncing, which both
            // setters below rely on.
            InitializeComponent();
        }

        public void SetSyncing(long items)
        {
            // The item count fills the placeholder in the localized Synchronizing format string.
            SyncingText.Text = string.Format(Messages.Synchronizing, items);
            // Exactly one of the two panels is visible at a time.
            Synced.Visibility = System.Windows.Visibility.Collapsed;
            Syncing.Visibility = System.Windows.Visibility.Visible;
        }

        public void SetSynced()
        {
            // SyncingText keeps its last count; only visibility changes here.
            Synced.Visibility = System.Windows.Visibility.Visible;
            Syncing.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
