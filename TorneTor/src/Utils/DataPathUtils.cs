/*
 * Works out where the sync root (SyncBaseDir) and the data directory (DataDir) live on disk, and
 * where the database file lives. DataDir holds the Documents, Previews and Conflicts subfolders.
 * Load reads the configured locations through AppEnvironmentUtils and uses the Constants defaults
 * when none are set; the lazy getters fall back to the same defaults if they are read before Load.
 * The SaveAndSet methods store a new location, update the static field and create the folders, and
 * the Validate methods check a candidate folder first. The path builders read DataDir or
 * SyncBaseDir on every call, so they follow whichever root is current.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TorneTor.Common.Config;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resources;
using log4net;

namespace TorneTor.Utils
{
    public static class DataPathUtils
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(DataPathUtils));

        /// <summary>
        /// IsNTFS compares this exactly, case-sensitively, with DriveInfo.DriveFormat.
        /// </summary>
        private static readonly string NTFS_DRIVE_FORMAT = "NTFS";

        /// <summary>
        /// Longest candidate root path that ValidateSyncDirPath and ValidateDataDirPath accept. The
        /// subfolders and file names appended later are not counted.
        /// </summary>
        private const int MAX_PATH_LENGTH = 150;

        private const string DOCUMENTS = "Documents";
        /// <summary>
        /// Names of the DataDir subfolders. CONFLICTS is the folder that GetVersionFilePath builds
        /// into.
        /// </summary>
        private const string PREVIEWS = "Previews";
        private const string CONFLICTS = "Conflicts";

        /// <summary>
        /// Set only by Load. It is true when the configured sync dir is a bare drive letter such as
        /// "X:" that an existing drive already has at startup.
        /// </summary>
        public static bool IsSyncDirDriveLetterInUseAtStartup { get; private set; }

        /// <summary>
        /// Starts null. The getter then substitutes Constants.DefaultSyncDir and caches it, so a
        /// read before Load yields the default until Load or a save method replaces it.
        /// </summary>
        private static string syncBaseDir = null;
        public static string SyncBaseDir
        {
            get
            {
                if (syncBaseDir == null)
                {
                    syncBaseDir = Constants.DefaultSyncDir;
                }
                return syncBaseDir;
            }
            private set { syncBaseDir = value; }
        }

        private static string dataDir = null;
        public static string DataDir
        {
            get
            {
                if (dataDir == null)
                {
                    dataDir = Constants.DefaultDataDir;
                }
                return dataDir;
            }
            private set { dataDir = value; }
        }

        /// <summary>
        /// Nullable so that the AppEnvironmentUtils lookup runs once, on first read. There is no
        /// setter, so the result stays cached for the rest of the process.
        /// </summary>
        private static bool? isDisableDataPathChange = null;
        public static bool IsDisableDataPathChange
        {
            get
            {
                if (isDisableDataPathChange == null)
                {
                    isDisableDataPathChange = AppEnvironmentUtils.GetDisableDataPathChange();
                }
                return (bool)isDisableDataPathChange;
            }
        }

        /// <summary>
        /// Resolved on first read and then cached. If AppEnvironmentUtils.GetDbDir() returns a
        /// directory, the path is the db file name inside it; otherwise it is
        /// Constants.DefaultDbFilePath.
        /// </summary>
        private static string databasePath = null;
        public static string DatabasePath
        {
            get
            {
                if (databasePath == null)
                {
                    var dbDir = AppEnvironmentUtils.GetDbDir();

                    if (dbDir != null)
                    {
                        databasePath = Path.Combine(dbDir, Constants.DbFileName);
                    }
                    else
                    {
                        databasePath = Constants.DefaultDbFilePath;
                    }
                }
                return databasePath;
            }
        }

        /// <summary>
        /// Replaces both cached roots with the configured values, where null from
        /// AppEnvironmentUtils means the default. Unlike the getters, it also records whether a
        /// drive-letter sync dir is already taken.
        /// </summary>
        public static void Load()
        {
            var syncDir = AppEnvironmentUtils.GetSyncDir();

            if (syncDir == null)
            {
                IsSyncDirDriveLetterInUseAtStartup = false;
                SyncBaseDir = Constants.DefaultSyncDir;
            }
            else
            {
                // IsDriveLetterInUse returns false for anything but a bare drive letter, so a
                // folder path gives false here.
                IsSyncDirDriveLetterInUseAtStartup = IsDriveLetterInUse(syncDir);
                SyncBaseDir = syncDir;
            }

            var dataFilesDirPath = AppEnvironmentUtils.GetDataDir();

            if (dataFilesDirPath == null)
            {
                DataDir = Constants.DefaultDataDir;
            }
            else
            {
                DataDir = dataFilesDirPath;
            }
        }

        /// <summary>
        /// True only for the bare separator string, e.g. "\" on Windows. "\docs" and "C:\" both
        /// give false.
        /// </summary>
        public static bool IsRootDirectory(string fileName)
        {
            return fileName == Path.DirectorySeparatorChar.ToString();
        }

        public static void CreateDataDirectoriesIfNeeded()
        {
            // The base dir comes first. Its creation is skipped when SyncBaseDir is a drive
            // letter, while the data dir and its subfolders are always attempted.
            CreateBaseDirIfNeeded();
            CreateDataDirIfNeeded();
        }

        /// <summary>
        /// A null entry gives null rather than throwing. Otherwise the work is done by the overload
        /// below.
        /// </summary>
        public static string GetDataFilePath(this RegistryEntry entry)
        {
            if (entry == null)
            {
                return null;
            }
            return GetDataFilePath(entry.FileType, entry.UserId, entry.EntityId);
        }

        public static string GetDataFilePath(RegistryType fileType, string userId, string entityId)
        {
            if (fileType.IsDocument())
            {
                return GetDocumentFilePath(userId, entityId);
            }
            if (fileType.IsVersionFile())
            {
                return GetVersionFilePath(userId, entityId);
            }
            return null;
        }

        /// <summary>
        /// The single-argument overloads return the per-user folder, one level above the entity
        /// files.
        /// </summary>
        public static string GetDocumentFilePath(string userId)
        {
            return Path.Combine(GetDocumentDataPath(), userId);
        }

        public static string GetPreviewFilePath(string userId)
        {
            return Path.Combine(GetPreviewDataPath(), userId);
        }

        public static string GetVersionFilePath(string userId)
        {
            return Path.Combine(GetVersionFileDataPath(), userId);
        }

        public static string GetDocumentFilePath(string userId, string entityId)
        {
            return Path.Combine(GetDocumentDataPath(), userId, entityId);
        }

        public static string GetVersionFilePath(string userId, string entityId)
        {
            return Path.Combine(GetVersionFileDataPath(), userId, entityId);
        }

        public static string GetDocumentDataPath()
        {
            return Path.Combine(DataDir, DOCUMENTS);
        }

        public static string GetPreviewDataPath()
        {
            return Path.Combine(DataDir, PREVIEWS);
        }

        public static string GetVersionFileDataPath()
        {
            return Path.Combine(DataDir, CONFLICTS);
        }

        public static string GetVFSPath(RegistryEntry entry)
        {
            // entry is dereferenced without a null check.
            return GetVfsPath(entry.FilePath);
        }

        /// <summary>
        /// Joins the two parts by string concatenation rather than Path.Combine. A relative path
        /// that starts with the separator is therefore appended as it stands instead of being
        /// treated as rooted. Example: "C:\Sync" and "a\b.txt" give "C:\Sync\a\b.txt", "C:\Sync"
        /// and "\a" give "C:\Sync\a", and the drive root "X:" with "a" gives "X:\a".
        /// </summary>
        public static string GetVfsPath(string relativeVfsPath)
        {
            var result = SyncBaseDir;
            if (!result.EndsWith(Path.DirectorySeparatorChar.ToString()) && !relativeVfsPath.StartsWith(Path.DirectorySeparatorChar.ToString()))
            {
                result += Path.DirectorySeparatorChar;
            }
            return result + relativeVfsPath;
        }

        public static string GetInternalRelativePath(string fileName)
        {
            // The prefix test ignores case. The remainder keeps its leading separator, so
            // "C:\Sync\a.txt" becomes "\a.txt" when SyncBaseDir is "C:\Sync", and a path outside
            // the root gives null.
            if (fileName.StartsWith(SyncBaseDir, StringComparison.OrdinalIgnoreCase))
            {
                return fileName.Remove(0, SyncBaseDir.Length);
            }
            return null;
        }

        public static double GetTotalFreeSpaceInGB(string path)
        {
            // Divides bytes by 1024^3 and rounds to two decimals, so 5,368,709,120 bytes gives
            // 5.0. The -1 that GetTotalFreeSpace returns when nothing matches rounds to zero.
            return Math.Round(GetTotalFreeSpace(path) / Math.Pow(1024, 3), 2);
        }

        /// <summary>
        /// The root, e.g. "C:\", must equal DriveInfo.Name exactly (ordinal comparison), and the
        /// drive must be ready. If no drive qualifies, the result is -1.
        /// </summary>
        private static long GetTotalFreeSpace(string path)
        {
            var pathRoot = Path.GetPathRoot(path);
            var drives = DriveInfo.GetDrives();
            foreach (var driveInfo in drives)
            {
                if (driveInfo.IsReady && driveInfo.Name == pathRoot)
                {
                    return driveInfo.TotalFreeSpace;
                }
            }
            return -1;
        }

        public static void SaveAndSetMountPointDir(string newBaseDir)
        {
            // Choosing the default folder (compared without case) clears the stored custom
            // setting; any other folder is stored. Both branches first try to delete the current
            // base dir.
            if (string.Equals(Constants.DefaultSyncDir, newBaseDir, StringComparison.OrdinalIgnoreCase))
            {
                RemoveCustomBaseDir();
            }
            else
            {
                CreateCustomBaseDir(newBaseDir);
            }
        }

        public static void SaveAndSetDataFilesDir(string newDataDir)
        {
            // Same pattern as the base dir, except that the old data directory is left on disk.
            if (string.Equals(Constants.DefaultDataDir, newDataDir, StringComparison.OrdinalIgnoreCase))
            {
                RemoveCustomDataDir();
            }
            else
            {
                CreateCustomDataDir(newDataDir);
            }
        }

        private static void CreateCustomBaseDir(string newBaseDir)
        {
            // TryDeleteBaseDir works on the current SyncBaseDir, so it has to run before the field
            // is overwritten with the new value.
            TryDeleteBaseDir();
            AppEnvironmentUtils.SaveBaseDir(newBaseDir);
            SyncBaseDir = newBaseDir;
            CreateBaseDirIfNeeded();
        }

        private static void CreateCustomDataDir(string newDataDir)
        {
            AppEnvironmentUtils.SaveDataDir(newDataDir);
            DataDir = newDataDir;
            CreateDataDirIfNeeded();
        }

        public static void RemoveCustomBaseDir()
        {
            TryDeleteBaseDir();
            AppEnvironmentUtils.RemoveUserBaseDir();
            // After the user override is removed, the value is re-read. If GetSyncDir returns
            // null, the getter later falls back to DefaultSyncDir.
            SyncBaseDir = AppEnvironmentUtils.GetSyncDir();
            CreateBaseDirIfNeeded();
        }

        public static void RemoveCustomDataDir()
        {
            AppEnvironmentUtils.RemoveUserDataDir();
            // If GetDataDir returns null here, the DataDir getter falls back to DefaultDataDir.
            DataDir = AppEnvironmentUtils.GetDataDir();
            CreateDataDirIfNeeded();
        }

        public static bool IsOnDefaultPartition(string path)
        {
            // A bare drive letter never counts. Otherwise the path roots are compared exactly, so
            // "C:\Foo" matches a roaming data path on "C:\".
            return !IsDriveLetter(path) && Path.GetPathRoot(Constants.RoamingDataPath) == Path.GetPathRoot(path);
        }

        /// <summary>
        /// Runs the checks in this order and stops at the first failure: inside the current sync
        /// dir, too long, not NTFS, not writable, target folder not empty. Each failure shows an
        /// error window, or logs a warning when _showNotifications is false. The writability probe
        /// creates the path as a side effect.
        /// </summary>
        public static bool ValidateSyncDirPath(string path, bool _showNotifications = true)
        {
            // The emptiness check applies to this SyncFolderName subfolder of the chosen path, not
            // to the path itself.
            var newMountPath = Path.Combine(path, Constants.SyncFolderName);
            var mountFolder = new DirectoryInfo(newMountPath);

            // This prefix comparison is ordinal and case-sensitive.
            if (path.StartsWith(SyncBaseDir))
            {
                if (_showNotifications)
                {
                    Notifications.ShowNotificationWindow(Messages.Error, string.Format(Messages.NotValidPathIsSubpathOfCurrent, Assets.ApplicationName));
                }
                else
                {
                    logger.Warn(string.Format(Messages.NotValidPathIsSubpathOfCurrent, Assets.ApplicationName));
                }
                return false;
            }

            if (path.Length > MAX_PATH_LENGTH)
            {
                if (_showNotifications)
                {
                    Notifications.ShowNotificationWindow(Messages.Error, string.Format(Messages.NotValidPathLength, Assets.ApplicationName));
                }
                else
                {
                    logger.Warn(string.Format(Messages.NotValidPathLength, Assets.ApplicationName));
                }
                return false;
            }
            if (!IsNTFS(path))
            {
                if (_showNotifications)
                {
                    Notifications.ShowNotificationWindow(Messages.Error, Messages.NotNtfsDriveErrorMessage);
                }
                else
                {
                    logger.Warn(Messages.NotNtfsDriveErrorMessage);
                }
                return false;
            }
            if (!IsAccessibleDirectory(path))
            {
                if (_showNotifications)
                {
                    Notifications.ShowNotificationWindow(Messages.Error, Messages.NotWriteableDriveErrorMessage);
                }
                else
                {
                    logger.Warn(Messages.NotWriteableDriveErrorMessage);
                }
                return false;
            }
            // An existing folder that is a reparse point passes even if it has entries. Any other
            // folder is rejected as soon as it contains one file or directory.
            if ((!((mountFolder.Attributes & FileAttributes.ReparsePoint) != 0))
                && mountFolder.EnumerateFileSystemInfos().Any())
            {
                if (_showNotifications)
                {
                    Notifications.ShowNotificationWindow(Messages.MountPointNotEmpty,
                    string.Format(Messages.TargetDirectoryNotEmpty, newMountPath));
                }
                else
                {
                    logger.Warn(string.Format(Messages.TargetDirectoryNotEmpty, newMountPath));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the same sync-dir, length and writability checks as ValidateSyncDirPath, without
        /// the NTFS and emptiness checks. It always shows notifications and never logs.
        /// </summary>
        public static bool ValidateDataDirPath(string path)
        {
            var newMountPath = GetDataDir(path);
            var mountFolder = new DirectoryInfo(newMountPath);

            if (path.StartsWith(SyncBaseDir))
            {
                Notifications.ShowNotificationWindow(Messages.Error, string.Format(Messages.NotValidPathIsSubpathOfCurrent, Assets.ApplicationName));
                return false;
            }
            if (path.Length > MAX_PATH_LENGTH)
            {
                Notifications.ShowNotificationWindow(Messages.Error, string.Format(Messages.NotValidPathLength, Assets.ApplicationName));
                return false;
            }
            if (!IsAccessibleDirectory(path))
            {
                Notifications.ShowNotificationWindow(Messages.Error, Messages.NotWriteableDriveErrorMessage);
                return false;
            }
            return true;
        }

        public static bool IsNTFS(string path)
        {
            // True when some drive name starts with the path's root (compared without case) and
            // that drive's format is exactly "NTFS".
            return DriveInfo.GetDrives().Any(driveInfo => driveInfo.Name.StartsWith(Path.GetPathRoot(path), StringComparison.OrdinalIgnoreCase) && driveInfo.DriveFormat == NTFS_DRIVE_FORMAT);
        }

        /// <summary>
        /// Tests writability by creating the directory, which is left in place, and then a randomly
        /// named file opened with DeleteOnClose. The file goes away when the using block ends. Any
        /// exception gives false.
        /// </summary>
        public static bool IsAccessibleDirectory(string directoryPath)
        {
            try
            {
                Directory.CreateDirectory(directoryPath);
                using (File.Create(Path.Combine(directoryPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void TryDeleteBaseDir()
        {
            // A drive-letter root is never deleted. Otherwise the whole tree is removed
            // recursively, and failures are only logged.
            if (!IsDriveLetter(SyncBaseDir))
            {
                try
                {
                    // Resets the root folder's attributes to Normal before the recursive delete.
                    var info = new DirectoryInfo(SyncBaseDir) { Attributes = FileAttributes.Normal };
                    Directory.Delete(SyncBaseDir, true);
                }
                catch (Exception e)
                {
                    logger.ErrorFormat("Unable to delete directory {0}", SyncBaseDir, e);
                }
            }
        }

        private static void CreateBaseDirIfNeeded()
        {
            if (!IsDriveLetter(SyncBaseDir))
            {
                Directory.CreateDirectory(SyncBaseDir);
            }
        }

        public static bool IsDriveLetter(string path)
        {
            // Matches only a letter followed by a colon, in either case, such as "X:" or "x:".
            // "X:\" and "X:\Sync" do not match.
            return new Regex("^[a-z]:$", RegexOptions.IgnoreCase).IsMatch(path);
        }

        public static bool IsDriveLetterInUse(string path)
        {
            if (!IsDriveLetter(path))
            {
                return false;
            }
            // True only for a bare drive letter that some drive's Name (e.g. "X:\") starts with,
            // compared without case.
            return DriveInfo.GetDrives().Any(driveInfo => driveInfo.Name.StartsWith(path, StringComparison.OrdinalIgnoreCase));
        }

        private static void CreateDataDirIfNeeded()
        {
            TryCreateDirectory(DataDir);

            // Only a non-default data dir is marked Hidden; the default one keeps its attributes.
            if (!string.Equals(DataDir, Constants.DefaultDataDir, StringComparison.OrdinalIgnoreCase))
            {
                var info = new DirectoryInfo(DataDir);
                info.Attributes |= FileAttributes.Hidden;
            }

            // A failure to create a subfolder is logged and shown to the user but not thrown, so
            // the caller carries on.
            try
            {
                Directory.CreateDirectory(GetDocumentDataPath());
                Directory.CreateDirectory(GetPreviewDataPath());
                Directory.CreateDirectory(GetVersionFileDataPath());
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Subdirectory (documents, preview, or conflicts) in {0} cannot be created.", DataDir, e);
                Notifications.ShowNotificationWindow(Messages.Error, string.Format(Messages.ErrorDirectoryCreation, DataDir));
            }
        }

        /// <summary>
        /// Errors are reported rather than thrown, so CreateDataDirIfNeeded still goes on to try
        /// the subfolders.
        /// </summary>
        private static void TryCreateDirectory(string directoryPath)
        {
            try
            {
                Directory.CreateDirectory(directoryPath);
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Directory {0} cannot be created.", DataDir, e);
                Notifications.ShowNotificationWindow(Messages.Error, string.Format(Messages.ErrorDirectoryCreation, DataDir));
            }
        }

        /// <summary>
        /// A drive letter is used as it stands, so the sync root is the drive itself. Otherwise
        /// SyncFolderName is appended, e.g. "D:\Stuff" becomes "D:\Stuff\" plus that name.
        /// </summary>
        public static string GetSyncDir(string rootPath)
        {
            if (IsDriveLetter(rootPath))
            {
                return rootPath;
            }
            return Path.Combine(rootPath, Constants.SyncFolderName);
        }

        /// <summary>
        /// There are three cases. A drive letter is returned unchanged. The parent folder of
        /// DefaultDataDir maps back to DefaultDataDir itself, so choosing it restores the default.
        /// Any other folder gets CustomDataDirName appended.
        /// </summary>
        public static string GetDataDir(string rootPath)
        {
            if (IsDriveLetter(rootPath))
            {
                return rootPath;
            }
            if (string.Equals(Path.GetDirectoryName(Constants.DefaultDataDir), rootPath, StringComparison.OrdinalIgnoreCase))
            {
                return Constants.DefaultDataDir;
            }
            return Path.Combine(rootPath, Constants.CustomDataDirName);
        }
    }
}
