/*
 * Recognizes database-version failures and lets the user recover by wiping the local app data.
 * IsDbError classifies an exception. HandleDbError then asks for confirmation in a dialog and
 * reports success or failure in a notification. Both windows are shown through the application
 * dispatcher with Invoke, so the caller waits until each window closes.
 */
using System;
using System.IO;
using TorneTor.Localization;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Db.Update;
using TorneTor.Utils;
using DesktopClient.Tray.Windows.Dialog;

namespace DesktopClient.Tray.Startup
{
    internal static class DbErrorHandler
    {
        public static bool IsDbError(Exception e)
        {
            return IsError<UnsupportedDatabaseVersionException>(e) || IsError<InvalidDbVersionException>(e);
        }

        public static bool IsError<T>(Exception e)
        {
            // Also matches when the exception arrives wrapped as the inner exception of a
            // TypeInitializationException, which is what happens when a static initializer throws
            // it.
            return e is T || e is TypeInitializationException tie && tie.InnerException is T;
        }

        public static void HandleDbError()
        {
            // If the user declines in the dialog, all data stays in place and nothing else is
            // shown.
            if (IsAppDataDeletionConfirmed())
            {
                try
                {
                    var dbFile = DataPathUtils.DatabasePath;
                    // A missing database file counts as a failure: nothing is deleted and the
                    // failure notice is shown.
                    if (File.Exists(dbFile))
                    {
                        File.Delete(dbFile);
                        Directory.Delete(DataPathUtils.DataDir, true);
                        ShowRestartNotification();
                    }
                    else
                    {
                        ShowDeletionFailedNotification();
                    }
                }
                catch
                {
                    ShowDeletionFailedNotification();
                }
            }
        }

        private static void ShowDeletionFailedNotification()
        {
            ShowNotification(Messages.Error, Messages.DbDeletionFailedMessage);
        }

        private static void ShowRestartNotification()
        {
            ShowNotification(Messages.DbDeleted, Messages.DbDeletionSucceededMessage);
        }

        private static void ShowNotification(string title, string message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var notification = new Notification();
                notification.SetTitle(title);
                notification.SetMessage(message);
                notification.ShowDialog();
            });
        }

        private static bool IsAppDataDeletionConfirmed()
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var dialog = new DbErrorDialog();
                dialog.ShowDialog();
                return dialog.DeletionRequested;
            });
        }
    }
}
