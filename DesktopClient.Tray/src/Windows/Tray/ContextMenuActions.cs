/*
 * Static handlers for the tray context menu that resolve windows and resources from the
 * AppConfig.Bindings kernel on each call. They open the settings, search, about and update
 * windows, check for updates, open the help URL, and handle quitting and logging out through
 * confirmation dialogs. Quitting honours a stored setting that skips the dialog, and the dialog
 * writes that setting back when it closes.
 */
using System.Diagnostics;
using System.Windows;
using DesktopClient.Tray.Utils;
using DesktopClient.Tray.Windows.About;
using DesktopClient.Tray.Windows.Dialog;
using DesktopClient.Tray.Windows.Search;
using DesktopClient.Tray.Windows.Settings;
using DesktopClient.Tray.Windows.Update;
using TorneTor.Resource;
using TorneTor.Resources;
using Ninject;
using Localization = TorneTor.Localization;

namespace DesktopClient.Tray.Windows.Tray
{
    public static class ContextMenuActions
    {
        private static ISettingsWindow SettingsWindow()
        {
            return AppConfig.Bindings.Get<ISettingsWindow>();
        }

        private static IAboutWindow AboutWindow()
        {
            return AppConfig.Bindings.Get<IAboutWindow>();
        }

        private static SettingsResource SettingsResource()
        {
            return AppConfig.Bindings.Get<SettingsResource>();
        }

        /// <summary>
        /// Help is offered only when the documentation URL is neither null nor whitespace; ShowHelp
        /// checks this before starting a process.
        /// </summary>
        public static bool HasHelp => !string.IsNullOrWhiteSpace(DocumentationUrl);

        private static string DocumentationUrl => Assets.DocumentationUrl;

        public static void ShowSettingsWindow()
        {
            ISettingsWindow settingsWindow = SettingsWindow();
            // The window is shown only when it is not already visible.
            if (!settingsWindow.IsVisible())
            {
                settingsWindow.Show();
            }
        }

        public static void ShowSearchWindow()
        {
            ISearchWindow searchWindow = WindowUtils.ShowSingletonWindow<ISearchWindow>();
            // The search window is reused or created by WindowUtils; resetting SearchScope to null
            // means an earlier scope does not carry over.
            searchWindow.SearchScope = null;
        }

        public static void ShowAboutWindow()
        {
            IAboutWindow aboutWindow = AboutWindow();
            if (!aboutWindow.IsVisible())
            {
                var updateResource = AppConfig.Bindings.Get<UpdateResource>();
                // TryGetAvailableUpdate is passed straight to the about window, so it decides how
                // to present a missing update.
                aboutWindow.Show(updateResource.TryGetAvailableUpdate());
            }
        }

        public static void CheckForUpdates()
        {
            try
            {
                var updateResource = AppConfig.Bindings.Get<UpdateResource>();
                // A null result means no update exists, which leads to the up-to-date notification
                // rather than the update window.
                var availableUpdate = updateResource.GetAvailableUpdate();

                if (availableUpdate != null)
                {
                    var updateWindow = AppConfig.Bindings.Get<IUpdateWindow>();
                    updateWindow.Show(availableUpdate);
                }
                else
                {
                    // show notification, that no update is available
                    var notification = new Notification();
                    notification.ShowNotification(Localization.Messages.UpToDateTile,
                        string.Format(Localization.Messages.UpToDateMessage, Assets.ApplicationName));
                }
            }
            catch
            {
                var notification = new Notification();
                notification.ShowNotification(Localization.Messages.UpdateCheckFailedTitle,
                    Localization.Messages.UpdateCheckFailedMessage);
            }
        }

        public static void ShowHelp()
        {
            if (HasHelp)
            {
                Process.Start(DocumentationUrl);
            }
        }

        public static void Quit()
        {
            // When the user has previously chosen not to be asked, quitting happens at once
            // without a dialog.
            if (!SettingsResource().DontShowQuitNotification)
            {
                IgnoreableQuestionDialog question = new IgnoreableQuestionDialog();

                question.SetTitle(Localization.Messages.Quit);
                question.SetMessage(string.Format(Localization.Messages.QuitDialogMessage, Assets.ApplicationName));
                question.SetDescription(
                    string.Format(Localization.Messages.QuitDialogDescription, Assets.ApplicationName));
                question.YesButton.Click += DoQuit;
                // The Closing handler runs however the dialog is closed, so the checkbox state is
                // saved whether or not the user confirmed.
                question.Closing += QuitDialog_Closing;
                question.Show();
            }
            else
            {
                // DoQuit ignores its arguments, so null sender and event args are fine here.
                DoQuit(null, null);
            }
        }

        private static void QuitDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (sender is IgnoreableQuestionDialog dialog)
            {
                // Only an IgnoreableQuestionDialog sender updates the setting; other senders are
                // ignored.
                SettingsResource().DontShowQuitNotification = dialog.IsDontShowAgainCheckboxChecked();
            }
        }

        private static void DoQuit(object sender, RoutedEventArgs e)
        {
            // The tray icon is hidden before shutdown so that it is not left in the notification
            // area.
            AppConfig.Bindings.Get<TrayIcon>().Hide();
            Application.Current.Shutdown();
        }

        public static void LogOut()
        {
            QuestionDialog question = new QuestionDialog();

            question.SetTitle(Localization.Messages.LogoutDialogTitle);
            question.SetMessage(Localization.Messages.LogoutDialogMessage);
            question.SetDescription(Localization.Messages.LogoutDialogDescription);
            question.YesButton.Click += DoLogOut;
            question.Show();
        }

        private static void DoLogOut(object sender, RoutedEventArgs e)
        {
            // An exception from one window is swallowed so that the remaining windows still close
            // and the logout below still runs.
            foreach (Window window in Application.Current.Windows)
            {
                try
                {
                    window.Close(); // close all windows without closing the app (quit)
                }
                catch { }
            }

            AppConfig.Bindings.Get<Core>().LogoutAndShowLoginWindow();
        }
    }
}
