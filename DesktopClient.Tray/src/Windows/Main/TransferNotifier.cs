/*
 * Shows a tray balloon about new document downloads and records when it was shown, so callers can
 * use IsNewInterval to throttle repeats. Clicking the balloon selects the downloads tab and shows
 * the main window.
 */
using System;
using TorneTor.Common.Config;
using TorneTor.Localization;
using TorneTor.Resources;
using DesktopClient.Tray.Windows.Tray;
using Ninject;

namespace DesktopClient.Tray.Windows.Main
{
    class TransferNotifier
    {
        private readonly IMainWindow mainWindow;
        private readonly TrayIcon trayIcon;
        private TimeSpan notificationInterval = Constants.BubbleNotificationInterval;
        /// <summary>
        /// MinValue makes IsNewInterval true before any balloon has been shown.
        /// </summary>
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
                ShowDownloadsTab
            );

            lastDownloadNotification = DateTime.Now;
        }

        /// <summary>
        /// Strictly greater, so an elapsed time exactly equal to the interval still reports false.
        /// </summary>
        public bool IsNewInterval => DateTime.Now - lastDownloadNotification > notificationInterval;

        private void ShowDownloadsTab()
        {
            mainWindow.SelectDownloadsTab();
            mainWindow.Show();
        }

        /// <summary>
        /// Restarts the throttle window without showing a balloon.
        /// </summary>
        internal void UpdateTimer()
        {
            lastDownloadNotification = DateTime.Now;
        }
    }
}
