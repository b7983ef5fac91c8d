/*
 * Hosts the settings tabs found among the tab control's items and drives them through a shared
 * lifecycle. Each tab is registered with the window once at construction. On every Show the tabs
 * are loaded and then adjusted for no-sync mode or for no stored user; when Apply is clicked they
 * are validated and saved, and Refresh passes a refresh on to each of them. A static flag records
 * whether the window is shown, so the value IsVisible reports is shared by all instances. Apply
 * saves nothing unless every tab validates.
 */
using TorneTor.Common.Config;
using TorneTor.Localization;
using TorneTor.Persistence.User;
using TorneTor.Utils;
using DesktopClient.Tray.Windows.Settings.Tabs;
using log4net;
using Ninject;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Assets = TorneTor.Resources.Assets;

namespace DesktopClient.Tray.Windows.Settings
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window, ISettingsWindow
    {
        /// <summary>
        /// Static, so Show, Hide or Close on any instance changes what every instance returns from
        /// IsVisible.
        /// </summary>
        private static bool visible = false;
        private readonly UserPersistence userPersistence;
        private ILog logger = LogManager.GetLogger(typeof(SettingsWindow));
        /// <summary>
        /// Rebuilt on each access from the tab control's items; items that do not implement
        /// SettingsTab are skipped.
        /// </summary>
        private System.Collections.Generic.List<SettingsTab> Tabs => tabControl.Items.OfType<SettingsTab>().ToList();

        [Inject]
        public SettingsWindow(UserPersistence userPersistence)
        {
            this.userPersistence = userPersistence;
            InitializeComponent();
            InitializeTitle();
            // Runs after InitializeComponent, because the tab control and its items exist only
            // once the XAML has been loaded.
            foreach (var tab in Tabs)
            {
                tab.Register(this);
            }
        }

        /// <summary>
        /// Hides rather than overrides Window.Show, so a call through a Window-typed reference
        /// skips tab loading and the visible flag.
        /// </summary>
        public new void Show()
        {
            // Tabs reload stored values on every show, so edits left in a window that was hidden
            // without saving are replaced.
            LoadTabs();
            UpdateTabVisibilities();
            base.Show();
            this.BringIntoView();
            this.Focus();
            visible = true;
        }
        public new void Hide()
        {
            base.Hide();
            visible = false;
        }
        public new void Close()
        {
            visible = false;
            base.Close();
        }
        public bool IsVisible()
        {
            return visible;
        }

        private void InitializeTitle()
        {
            // For example, a title of "Settings" with no configured version becomes "Settings -
            // vN/A".
            Title = Title + " - v" + GetApplicationVersion();
        }

        private string GetApplicationVersion()
        {
            return Constants.ApplicationVersion ?? "N/A";
        }

        private void LoadTabs()
        {
            foreach (var tab in Tabs)
            {
                tab.Load();
            }
        }

        private void SaveTabs()
        {
            foreach (var tab in Tabs)
            {
                tab.Save();
            }
        }

        private void SetNoActiveUserView()
        {
            foreach (var tab in Tabs)
            {
                tab.SetNoActiveUserView();
            }
        }

        /// <summary>
        /// Stops at the first tab that fails, so tabs after it are not validated.
        /// </summary>
        private bool ValidateTabs()
        {
            foreach (var tab in Tabs)
            {
                if (!tab.Validate())
                {
                    return false;
                }
            }
            return true;
        }

        private void UpdateTabVisibilities()
        {
            if (AppEnvironmentUtils.GetNoSyncMode())
            {
                SetNoSyncMode();
            }

            // A count of zero means no user is stored, so every tab switches to its no-active-user
            // view.
            if (userPersistence.Count == 0)
            {
                // No Document view setting when no user is activated.
                SetNoActiveUserView();
            }
        }

        private void SetNoSyncMode()
        {
            foreach (var tab in Tabs.Where(t => t is SyncOptionsTab).Cast<SyncOptionsTab>())
            {
                tab.Visibility = Visibility.Hidden;
            }
            // Selects the upload settings tab instead, since the sync options tab was just hidden.
            foreach (var tab in Tabs.Where(t => t is UploadSettingsTab).Cast<UploadSettingsTab>())
            {
                tab.IsSelected = true;
            }
        }

        private void applyButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateTabs())
            {
                return;
            }
            // The window goes off screen before the tab saves run, and Close follows only after
            // all tabs have saved.
            Hide();
            SaveTabs();
            Close();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Also covers closing from the title bar, which raises this event without passing
            // through the Close method above.
            visible = false;
        }

        public void Refresh()
        {
            foreach (var tab in Tabs)
            {
                tab.Refresh();
            }
        }
    }
}
