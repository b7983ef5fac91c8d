/*
 * Shows a tray balloon announcing that new documents are downloading and tracks when it was last
 * shown. Show raises the balloon and records the current time. Clicking the balloon selects the
 * downloads tab and shows the main window. UpdateTimer records the time without a balloon, and
 * IsNewInterval reports whether the configured interval has passed since either call.
 */
using System;
using TorneTor.Common.Config;
using TorneTor.Localization;
using TorneTor.Resources;
using DesktopClient.Tray.Windows.Tray;
using Ninject;

namespace DesktopClient.Tray.Windows.Main
{
    internal class TransferNotifier
    {
        private readonly IMainWindow mainWindow;
        private readonly TrayIcon trayIcon;

        private TimeSpan notificationInterval = Constants.BubbleNotificationInterval;
        private DateTime lastDownloadNotification = DateTime.MinValue;

        [Inject]
        public TransferNotifier(IMainWindow mainWindow, TrayIcon trayIcon)
        {
            this.mainWindow = mainWindow;
            this.trayIcon = trayIcon;
        }

        public void Show() 
        {
            trayIcon.ShowInfoBalloonTip(
                string.Format(Messages.DownloadingNewDocuments, Assets.ApplicationName),
                ShowDownloadsTab);
            this.lastDownloadNotification = DateTime.Now;
        }

        public bool IsNewInterval 
          {
            get { 
                // This is true on the first check, because lastDownloadNotification starts at
                // DateTime.MinValue. After that it is true only once strictly more than
                // notificationInterval has elapsed.
                return DateTime.Now - lastDownloadNotification > notificationInterval ;
            }
            
        }

        private void ShowDownloadsTab()
        {
            this.mainWindow.SelectDownloadsTab();
            this.mainWindow.Show();
        }

        internal void UpdateTimer()
        {
            this.lastDownloadNotification = DateTime.Now;
        }
    }
}
