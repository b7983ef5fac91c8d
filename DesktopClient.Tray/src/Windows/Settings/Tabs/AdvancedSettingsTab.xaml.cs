/*
 * Shows and edits the advanced options kept in SettingsResource: deleting versus unsharing
 * documents in the backend, automatic versus manual upload of changes, auto logout, cloud view and
 * its cleanup delay. Load copies stored values into the controls and first hands controls to the
 * admin-lock helper when the matching registry flag is set. Save writes the values back, and when
 * the cloud view choice changed outside no-sync mode it activates or deactivates cloud view
 * through SyncResource and notifies Explorer of each tenant path. IsLoading keeps the checked
 * handler's path warning from firing while Load sets values, and unchecking cloud view asks for
 * confirmation when cloud view data exists.
 */
using TorneTor.Common.Config;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Utils;
using DesktopClient.Tray.Utils;
using DesktopClient.Tray.Windows.Dialog;
using Newtonsoft.Json;
using Ninject;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Notification = DesktopClient.Tray.Windows.Dialog.Notification;

namespace DesktopClient.Tray.Windows.Settings.Tabs
{
    /// <summary>
    /// Interaction logic for AdvancedSettingsTab.xaml
    /// </summary>
    public partial class AdvancedSettingsTab : TabItem, SettingsTab
    {
        /// <summary>
        /// Stored as the cleanup delay to mean no automatic cleanup, and used as the hour value for
        /// an entry that is not a CleanupIntervalItem.
        /// </summary>
        private const int NO_CLEANUP = -1;

        /// <summary>
        /// True only while Load copies stored values into controls, so UseCloudView_Checked does
        /// not treat that as a user action.
        /// </summary>
        private bool IsLoading { get; set; }

        private readonly SettingsResource settingsResource;

        public AdvancedSettingsTab()
        {
            InitializeComponent();
            // Resolved from the application bindings rather than injected, because the tab is
            // created with a parameterless constructor.
            settingsResource = AppConfig.Bindings.Get<SettingsResource>();

            CleanupInterval.Items.Add(new CleanupIntervalItem(Messages.OneHour, TimeSpan.FromHours(1.0)));
            CleanupInterval.Items.Add(new CleanupIntervalItem(Messages.OneDay, TimeSpan.FromDays(1.0)));
            CleanupInterval.Items.Add(new CleanupIntervalItem(Messages.OneWeek, TimeSpan.FromDays(7.0)));
            CleanupInterval.Items.Add(new CleanupIntervalItem(Messages.OneMonth, TimeSpan.FromDays(30.0)));
            // Index 1 is the one-day entry, the default shown when no stored delay matches.
            CleanupInterval.SelectedIndex = 1;
        }

        public void Load()
        {
            IsLoading = true;
            LoadDeleteSettings();
            LoadAutoUploadSettings();
            LoadAutoLogoutSettings();

            // In no-sync mode the whole cloud view group is hidden and its stored values are not
            // loaded.
            if (AppEnvironmentUtils.GetNoSyncMode())
            {
                CloudViewGroup.Visibility = Visibility.Hidden;
            }
            else
            {
                if (AppEnvironmentUtils.IsUseCloudViewFlagSetInRegistry)
                {
                    WpfUtils.AdminLockControl(UseCloudViewCheckbox);
                }

                if (AppEnvironmentUtils.IsCloudViewCleanupDelayFlagSetInRegistry)
                {
                    WpfUtils.AdminLockControls(AutomaticCleanupCheckbox, CleanupInterval);
                }

                UseCloudViewCheckbox.IsChecked = settingsResource.UseCloudView;

                // The delay is stored in whole hours; for example 168 matches the one-week entry,
                // whose TotalHours is 168, and 720 matches the 30-day month.
                int savedCloudViewCleanupHours = settingsResource.CloudViewCleanupDelay;
                if (savedCloudViewCleanupHours > 0)
                {
                    AutomaticCleanupCheckbox.IsChecked = true;
                    foreach(object item in CleanupInterval.Items)
                    {
                        double currentIntervalHours = (item as CleanupIntervalItem)?.Interval.TotalHours ?? NO_CLEANUP;
                        // If no entry matches the stored hours, the current selection stays, which
                        // is one day on first load.
                        if (Convert.ToUInt32(currentIntervalHours) == savedCloudViewCleanupHours)
                        {
                            CleanupInterval.SelectedItem = item;
                            break;
                        }
                    }
                }
                else
                {
                    // Covers zero and NO_CLEANUP alike: any non-positive delay means cleanup is
                    // off.
                    AutomaticCleanupCheckbox.IsChecked = false;
                }
            }

            IsLoading = false;
        }

        private void LoadDeleteSettings()
        {
            if (AppEnvironmentUtils.IsDeleteDocumentsInBackendFlagSetInRegistry)
            {
                // Both buttons of the pair are locked together, so neither side of the choice can
                // be changed.
                WpfUtils.AdminLockControls(new RadioButton[] { AlwaysDeleteButton, AlwaysUnshareButton });
            }

            if (settingsResource.DeleteDocumentsInBackend)
            {
                AlwaysDeleteButton.IsChecked = true;
            }
            else
            {
                AlwaysUnshareButton.IsChecked = true;
            }
        }

        private void LoadAutoUploadSettings()
        {
            if (AppEnvironmentUtils.IsAutoUploadChangesFlagSetInRegistry)
            {
                WpfUtils.AdminLockControls(new RadioButton[] { UploadAutomaticButton, UploadManualButton });
            }

            if (settingsResource.AutoUploadChanges)
            {
                UploadAutomaticButton.IsChecked = true;
            }
            else
            {
                UploadManualButton.IsChecked = true;
            }
        }

        private void LoadAutoLogoutSettings()
        {
            if (AppEnvironmentUtils.IsAutoLogoutModeFlagSetInRegistry)
            {
                WpfUtils.AdminLockControl(AutoLogoutCheckbox);
            }
            AutoLogoutCheckbox.IsChecked = settingsResource.AutoLogout;
        }

        /// <summary>
        /// The combo box shows each item through ToString, so the localized name is displayed while
        /// Interval carries the duration.
        /// </summary>
        private class CleanupIntervalItem
        {
            private readonly string name;
            public TimeSpan Interval { get; }

            public CleanupIntervalItem(string name, TimeSpan interval)
            {
                this.name = name;
                this.Interval = interval;
            }

            public override string ToString()
            {
                return name;
            }
        }

        public void Save()
        {
            // A null IsChecked state is stored as false for each option.
            settingsResource.DeleteDocumentsInBackend = AlwaysDeleteButton.IsChecked ?? false;
            settingsResource.AutoUploadChanges = UploadAutomaticButton.IsChecked ?? false;
            settingsResource.AutoLogout = AutoLogoutCheckbox.IsChecked ?? false;

            bool useCloudView = UseCloudViewCheckbox.IsChecked ?? false;

            // Activation only runs when the choice actually changed, and never in no-sync mode,
            // where the cloud view controls are hidden.
            if (settingsResource.UseCloudView != useCloudView && !AppEnvironmentUtils.GetNoSyncMode())
            {
                var sync = AppConfig.Bindings.Get<SyncResource>();
                if (!useCloudView)
                {
                    sync.DeactivateCloudView();
                }
                else
                {
                    sync.ActivateCloudView();
                }

                var persistence = AppConfig.Bindings.Get<RegistryPersistence>();
                // Each stored tenant folder is reported to Explorer as updated, so it can redraw
                // those folders after the view mode switch.
                foreach (var tenantEntry in persistence.LoadTenants())
                {
                    ExplorerUtils.NotifyItemUpdated(tenantEntry.FilePath);
                }
            }

            // Set clean interval for cloud view.
            if (useCloudView && (AutomaticCleanupCheckbox.IsChecked ?? false))
            {
                // For example, the one-week entry gives 168.0 hours, stored as 168; with nothing
                // selected the previous delay is kept unchanged.
                double? cleanupIntervalHours = (CleanupInterval.SelectedItem as CleanupIntervalItem)?.Interval.TotalHours;
                if (cleanupIntervalHours != null)
                {
                    settingsResource.CloudViewCleanupDelay = Convert.ToInt32(cleanupIntervalHours.Value);
                }
            }
            else
            {
                // Reached when cloud view is off or automatic cleanup is unchecked; either way the
                // delay becomes NO_CLEANUP.
                settingsResource.CloudViewCleanupDelay = NO_CLEANUP;
            }
        }

        public void SetNoActiveUserView()
        {
            // Hides the entire tab, not only the cloud view group.
            Visibility = Visibility.Hidden;
        }

        public bool Validate()
        {
            return true;
        }

        public void Register(ISettingsWindow settingsWindow)
        {
            // Nothing to do.
        }

        public void Refresh()
        {
            // Nothing to do.
        }

        private void UseCloudView_Unchecked(object sender, RoutedEventArgs e)
        {
            // Only prompts when cloud view is on in stored settings and shared root paths exist;
            // declining re-checks the box, so the change is not saved.
            if (settingsResource.UseCloudView && HasCloudViewData())
            {
                if (!DisableCloudViewConfirmed())
                {
                    UseCloudViewCheckbox.IsChecked = true;
                }
            }
        }

        public bool HasCloudViewData()
        {
            var persistence = AppConfig.Bindings.Get<RegistryPersistence>();
            return persistence.GetCloudViewSharedRootPaths().Any();
        }

        public bool HasUnsyncedLocalChanges()
        {
            var persistence = AppConfig.Bindings.Get<RegistryPersistence>();
            // The flags are combined, so a change of any of the three kinds counts.
            return persistence.CloudViewDocumentHasChange(
                RegistryChangeType.USER_STATE | RegistryChangeType.TENANT_METADATA | RegistryChangeType.OTHER);
        }

        public bool DisableCloudViewConfirmed()
        {
            var questionDialog = new QuestionDialog();
            questionDialog.SetTitle(Messages.DisableCloudViewTitle);
            questionDialog.SetMessage(Messages.DisableCloudViewMessage);
            questionDialog.SetDescription(GetDescription());
            // A dialog closed without a result returns null, which counts as not confirmed.
            return questionDialog.ShowDialog() ?? false;
        }

        private string GetDescription()
        {
            // When unsynced changes exist, a warning is appended after a blank line.
            return HasUnsyncedLocalChanges()
                ? Messages.DisableCloudViewDescription + Environment.NewLine + Environment.NewLine + Messages.DisableCloudViewUnsyncedChanges
                : Messages.DisableCloudViewDescription;
        }

        private void UseCloudView_Checked(object sender, RoutedEventArgs e)
        {
            if (IsLoading)
            {
                return;
            }

            // Only warns when the sync base directory is not a drive letter; the box stays
            // checked, and the message names the upload settings tab.
            if (!DataPathUtils.IsDriveLetter(DataPathUtils.SyncBaseDir))
            {
                var notification = new Notification();
                notification.ShowNotification(
                    Messages.CloudView,
                    string.Format(Messages.CloudViewSyncPath, Messages.TabUploadSettings));
            }
        }
    }
}
