using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using TorneTor;
using TorneTor.Common.Config;
using TorneTor.Model.Transfer;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.User;
using TorneTor.Resource;
using DesktopClient.Tray.Model;
using DesktopClient.Tray.Utils;
using DesktopClient.Tray.Windows.Tray;
using Ninject;
using Forms = System.Windows.Forms;

namespace DesktopClient.Tray.Windows.Main
{
    /// <summary>
    /// The window a left click on the tray icon opens: the sync status and the latest downloads
    /// and uploads, fed by the core's file transfer notifications.
    /// </summary>
    public partial class MainWindow : Window, IMainWindow
    {
        /// <summary>
        /// A transfer shows a new status only after its previous one was shown this long, so a
        /// quick transfer does not flicker.
        /// </summary>
        private static readonly TimeSpan STATUS_REFRESH_INTERVAL = TimeSpan.FromSeconds(2);

        private readonly TrayIcon trayIcon;
        private readonly SettingsResource settingsResource;
        private readonly UserPersistence userPersistence;
        private readonly TenantPersistence tenantPersistence;

        private readonly TransferHistoryList downloads = new TransferHistoryList(Constants.TransferHistoryLimit);
        private readonly TransferHistoryList uploads = new TransferHistoryList(Constants.TransferHistoryLimit);
        private readonly TransferHistoryUpdateQueue statusUpdates = new TransferHistoryUpdateQueue(STATUS_REFRESH_INTERVAL);

        [Inject]
        public MainWindow(TrayIcon trayIcon, SettingsResource settingsResource, UserPersistence userPersistence, TenantPersistence tenantPersistence)
        {
            this.trayIcon = trayIcon;
            this.settingsResource = settingsResource;
            this.userPersistence = userPersistence;
            this.tenantPersistence = tenantPersistence;
            InitializeComponent();

            downloadsView.ItemsSource = downloads.TransfersView;
            downloadsView.SyncIcon = ImageUtils.GetResourceByName("download_black.png");
            uploadsView.ItemsSource = uploads.TransfersView;
            uploadsView.SyncIcon = ImageUtils.GetResourceByName("upload_black.png");
            syncStatus.SetSynced();

            statusUpdates.OnRefreshRequired += ApplyStatusUpdates;
            // The core raises these on its own threads.
            Notifications.OnNewFileTransfer += (entityId, fileName, filePaths, userId, direction) =>
                Dispatcher.InvokeAsync(() => AddTransfer(entityId, fileName, filePaths, userId, direction));
            Notifications.OnUpdatedFileTransfer += (entityId, direction, status) =>
                Dispatcher.InvokeAsync(() => UpdateTransfer(entityId, direction, status));
        }

        public void Icon_Click(object sender, EventArgs e)
        {
            // The tray icon raises Click for the right button too, which opens its menu.
            if ((e as Forms.MouseEventArgs)?.Button == Forms.MouseButtons.Left)
            {
                Show();
            }
        }

        public void SelectDownloadsTab()
        {
            downloadsTab.IsSelected = true;
        }

        /// <summary>
        /// Opens above the notification area, in the bottom right corner of the work area.
        /// </summary>
        public new void Show()
        {
            var workArea = SystemParameters.WorkArea;
            Left = workArea.Right - Width;
            Top = workArea.Bottom - Height;
            base.Show();
            Activate();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// The window is a singleton that keeps collecting transfers, so closing only hides it.
        /// The application's shutdown closes it regardless.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        private TransferHistoryList GetTransfers(FileTransferDirection direction)
        {
            return direction == FileTransferDirection.DOWN ? downloads : uploads;
        }

        private void AddTransfer(string entityId, string fileName, IEnumerable<string> filePaths, string userId, FileTransferDirection direction)
        {
            var transfers = GetTransfers(direction);
            // A new transfer of the same document replaces the earlier entry.
            statusUpdates.Remove(entityId);
            transfers.Remove(entityId);
            transfers.Add(new FileTransferItem
            {
                EntityId = entityId,
                FileName = fileName,
                FilePath = filePaths?.FirstOrDefault(),
                TenantName = GetTenantName(userId),
                Status = direction == FileTransferDirection.DOWN ? FileTransferStatus.IN_PROGRESS_DOWN : FileTransferStatus.IN_PROGRESS_UP,
                LastModified = DateTime.Now
            });
            UpdateSyncStatus();

            if (direction == FileTransferDirection.DOWN)
            {
                NotifyDownload();
            }
        }

        private void UpdateTransfer(string entityId, FileTransferDirection direction, FileTransferStatus status)
        {
            var item = GetTransfers(direction).Get(entityId);
            if (item != null)
            {
                statusUpdates.Add(item, direction, status);
            }
        }

        private void ApplyStatusUpdates(List<KeyValuePair<string, TransferHistoryUpdateQueue.StatusRefreshContext>> updates)
        {
            foreach (var update in updates)
            {
                var item = GetTransfers(update.Value.Direction).Get(update.Key);
                if (item != null)
                {
                    item.Status = update.Value.Status;
                    item.LastModified = DateTime.Now;
                }
                statusUpdates.Remove(update.Key);
            }
            UpdateSyncStatus();
        }

        private void UpdateSyncStatus()
        {
            int active = downloads.ActiveCount + uploads.ActiveCount;
            if (active > 0)
            {
                syncStatus.SetSyncing(active);
                trayIcon.UpdateIconState(Status.SYNCING);
            }
            else
            {
                syncStatus.SetSynced();
                trayIcon.UpdateIconState(Status.UP_TO_DATE);
            }
        }

        /// <summary>
        /// One balloon per burst of downloads: a download within the notification interval of the
        /// previous one only restarts the interval. No balloon while the window is open.
        /// </summary>
        private void NotifyDownload()
        {
            var notifier = AppConfig.Bindings.Get<TransferNotifier>();
            if (!IsVisible && notifier.IsNewInterval && settingsResource.ShowDownloadsNotification)
            {
                notifier.Show();
            }
            else
            {
                notifier.UpdateTimer();
            }
        }

        private string GetTenantName(string userId)
        {
            var user = userPersistence.LoadUser(userId);
            return user == null ? null : tenantPersistence.Load(user.TenantId)?.Name;
        }
    }
}
