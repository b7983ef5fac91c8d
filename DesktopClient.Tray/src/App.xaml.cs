using TorneTor;
using TorneTor.Common.Config;
using TorneTor.Communication.Shell;
using TorneTor.Model.Registry;
using TorneTor.Model.Update;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource;
using TorneTor.Resources;
using TorneTor.Utils;
using DesktopClient.Tray.Extensions;
using DesktopClient.Tray.Startup;
using DesktopClient.Tray.Theme;
using DesktopClient.Tray.Utils;
using DesktopClient.Tray.Windows.Dialog;
using DesktopClient.Tray.Windows.DataPath;
using DesktopClient.Tray.Windows.Login;
using DesktopClient.Tray.Windows.Main;
using DesktopClient.Tray.Windows.Search;
using DesktopClient.Tray.Windows.Settings;
using DesktopClient.Tray.Windows.Tour;
using DesktopClient.Tray.Windows.Tray;
using DesktopClient.Tray.Windows.Update;
using DesktopClient.Tray.Windows.Link;
using log4net;
using Ninject;
using Ninject.Syntax;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TorneTor.Localization;

namespace DesktopClient.Tray
{
    /// <summary>
    /// Interaction logic for Application.xaml
    /// </summary>
    public class App : Application
    {
        private const string ARG_MINIMIZED = "/minimized";

        private OpenWindowTracker<string> openLinkDialogs = new OpenWindowTracker<string>();

        private static bool UserNotificationVisible = false;
        private static ILog logger = LogManager.GetLogger(typeof(App));

        private Mutex mutex;

        private static int exitRequested = 0;

        private readonly System.Random random = new System.Random();

        static App()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
            ApplyUiCultureOverride();
            try
            {
                DataPathUtils.Load();
            }
            catch (Exception ex)
            {
                logger.Fatal("Cannot load data path", ex);
                throw;
            }
        }

        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            if(e.ExceptionObject is PathTooLongException)
            {
                logger.Debug(e.ExceptionObject);
                return;
            }

            logger.Fatal(e.ExceptionObject);

            if (Interlocked.CompareExchange(ref exitRequested, 1, 0) == 0)
            {
                Exception error = e.ExceptionObject as Exception;

                if (DbErrorHandler.IsDbError(error))
                {
                    DbErrorHandler.HandleDbError();
                }
                else
                {
                    AppConfig.Bindings.Get<UncaughtExceptionResource>().HandleException(error);
                }

                Environment.Exit(ExitCode.ERROR_INVALID_FUNCTION.GetCode());
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            ThemeManager.ApplyTheme(this);

            if (IsCreatedNew())
            {
                if(e.Args.Contains(ARG_MINIMIZED))
                {
                    int mountDelayOnAutostart = Constants.MountDelayOnAutostart;
                    logger.DebugFormat("App start is delayed by {0}ms.",mountDelayOnAutostart);
                    Thread.Sleep(mountDelayOnAutostart);
                }

                InitializeApplication();
            }
            else
            {
                ReactOnApplicationAlreadyRunning();
            }
        }
        
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            logger.DebugFormat("Initiating shutdown sequence for exit code '{0}'...", e.ApplicationExitCode);

            if (e.ApplicationExitCode != 2)
            {
                mutex?.Dispose();
                StopCore();
            }

            HideDefaultTrayIcon();
        }

        #region Notification handler

        private Tuple<bool?, string> ReportError(string summary, string report)
        {
            var details = new ReportErrorDialogModel
            {
                Icon = "/DesktopClient.Resources;component/Resources/cd_error.png",
                Title = string.Format(Messages.ReportErrorTitle, Assets.ApplicationName),
                SendQuestion = string.Format(Messages.ReportErrorTo, Assets.ApplicationName),
                CancelButton = Messages.IgnoreButton,
                SendButton = Messages.SendButton,
                Subtitle = Messages.UnexpectedErrorDescription,
                Report = report,
                Summary = summary
            };

            return Dispatcher.Invoke(() =>
            {
                var window = new ReportErrorDialog(details);
                window.ShowDialog();

                return Tuple.Create(window.DialogResult, window.OptionalDescription);
            });
        }
        #endregion

        private static void ApplyUiCultureOverride()
        {
            try
            {
                var overrideCultureName = Constants.UiCultureOverride;
                if (overrideCultureName != null)
                {
                    var cultureInfo = new System.Globalization.CultureInfo(overrideCultureName);
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
                }
            }
            // nosemgrep
            catch
            {
            }
        }

        private void InitializeApplication()
        {
            InitHandlers();

            if (InitializeDataDirectories())
            {
                StartApplication();
                AsyncCheckForUpdates();
                CheckIconOverlaysStatus();
            }
        }

        private void InitHandlers()
        {
            Notifications.ReportError += ReportError;
            Notifications.ShowOutOfDiskspaceDialog += ShowOutOfDiskspaceDialog;
            Notifications.ShowLoginWindow += ShowLoginWindow;
            Notifications.ShowSettingsWindow += ShowSettingsWindow;
            Notifications.ShowSearchWindow += ShowSearchWindow;
            Notifications.ShowNotificationWindow += ShowNotificationWindow;
            Notifications.ShowQuestionWindow += ShowQuestionWindow;
            Notifications.DeleteElementInfo += ShowDeleteElementInfo;
            Notifications.PermanentDeleteConfirmation += ShowPermanentDeleteDialog;
            Notifications.ShowUnsyncCollectionQuestionDialog += ShowUnsyncCollectionQuestionDialog;
            Notifications.ShowUnsyncFolderQuestionDialog += ShowUnsyncFolderQuestionDialog;
            Notifications.ShowInfoBalloonTip += ShowInfoBalloonTip;
            Notifications.ShowErrorBalloonTip += ShowErrorBalloonTip;
            Notifications.ShowFolderBrowser += ShowFolderBrowser;
            Notifications.ShowDocumentLinkDialogAsync += ShowDocumentLinkDialogAsync;
            Notifications.ShowCollectionLinkDialogAsync += ShowCollectionLinkDialogAsync;
            Notifications.ShowFolderLinkDialogAsync += ShowFolderLinkDialogAsync;
            Notifications.OnUserNotification += ShowUserNotificaton;
            Notifications.OnFolderErrorHandler += ShowFolderErrorNotification;
            Notifications.ShowRetryDeletionDialog += AskToRetryDeletion;
            Notifications.ShowMountingRetryDialog += ShowMountingFailedDialog;
            Notifications.ShowInvalidKeyDialog += ShowInvalidKeyDialog;
        }

        private void ShowInvalidKeyDialog()
        {
            Dispatcher.Invoke(() =>
            {
                FatalErrorDialog dialog = new FatalErrorDialog
                {
                    Header = Messages.CannotStartApp,
                    Description = string.Format(Messages.InvalidKeyDescription, Assets.ApplicationName)
                };
                return dialog.ShowDialog();
            });
        }

        private void ShowOutOfDiskspaceDialog(string filePath)
        {
            Dispatcher.Invoke(() =>
            {
                FatalErrorDialog dialog = new FatalErrorDialog();
                dialog.Header = Messages.OutOfDiskSpaceTitle;
                dialog.Description = string.Format(Messages.OutOfDiskSpaceDescription, Path.GetPathRoot(filePath).TrimEnd(Path.DirectorySeparatorChar), Assets.ApplicationName);
                return dialog.ShowDialog();
            });
        }

        private Tuple<string, string> ShowFolderBrowser(string userId, List<string> excludeCollection, List<string> excludeFolders)
        {
            return Dispatcher.Invoke(() =>
            {
                WindowUtils.CloseWindowsOfType<CollectionFolderBrowserDialog>();

                var dialog = new CollectionFolderBrowserDialog
                {
                    UserId = userId,
                    Filter = (e) => excludeCollection?.Contains(e.CollectionId) != true && excludeFolders?.Contains(e.FolderId) != true
                };

                bool? result = dialog.ShowDialog();

                if(!result.GetValueOrDefault())
                {
                    return null;
                }

                return Tuple.Create(dialog.SelectedCollection, dialog.SelectedFolder);
            });
        }

        private void StartApplication()
        {
            StartApplicationBase();

            if (!HasActiveUser())
            {
                ShowLoginWindow();
            }
            else
            {
                ShowTourWindowIfNeeded();
            }

            if (AppConfig.Bindings.Get<SettingsResource>().MigrationDeleteSettingsChanged)
            {
                ShowNotificationWindow(Messages.DeleteSettingsChangedTitle, Messages.DeleteSettingsChangedDescription);
                AppConfig.Bindings.Get<SettingsResource>().MigrationDeleteSettingsChanged = false;
            }
        }

        /// <summary>
        /// Starts everything needed to run the application. Except the login window and
        /// starting up all other windows like the tour window and the update window.
        /// The application can run without user logged in and even without the tray icon,
        /// but it is better for communication with other instances if the other process
        /// are properly started. So there should be a error handling, if something goes wrong.
        /// </summary>
        private void StartApplicationBase()
        {
            StartCoreAsync();
            ShowDefaultTrayIcon();
            AddTrayIconClickHanlder();
        }

        /// <summary>
        /// Creates all data directories i.e. temp, download, config and log, if they do not exist.
        /// </summary>
        /// <returns>True, if directories exist or are created. False, if data directory base not found and thus application cannot start.</returns>
        private bool InitializeDataDirectories()
        {
            try
            {
                DataPathUtils.CreateDataDirectoriesIfNeeded();
                return true;
            }
            catch (Exception e)
            {
                logger.Error("Unable to create data directories", e);

                if (Directory.Exists(DataPathUtils.DataDir))
                {
                    throw;
                }
                else
                {
                    logger.FatalFormat("Data directory {0} not found, unable to start the application.", DataPathUtils.DataDir);
                    ShowNotificationWindow(Messages.Error, string.Format(Messages.DataDirectoryBaseNotFound, DataPathUtils.DataDir));
                    Current.Shutdown(4);
                    return false;
                }
            }
        }

        private void CheckIconOverlaysStatus()
        {
            if (!AppEnvironmentUtils.IsProperIconOverlayOrderAndAvailability())
            {
                ShowIconOverlayNotVisibleNotification();
            }
        }

        private void AsyncCheckForUpdates()
        {
            if (IsUpdatingEnabled())
            {
                Task.Run(() => CheckForUpdates());
            }
        }

        private bool IsUpdatingEnabled()
        {
            return !AppEnvironmentUtils.GetDisableUpdates() && AppConfig.Bindings.Get<SettingsResource>().AutomaticallyCheckForUpdates;
        }

        private void CheckForUpdates()
        {
            UpdateInfo update = AppConfig.Bindings.Get<UpdateResource>().TryGetAvailableUpdate();

            if (update != null)
            {
                Dispatcher.Invoke(() => AppConfig.Bindings.Get<IUpdateWindow>().Show(update));
            }
            else
            {
                Task.Delay(TimeSpan.FromHours(23).Add(TimeSpan.FromMinutes(random.Next(120)))).ContinueWith((t) => CheckForUpdates());
            }
        }

        private bool ShowPermanentDeleteDialog(IEnumerable<string> paths)
        {
            return Dispatcher.Invoke(() => new PermanentDeleteDialog(paths).ShowDialog().GetValueOrDefault());
        }

        private void ShowDocumentLinkDialogAsync(string userId, string documentId, string documentName, string filepath)
        {
            Dispatcher.InvokeAsync(() =>
            {
                Window window = openLinkDialogs.GetWindowForKey(documentId);

                if(window == null)
                {
                    window = new DocumentLinkDialog(AppConfig.Bindings.Get<TrayIcon>(), AppConfig.Bindings.Get<LinkResource>(), userId, documentId, documentName, filepath);
                    window.Show();
                    openLinkDialogs.TrackWindowWithKey(documentId, window);
                }

                window.SetForegroundWindow();
            });
        }

        private void ShowCollectionLinkDialogAsync(string userId, string collectionId, string collectionName, string filepath)
        {
            Dispatcher.InvokeAsync(() =>
            {
                Window window = openLinkDialogs.GetWindowForKey(collectionId);

                if (window == null)
                {
                    window = new CollectionLinkDialog(AppConfig.Bindings.Get<TrayIcon>(), AppConfig.Bindings.Get<LinkResource>(), userId, collectionId, collectionName, filepath);
                    window.Show();
                    openLinkDialogs.TrackWindowWithKey(collectionId, window);
                }

                window.SetForegroundWindow();
            });
        }

        private void ShowFolderLinkDialogAsync(string userId, string folderId, string collectionName, string filepath)
        {
            Dispatcher.InvokeAsync(() =>
            {
                Window window = openLinkDialogs.GetWindowForKey(folderId);

                if (window == null)
                {
                    window = new FolderLinkDialog(AppConfig.Bindings.Get<TrayIcon>(), AppConfig.Bindings.Get<LinkResource>(), userId, folderId, collectionName, filepath);
                    window.Show();
                    openLinkDialogs.TrackWindowWithKey(folderId, window);
                }

                window.SetForegroundWindow();
            });
        }

        private bool ShowMountingFailedDialog(string path)
        {
            return Dispatcher.Invoke(() => new MountingFailedDialog(path).ShowDialog()).GetValueOrDefault();
        }

        private void ShowInfoBalloonTip(string message)
        {
            Dispatcher.InvokeAsync(() =>
            {
                AppConfig.Bindings.Get<TrayIcon>().ShowInfoBalloonTip(message, null);
            });
        }

        private void ShowErrorBalloonTip(string message)
        {
            Dispatcher.InvokeAsync(() =>
            {
                AppConfig.Bindings.Get<TrayIcon>().ShowErrorBalloonTip(message);
            });
        }

        private void ShowNotificationWindow(string title, string message)
        {
            Dispatcher.Invoke(() => AppConfig.Bindings.Get<Windows.Dialog.Notification>().ShowNotification(title, message));
        }

        private bool ShowQuestionWindow(string title, string message, string description)
        {
            return Dispatcher.Invoke(() =>
            {
                var dialog = new QuestionDialog();
                dialog.SetTitle(title);
                dialog.SetMessage(message);
                dialog.SetDescription(description);

                return dialog.ShowDialog().GetValueOrDefault();
            });
        }

        private static bool ShowUserNotificaton(string header, string content)
        {
            if (!UserNotificationVisible)
            {
                UserNotificationVisible = true;
                Notifications.ShowNotificationWindow?.Invoke(header, content);
                UserNotificationVisible = false;
                return true;
            }
            else
            {
                return false;
            }
        }

        private static void ShowFolderErrorNotification(RegistryStatus errorCode, string fileName, string filePath)
        {
            string title = string.Format(Messages.FolderErrorNotificationTitle, fileName);
            string text = null;
            switch (errorCode)
            {
                case RegistryStatus.MaxReached:
                    text = string.Format(Messages.FolderErrorNotificationMaxLimit, filePath);
                    break;
                case RegistryStatus.MaxDepthReached:
                    text = string.Format(Messages.FolderErrorNotificationMaxDepth, filePath);
                    break;
            }
            Notifications.ShowNotificationWindow?.Invoke(title, text);
        }

        private bool AskToRetryDeletion(String filePath)
        {
            return Dispatcher.Invoke(() =>
            {
                return new FilePathDeleteDialog(filePath).ShowDialog().GetValueOrDefault();
            });
        }

        private void ShowIconOverlayNotVisibleNotification()
        {
            if (!AppConfig.Bindings.Get<SettingsResource>().DontShowIconOverlayNotification)
            {
                IgnoreableNotification notification = new IgnoreableNotification();
                notification.Closing += IconOverlayNotVisibleNotification_Closing;
                Dispatcher.Invoke(() => notification.ShowNotification(Messages.IconOverlaysNotVisible, Messages.IconOverlaysNotVisibleText));
            }
        }

        private void IconOverlayNotVisibleNotification_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            IgnoreableNotification notification = sender as IgnoreableNotification;
            if (notification != null)
            {
                AppConfig.Bindings.Get<SettingsResource>().DontShowIconOverlayNotification = notification.IsDontShowAgainChecked();
            }
        }

        private void ShowDeleteElementInfo()
        {
            Dispatcher.Invoke(() =>
            {
                new DeleteInfo().Show();
            });
        }

        private bool ShowUnsyncCollectionQuestionDialog(string collectionName)
        {
            return Dispatcher.Invoke(() =>
            {
                var dialog = new QuestionDialog();
                dialog.SetTitle(Messages.RemoveCollectionFromSyncTitle);
                dialog.SetMessage(string.Format(Messages.RemoveCollectionFromSyncMessage, collectionName));
                dialog.SetDescription(Messages.RemoveCollectionFromSyncDescription);

                return dialog.ShowDialog().GetValueOrDefault();
            });
        }

        private bool ShowUnsyncFolderQuestionDialog(string folderName)
        {
            return Dispatcher.Invoke(() =>
            {
                var dialog = new QuestionDialog();
                dialog.SetTitle(Messages.RemoveFolderFromSyncTitle);
                dialog.SetMessage(string.Format(Messages.RemoveFolderFromSyncMessage, folderName));
                dialog.SetDescription(Messages.RemoveFolderFromSyncDescription);

                return dialog.ShowDialog().GetValueOrDefault();
            });
        }

        private void ShowLoginWindow()
        {
            Dispatcher.Invoke(() =>
            {
                if (!LoginWindow.IsShowing())
                {
                    if (ShouldShowDataPathWindowAutomatically() && !DataPathUtils.IsDisableDataPathChange)
                    {
                        SetDontShowDataPathWindowAutomaticallyAnymore();
                        ShowDataPathWindow();
                    }

                    LoginWindow login = AppConfig.Bindings.Get<LoginWindow>();
                    login.Title = string.Format(Messages.SignIn, Assets.ApplicationName);
                    login.Show();
                    login.SetForegroundWindow();
                    login.OnSuccess += (email) =>
                    {
                        AppConfig.Bindings.Get<TrayIcon>().ShowRunningNotification();
                        ShowTourWindowIfNeeded();
                    };
                }
            });
        }

        private void ShowDataPathWindow()
        {
            new DataPathWindow().ShowDialog();
        }

        private void SetDontShowDataPathWindowAutomaticallyAnymore()
        {
            AppConfig.Bindings.Get<SettingsResource>().DontShowDataPathWindowAutomatically = true;
        }

        private bool ShouldShowDataPathWindowAutomatically()
        {
            return !AppConfig.Bindings.Get<SettingsResource>().DontShowDataPathWindowAutomatically;
        }

        private static void ShowTourWindowIfNeeded()
        {
            ITourWindow tourWindow = AppConfig.Bindings.Get<ITourWindow>();
            if (tourWindow.ShouldShow())
            {
                tourWindow.Show();
            }
        }

        private void ShowSettingsWindow()
        {
            Dispatcher.Invoke(() =>
            {
                if (!AppConfig.Bindings.Get<ISettingsWindow>().IsVisible())
                {
                    AppConfig.Bindings.Get<ISettingsWindow>().Show();
                }
            }
            );
        }

        private void ShowSearchWindow(RegistryEntry entry)
        {
            Dispatcher.Invoke(() => WindowUtils.ShowSingletonWindow<ISearchWindow>().SearchScope = entry);
        }

        /// <summary>
        /// Shows the tray icon in the status bar in default configuration and with the default icon.
        /// </summary>
        private void ShowDefaultTrayIcon()
        {
            AppConfig.Bindings.Get<TrayIcon>().ShowTrayIconWithDefaultIconState();
        }

        /// <summary>
        /// Adds the default left click event handler for tray icon. Opens the systray window.
        /// </summary>
        private void AddTrayIconClickHanlder()
        {
            AppConfig.Bindings.Get<TrayIcon>().AddClickHandler(AppConfig.Bindings.Get<IMainWindow>().Icon_Click);
        }

        private void HideDefaultTrayIcon()
        {
            AppConfig.Bindings.Get<TrayIcon>().Hide();
        }

        private static Task StartCoreAsync()
        {
            return Task.Run(() =>
            {
                AppConfig.Bindings.Get<Core>().Start();
            });
        }

        private void StopCore()
        {
            AppConfig.Bindings.Get<Core>().Stop();
        }

        private void ReactOnApplicationAlreadyRunning()
        {
            logger.Info("Application already running, showing settings screen.");
            try
            {
                new CoreShellConnection().OpenSettingsWindow();
            }
            catch (Exception e)
            {
                logger.Error("Cannot open settings dialog of running application.", e);
            }

            Current.Shutdown(ExitCode.ERROR_ALREADY_RUNNING.GetCode());
        }

        private bool IsCreatedNew()
        {
            bool isWindowCreatedNew;
            var uniqId = AppEnvironmentUtils.RegistryCustomIdentifier;
            mutex = new Mutex(true, Configuration.product + uniqId, out isWindowCreatedNew);
            return isWindowCreatedNew;
        }

        private static bool HasActiveUser()
        {
            return AppConfig.Bindings.Get<UserPersistence>().Count > 0;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            this.Exit += new System.Windows.ExitEventHandler(this.Application_Exit);
        }

        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            DesktopClient.Tray.App app = new DesktopClient.Tray.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
