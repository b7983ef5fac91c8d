/*
 * Mounts and unmounts the virtual drive or folder through the Dokan library and keeps it mounted.
 * MountVFS checks the target, then mounts on a background task. In that task each mount blocks
 * until the file system closes, and the mount is rebuilt while automaticallyReMountVfsToPath still
 * equals the target. Unmounting clears that field first, so the loop ends instead of remounting.
 * Init creates the Dokan instance that mounting and RemoveMountPoint use. A watcher on a folder
 * mount point unmounts, removes shortcuts and mounts again when the folder is deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorneTor.Shortcuts;
using TorneTor.Service;
using TorneTor.Utils;
using DokanNet;
using TorneTor.Localization;
using TorneTor.Resource;
using TorneTor.Resources;
using DokanNet.Logging;
using log4net;
using Ninject;
using System.Collections.Generic;

namespace TorneTor.FileSystem
{
    public class MountResource
    {
        private readonly FileSystemFactory fileSystemFactory;
        private readonly ShortcutsManager shortcutsManager;
        private readonly SettingsResource settingsResource;

        /// <summary>
        /// Target path of the running remount loop, or null; volatile because the mount task reads
        /// it while other threads set or clear it.
        /// </summary>
        private volatile string automaticallyReMountVfsToPath;


        /// <summary>
        /// Maps the DriveType setting text to a Dokan drive option; unknown text falls back to
        /// NetworkDrive in getConfiguredDokanDriveType.
        /// </summary>
        private Dictionary<String, DokanOptions> DriveType2DokanOption = new Dictionary<string, DokanOptions>();

        [Inject]
        public MountResource(FileSystemFactory fileSystemFactory, ShortcutsManager shortcutsManager, SettingsResource settingsResource)
        {
            // baseDirWatcher gets its value from its field initializer, which runs before this
            // constructor body, so it can be subscribed here.
            baseDirWatcher.OnBaseDirDeleted += OnBaseDirDeleted;
            this.fileSystemFactory = fileSystemFactory;
            this.shortcutsManager = shortcutsManager;
            this.settingsResource = settingsResource;
            DriveType2DokanOption.Add("network", DokanOptions.NetworkDrive);
            DriveType2DokanOption.Add("fixedDrive", DokanOptions.FixedDrive);
            DriveType2DokanOption.Add("removableDrive", DokanOptions.RemovableDrive);
        }

        /// <summary>
        /// Loads the Dokan library; every mount and unmount goes through this instance.
        /// </summary>
        private Dokan dokan;

        internal void Init()
        {
            dokan = new Dokan(new DokanLogWrapper());
        }

        internal void ShutDown()
        {
            dokan?.Dispose();
        }

        public void MountVFS()
        {
            MountVFS(DataPathUtils.SyncBaseDir);
        }

        public void MountVFS(string baseDir)
        {
            // A loop already targeting this path means a mount is active or starting, so a second
            // call returns without unmounting it.
            if (automaticallyReMountVfsToPath == baseDir)
            {
                logger.DebugFormat("Already mounting to path '{0}'. Skipping.", baseDir);
                return;
            }

            // Try unmounting, maybe there is a left-over from a previous crash
            UnmountVFS(baseDir);

            // A drive letter needs no folder. A folder mount point is created if missing and must
            // be empty, except that a folder that is already a reparse point is accepted as it is.
            if (!DataPathUtils.IsDriveLetter(baseDir))
            {
                // Create directory
                DirectoryInfo mountPoint = Directory.CreateDirectory(baseDir);

                var isReparsePoint = (mountPoint.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;

                if (!isReparsePoint && mountPoint.EnumerateFileSystemInfos("*", SearchOption.TopDirectoryOnly).Any())
                {
                    // Pop up messagebox that "base directory exists and is not empty"
                    Notifications.ShowNotificationWindow(Messages.MountPointNotEmpty,
                        string.Format(Messages.MountPointNotEmptyText, baseDir));

                    throw new ServicePrerequisiteException("Target directory for mount point must not contain any file or folder.");
                }
            }

            // Not awaited: MountVFS returns before the drive is mounted, and mount failures
            // surface only through the task's logging and notifications.
            Task.Run(() => this.MountVFSWithRetry(baseDir));

            // Start file watcher, if it's watching a local path
            if (!DataPathUtils.IsDriveLetter(baseDir))
            {
                baseDirWatcher.Start(baseDir);
            }

            shortcutsManager.CreateShortcut();
        }

        private void MountVFSWithRetry(string baseDir)
        {
            // Set before mounting, so a concurrent MountVFS for the same path sees the loop and
            // returns early.
            automaticallyReMountVfsToPath = baseDir;

            do
            {
                try
                {
                    MountWithAutomaticReMount(baseDir);
                    break;
                }
                catch (DokanException e)
                {
                    // A Dokan failure is the only case that can loop; a missing DLL or any other
                    // error notifies the user and stops.
                    logger.Fatal("Unable to mount virtual file system.", e);
                }
                catch (DllNotFoundException e)
                {
                    logger.Fatal("Dokan library could not be found.", e);
                    Notifications.ShowNotificationWindow(Messages.UnexpectedError,
                        string.Format(Messages.IncorrectlyInstalled, Assets.ApplicationName, Assets.ApplicationName));
                    break;
                }
                catch (Exception e)
                {
                    logger.Fatal("Could not mount file system", e);
                    Notifications.ShowNotificationWindow(Messages.UnexpectedError, Messages.MountingFailed);
                    break;
                }
            } while (automaticallyReMountVfsToPath == baseDir
                     && (Notifications.ShowMountingRetryDialog?.Invoke(baseDir) ?? false));
        }

        private static readonly ILog logger = LogManager.GetLogger(typeof(MountResource));

        /// <summary>
        /// Waiting on the mounted instance returns when the drive is unmounted; the loop mounts
        /// again until the target path is cleared or changed, so an external unmount is undone.
        /// </summary>
        private void MountWithAutomaticReMount(string baseDir)
        {
            var log = new DokanLogWrapper();

            do
            {
                logger.InfoFormat("Mounting virtual file system to '{0}'.", baseDir);

                // Defaults used for the sync view: SyncViewThreads threads, a 20-second timeout
                // and no drive label.
                var dokanOptions = DokanOptions.CurrentSession;
                var threadCount = Common.Config.Constants.SyncViewThreads;
                var timeout = TimeSpan.FromSeconds(20);
                string driveLabel = string.Empty;

                // Cloud view uses its own thread count and a Dokan timeout equal to
                // OpenDocumentDownloadWait, the same bound OpenStream may spend waiting for a
                // download.
                if (settingsResource.UseCloudView)
                {
                    // The drive-type option and the application label are applied only for a
                    // drive-letter mount, and only when the network-drive constant is on.
                    if (Common.Config.Constants.CloudViewUseNetworkDrive && DataPathUtils.IsDriveLetter(baseDir))
                    {
                        logger.InfoFormat("Mounting drive as DokanOption: {0}.", getConfiguredDokanDriveType());
                        dokanOptions |= getConfiguredDokanDriveType();
                        driveLabel = Assets.ApplicationName;
                    }

                    threadCount = Common.Config.Constants.CloudViewThreads;
                    timeout = Common.Config.Constants.OpenDocumentDownloadWait;
                }

                using (var dokanInstance = new DokanInstanceBuilder(dokan)
                    .ConfigureLogger(() => log)
                    .ConfigureOptions(options =>
                    {
                        options.MountPoint = baseDir;
                        options.Options = dokanOptions;
                        // Only a thread count of exactly 1 changes Dokan's threading here; other
                        // counts only leave it multi-threaded.
                        options.SingleThread = threadCount == 1;
                        options.TimeOut = timeout;
                        options.UNCName = driveLabel;
                    })
                    .Build(fileSystemFactory.Create(Assets.ApplicationName, baseDir, DataPathUtils.DataDir, log)))
                {
                    // Blocks this task until the file system closes; the instance is disposed
                    // before the loop checks whether to mount again.
                    dokanInstance.WaitForFileSystemClosed(uint.MaxValue);
                }

                logger.InfoFormat("Virtual file system mounted.");
            } while (automaticallyReMountVfsToPath == baseDir);
        }

        /// <summary>
        /// The indexer throws for a setting missing from the map; that, or any other exception,
        /// falls back to NetworkDrive.
        /// </summary>
        private DokanOptions getConfiguredDokanDriveType()
        {
            try
            {
                return DriveType2DokanOption[settingsResource.DriveType];
            }
            catch (Exception)
            {
                return DokanOptions.NetworkDrive;
            }
        }

        /// <summary>
        /// Removes the mount point without clearing the target, so the remount loop mounts again at
        /// the same path.
        /// </summary>
        public void RemountVFS()
        {
            RemoveMountPoint(DataPathUtils.SyncBaseDir);
        }

        public void UnmountVFS()
        {
            UnmountVFS(DataPathUtils.SyncBaseDir);
        }

        public void UnmountVFS(string baseDir)
        {
            logger.InfoFormat("Unmounting virtual file system from '{0}'.", baseDir);
            if (UnmountWithoutReMount(baseDir))
            {
                logger.Info("Unmounted successfully.");
            }
            else
            {
                logger.Info("Not unmounted; maybe it was not mounted in the first place.");
            }

            // stop watcher after unmount to avoid watching the empty directory after moving the actual data dir away
            baseDirWatcher.Stop();

            ExplorerUtils.NotifyDirectoryContentUpdated(baseDir);
        }

        /// <summary>
        /// Clearing the target before removal stops the remount loop from mounting again once
        /// WaitForFileSystemClosed returns.
        /// </summary>
        private bool UnmountWithoutReMount(string baseDir)
        {
            automaticallyReMountVfsToPath = null;
            return RemoveMountPoint(baseDir);
        }

        private bool RemoveMountPoint(string baseDir)
        {
            try
            {
                // Try unmounting, maybe there is a left-over from a previous crash. Before Init
                // (no-sync mode activates the cloud view first) nothing is mounted yet.
                return dokan?.RemoveMountPoint(baseDir) ?? false;
            }
            catch (DllNotFoundException e)
            {
                logger.Fatal("Dokan library could not be found.", e);
                Notifications.ShowNotificationWindow(Messages.UnexpectedError,
                   string.Format(Messages.IncorrectlyInstalled, Assets.ApplicationName, Assets.ApplicationName));

                return false;
            }
        }

        public void DeleteShortcuts()
        {
            shortcutsManager.DeleteShortcut();
        }

        /// <summary>
        /// Order matters: unmounting clears the target, otherwise MountVFS would return early as if
        /// a mount were already starting.
        /// </summary>
        private void OnBaseDirDeleted()
        {
            UnmountVFS();
            DeleteShortcuts();
            MountVFS();
        }

        /// <summary>
        /// Formats Dokan messages for log4net; a FormatException, for example from stray braces,
        /// falls back to the raw text plus the quoted non-null arguments, so ("a{b", [1, null])
        /// logs INVALID FORMAT: a{b('1').
        /// </summary>
        private class DokanLogWrapper : ILogger
        {
            private static readonly ILog logger = LogManager.GetLogger(typeof(DokanLogWrapper));

            bool ILogger.DebugEnabled { get; }

            public void Debug(string message, params object[] args)
            {
                try
                {
                    logger.DebugFormat(message, args);
                }
                catch (FormatException)
                {
                    logger.Debug(GetFallbackMessage(message, args));
                }
            }

            public void Error(string message, params object[] args)
            {
                try
                {
                    logger.ErrorFormat(message, args);
                }
                catch (FormatException)
                {
                    logger.Error(GetFallbackMessage(message, args));
                }
            }

            public void Fatal(string message, params object[] args)
            {
                try
                {
                    logger.FatalFormat(message, args);
                }
                catch (FormatException)
                {
                    logger.Fatal(GetFallbackMessage(message, args));
                }
            }

            public void Info(string message, params object[] args)
            {
                try
                {
                    logger.InfoFormat(message, args);
                }
                catch (FormatException)
                {
                    logger.Info(GetFallbackMessage(message, args));
                }
            }

            public void Warn(string message, params object[] args)
            {
                try
                {
                    logger.WarnFormat(message, args);
                }
                catch (FormatException)
                {
                    logger.Warn(GetFallbackMessage(message, args));
                }
            }

            private static string GetFallbackMessage(string message, object[] args)
            {
                return "INVALID FORMAT: " + message + GetMessageDetails(args);
            }

            /// <summary>
            /// Null arguments, or arguments that are all null, give an empty string, so no empty
            /// parentheses are appended.
            /// </summary>
            private static string GetMessageDetails(object[] args)
            {
                var argStrings = args?.Where(o => o != null).Select(o => "'" + o.ToString() + "'");
                if (argStrings == null || !argStrings.Any())
                {
                    return "";
                }

                return "(" + string.Join(", ", argStrings) + ")";
            }
        }

        private readonly BaseDirWatcher baseDirWatcher = new BaseDirWatcher();
    }
}
