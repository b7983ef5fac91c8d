using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using log4net;
using TorneTor.Common.Config;
using TorneTor.Resources;
using Microsoft.Win32;
using TorneTor.FileSystem.Util;

namespace TorneTor.Utils
{
    /// <summary>
    /// Helper class for all system/user environment related functions, i.e., registry query and manipulation
    /// </summary>
    public static class AppEnvironmentUtils
    {
        /// <summary>
        /// Registry access failures in the shell overlay check are logged through this logger
        /// instead of being thrown to the caller.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(AppEnvironmentUtils));

        /// <summary>
        /// Cached registry value of the no sync mode flag.
        /// </summary>
        private static bool? noSyncMode = null;
        /// <summary>
        /// Cached once read and kept until Reset; later registry edits to the sync folder override
        /// are not seen before then.
        /// </summary>
        private static string syncDirOverride = null;
        /// <summary>
        /// Makes the cloud view warning appear once per cache lifetime, since
        /// IsUseCloudViewFlagSetInRegistry can be read many times.
        /// </summary>
        private static bool loggedCloudViewOverrideFailure = false;
        /// <summary>
        /// Holds the protected form of the proxy password, never the plain text; Reset clears it.
        /// </summary>
        private static string proxyPass = null;

        /// <summary>
        /// Registry key for namespace entry in this user's registry. This key has sub-keys for
        /// each {DesktopClient} entry (i.e., left navigation bar). In these sub-keys settings like the
        /// display name, the custom icon or other things can be defined.
        /// </summary>
        private const string SHELL_ICON_NAMESPACE_KEY = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{{{0}}}";

        /// <summary>
        /// Registry key for the class id (CLSID) for {DesktopClient}. Detailed settings, like the
        /// dll location for the shell extension
        /// </summary>
        private const string SHELL_ICON_CLSID_KEY = @"Software\Classes\CLSID\{{{0}}}";

        /// <summary>
        /// Registry key for all shell icon overlays. This is used to ensure that the order of
        /// shell icon overlays has {DesktopClient} at the top, because only the first 15 entries
        /// of the shell icon overlay list are actually used by the Explorer.
        /// </summary>
        private const string SHELL_ICON_OVERLAY_IDENTIFIERS_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\explorer\ShellIconOverlayIdentifiers";

        /// <summary>
        /// Registry key defining which file explorer shell icons are visible under My Computer or on the desktop.
        /// </summary>
        private const string SHELL_ICON_HIDE_DESKTOP_KEY = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";

        // Registry we're using: Base dir, overridable folder/file ignore patterns and data dir. They all share the same root.

        /// <summary>
        /// Registry key for the documents folder for {DesktopClient}. The default is %USERPROFILE%\{DesktopClient}
        /// </summary>
        private const string REGISTRY_BASE_DIR = "BaseDirPath";

        /// <summary>
        /// Registry key for the data folder for {DesktopClient}. This is where the database and all configuration files
        /// are kept. The default is %LOCALAPPDATA%\{DesktopClient}. This is a semi internal setting. Normally we don't
        /// want the users to mess with this.
        /// </summary>
        private const string REGISTRY_DATA_DIR = "DataDirPath";

        /// <summary>
        /// Read through GetDbDir only; nothing in this class writes it.
        /// </summary>
        private const string REGISTRY_DB_DIR = "DbDirPath";

        /// <summary>
        /// Registry key for determining whether data path changes, i.e., moving the data folder, should be disabled.
        /// </summary>
        private const string REGISTRY_DISABLE_DATA_PATH_CHANGE = "DisableDataPathChange";

        /// <summary>
        /// Registry key for determining whether software updates through the auto update mechanism should be disabled.
        /// </summary>
        private const string REGISTRY_DISABLE_UPDATES = "DisableUpdates";

        /// <summary>
        /// Registry key for Windows 10 determining whether a left navigation bar entry is created or not.
        /// </summary>
        private const string REGISTRY_FORCE_REMOVE_TOP_LEVEL_FOLDER = "ForceRemoveTopLevelFolder";

        /// <summary>
        /// Registry key for the expert mode. Defines whether the documents in %BASE_DIR% and not maintained by {DesktopClient}
        /// should be shown as "non synced".
        /// </summary>
        private const string REGISTRY_EXPERT_MODE = "ExpertMode";

        /// <summary>
        /// Registry key for no sync mode that, if set, defines that the client should not sync any data items and
        /// should work as if it has zero space to store data.
        /// 
        /// Note that setting this flag effectively turns the client into an uploader/tutor client. All files in
        /// %BASE_DIR% are uploaded except those in the data folder and those that are defined to be not uploaded
        /// through ignore patterns.
        /// </summary>
        private const string REGISTRY_NO_SYNC_MODE = "NoSyncMode";

        /// <summary>
        /// In NoSync mode, configure the cleanup delay between uploads. This is an advanced configuration to remediate
        /// issues during upload for tutor scenarios.
        /// </summary>
        private const string REGISTRY_NO_SYNC_CLEANUP_DELAY = "NoSyncCleanupDelay";

        /// <summary>
        /// The names below are value names inside the application's registry key, not full key
        /// paths.
        /// </summary>
        public const string REGISTRY_IGNORED_FOLDERS = "IgnoredFolder";
        public const string REGISTRY_IGNORED_FILES = "IgnoredFiles";
        public const string REGISTRY_CUSTOM_IDENTIFIER = "CustomIdentifier";

        // Registry overrides
        public const string REGISTRY_OVERRIDE_BASE_DIR_PATH = "OverrideBaseDirPath";
        /// <summary>
        /// Each override comes as a pair: a Is...FlagSetInRegistry property tells whether the value
        /// is present, and a ...RegistryOverride property reads it with a default.
        /// </summary>
        public const string REGISTRY_OVERRIDE_AUTO_UPLOAD_CHANGES = "OverrideAutoUploadChanges";
        public const string REGISTRY_OVERRIDE_SHOW_DESKTOP_ICON = "OverrideShowDesktopIcon";
        public const string REGISTRY_OVERRIDE_DELETE_DOCS_IN_BACKEND = "OverrideDeleteDocumentsInBackend";
        public const string REGISTRY_OVERRIDE_AUTO_CHECK_FOR_UPDATES = "OverrideAutomaticallyCheckForUpdates";
        public const string REGISTRY_OVERRIDE_SHOW_DL_NOTIF = "OverrideShowDownloadsNotification";
        public const string REGISTRY_OVERRIDE_DRIVE_TYPE = "OverrideDriveType";
        public const string REGISTRY_OVERRIDE_MIN_SPACE_LEFT = "OverrideMinimalSpaceLeftOnDeviceInMB";
        public const string REGISTRY_OVERRIDE_USE_DEFAULT_PROXY = "OverrideUseDefaultProxy";
        public const string REGISTRY_OVERRIDE_PROXY_USER = "OverrideProxyUserName";
        public const string REGISTRY_OVERRIDE_PROXY_PASS = "OverrideProxyPassword";
        public const string REGISTRY_OVERRIDE_PROXY_PASS_PROT = "OverrideProxyPasswordProt";
        public const string REGISTRY_OVERRIDE_DL_RATE = "OverrideDownloadRateLimit";
        public const string REGISTRY_OVERRIDE_UL_RATE = "OverrideUploadRateLimit";
        public const string REGISTRY_OVERRIDE_AUTO_LOGOUT = "AutoLogoutMode";
        public const string REGISTRY_OVERRIDE_USE_CLOUD_VIEW = "OverrideUseCloudView";
        public const string REGISTRY_OVERRIDE_CLOUD_CLEANUP_DELAY = "OverrideCloudViewCleanupDelay";

        /// <summary>
        /// Runs on first use of the class, so the registry calls here happen at that moment and
        /// their side effects happen once per process.
        /// </summary>
        static AppEnvironmentUtils()
        {
            // Reading the password here moves a plain value into its protected form early, so the
            // plain text does not stay in the registry until first use.
            if (IsProxyPasswordFlagSetInRegistry)
            {
                proxyPass = GetProxyPasswordFromRegistry();
            }

            // An administrator override of the desktop icon is written into the Explorer hide
            // list, so Explorer matches the policy whatever the user last chose.
            if (IsShowDesktopIconFlagSetInRegistry)
            {
                // The hide list value is inverted: 0 shows the entry and 1 hides it, so true maps
                // to 0.
                WindowsRegistryUtils.SetValueAtHkcuPath(SHELL_ICON_HIDE_DESKTOP_KEY, "{" + Configuration.topLevelFolderGuid + "}", ShowDesktopIconRegistryOverride ? 0 : 1);
            }
        }

        #region Windows Checks

        private const string SHELL_EXTENSION_NAME = "CentDev";

        /// <summary>
        /// Windows only shows 15 shell icons overlays at any time. Every other registered one is ignored
        /// </summary>
        private const int SHOWN_SHELL_EXTENSION_COUNT = 15;

        /// <summary>
        /// We require at least that many shell extensions to be shown
        /// </summary>
        private const int SHELL_EXTENSION_COUNT = 5;

        /// <summary>
        /// Convenience method to detect if Windows is Windows 10 or later
        /// </summary>
        /// <returns></returns>
        public static bool IsWindows10OrGreater()
        {
            // Cannot use System.Environment.OSVersion.Platform != PlatformID.Win32NT since that would also be true for 2008 Servers
            return System.Environment.OSVersion.Version.Major > 9;
        }

        /// <summary>
        /// Major 6 spans Vista to 8.1, so the lower bound also takes in Vista; 10 is excluded.
        /// </summary>
        public static bool IsWindowsBetween7and10()
        {
            // Cannot use System.Environment.OSVersion.Platform != PlatformID.Win32NT since that would also be true for 2008 Servers
            return System.Environment.OSVersion.Version.Major >= 6 && System.Environment.OSVersion.Version.Major < 10;
        }

        /// <summary>
        /// Checks if at least 5 of {DesktopClient} shell extensions are at the top of the overlay list
        /// </summary>
        /// <returns></returns>
        public static bool IsProperIconOverlayOrderAndAvailability()
        {
            // Any failure counts as a wrong order and returns false, so callers get a result and
            // no exception.
            try
            {
                // With a missing overlay key the list is null, AreDesktopClientIconsOnTop fails,
                // and the catch below returns false.
                List<string> subKeyNames = WindowsRegistryUtils.GetHklmSubKeyNames(SHELL_ICON_OVERLAY_IDENTIFIERS_KEY)?.ToList();

                return AreDesktopClientIconsOnTop(subKeyNames);
            }
            catch (Exception e)
            {
                AppEnvironmentUtils.logger.Error(e.Message, e);
                return false;
            }

        }


        /// <summary>
        /// Returns whether or not we're registered in the left navigation bar
        /// </summary>
        public static bool HasToplevelFolder
        {
            get
            {
                // Checks that the key exists, not its contents, so an empty namespace key still
                // counts as registered.
                return WindowsRegistryUtils.HkcuKeyExists(TopLevelFolderNamespaceKey);
            }
        }

        /// <summary>
        /// Left navigation bar entry registry key
        /// </summary>
        public static string TopLevelFolderNamespaceKey
        {
            get
            {
                // The format string has triple braces, so a bare GUID comes out wrapped in one
                // pair of braces.
                return string.Format(SHELL_ICON_NAMESPACE_KEY, Configuration.topLevelFolderGuid);
            }
        }

        /// <summary>
        /// Class id registry key
        /// </summary>
        public static string TopLevelFolderClsidKey
        {
            get
            {
                return string.Format(SHELL_ICON_CLSID_KEY, Configuration.topLevelFolderGuid);
            }
        }

        /// <summary>
        /// Stores whether the desktop folder is visible under My Computer and on the desktop in the User's registry
        /// </summary>
        public static bool ShowDesktopIcon
        {

            get
            {
                // The administrator override wins over what the user has in the Explorer hide
                // list.
                if (IsShowDesktopIconFlagSetInRegistry) return ShowDesktopIconRegistryOverride;

                // Only a stored value of 1 hides the entry; a missing value or any other value
                // means shown.
                return WindowsRegistryUtils.GetValueAtHkcuPath(SHELL_ICON_HIDE_DESKTOP_KEY, "{" + Configuration.topLevelFolderGuid + "}")?.Equals(1) != true;
            }
            set
            {
                if (!IsShowDesktopIconFlagSetInRegistry)
                {
                    // User changes are dropped without notice while an administrator override is
                    // set.
                    WindowsRegistryUtils.SetValueAtHkcuPath(SHELL_ICON_HIDE_DESKTOP_KEY, "{" + Configuration.topLevelFolderGuid + "}", value ? 0 : 1);
                }
            }
        }

        #endregion Windows Checks

        /// <summary>
        /// Overridable registry value. Defines which filenames should not be synced. Simple "*" wildcards are allowed.
        /// </summary>
        public static string[] RegistryCustomIgnoredFiles
        {
            get
            {
                // An empty value and a missing value both give null, so callers must handle null
                // and not an empty array.
                string value = WindowsRegistryUtils.GetValueFromAppRegistry<string>(REGISTRY_IGNORED_FILES, string.Empty);
                if (string.IsNullOrEmpty(value))
                {
                    return null;
                }

                return FileNameUtils.ParsePatternString(value);
            }
        }

        /// <summary>
        /// Overridable registry value. Defines which folders should not be synced. Simple "*" wildcards are allowed.
        /// </summary>
        public static string[] RegistryCustomIgnoredFolders
        {
            get
            {
                string value = WindowsRegistryUtils.GetValueFromAppRegistry<string>(REGISTRY_IGNORED_FOLDERS, string.Empty);
                if (string.IsNullOrEmpty(value))
                {
                    return null;
                }

                return FileNameUtils.ParsePatternString(value);
            }
        }

        /// <summary>
        /// Overridable registry value. Defines a custom identifier for a tutor. The identifier will be used for all uploads and bookmarks.
        /// </summary>
        public static string RegistryCustomIdentifier
        {
            get
            {
                string value = WindowsRegistryUtils.GetValueFromAppRegistry<string>(REGISTRY_CUSTOM_IDENTIFIER, string.Empty);
                if (string.IsNullOrEmpty(value))
                {
                    return string.Empty;
                }

                // Split() with no arguments splits on whitespace, so only the first word is kept;
                // "ab cd" gives "ab".
                return value.Split().First();
            }
        }

        #region Auto upload registry functions

        public static bool IsAutoUploadChangesFlagSetInRegistry
        {
            get
            {
                // The flag only says the override is present; AutoUploadChangesRegistry holds the
                // value itself.
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_AUTO_UPLOAD_CHANGES);
            }
        }

        public static bool AutoUploadChangesRegistry
        {
            get
            {
                return WindowsRegistryUtils.GetValueFromAppRegistry(REGISTRY_OVERRIDE_AUTO_UPLOAD_CHANGES, false);
            }
        }

        #endregion

        #region Show desktop icon registry functions

        public static bool IsShowDesktopIconFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_SHOW_DESKTOP_ICON);
            }
        }

        public static bool ShowDesktopIconRegistryOverride
        {
            get
            {
                return WindowsRegistryUtils.GetValueFromAppRegistry(REGISTRY_OVERRIDE_SHOW_DESKTOP_ICON, false);
            }
        }

        #endregion

        #region Delete docs in backend registry

        public static bool IsDeleteDocumentsInBackendFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_DELETE_DOCS_IN_BACKEND);
            }
        }

        public static bool DeleteDocumentsInBackendRegistryOverride
        {
            get
            {
                return WindowsRegistryUtils.GetValueFromAppRegistry(REGISTRY_OVERRIDE_DELETE_DOCS_IN_BACKEND, false);
            }
        }

        #endregion

        #region Auto check for updates registry

        public static bool IsAutoCheckForUpdatesFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_AUTO_CHECK_FOR_UPDATES);
            }
        }

        public static bool AutoCheckForUpdatesRegistryOverride
        {
            get
            {
                return WindowsRegistryUtils.GetValueFromAppRegistry(REGISTRY_OVERRIDE_AUTO_CHECK_FOR_UPDATES, false);
            }
        }

        #endregion

        #region Show downloads notification flag functions

        public static bool IsShowDownloadNotificationsFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_SHOW_DL_NOTIF);
            }
        }

        public static bool ShowDownloadsNotificationsRegistryOverride
        {
            get
            {
                return WindowsRegistryUtils.GetValueFromAppRegistry(REGISTRY_OVERRIDE_SHOW_DL_NOTIF, false);
            }
        }

        #endregion

        #region Drive type flag functions

        public static bool IsDriveTypeFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_DRIVE_TYPE);
            }
        }

        public static string DriveTypeRegistryOverride
        {
            get
            {
                // A missing or empty value falls back to "network", which DriveTypeUtils also
                // treats as its default constant.
                string value = WindowsRegistryUtils.GetValueFromAppRegistry<string>(REGISTRY_OVERRIDE_DRIVE_TYPE, "network");
                if (string.IsNullOrEmpty(value)) return "network";
                return value;
            }
        }

        #endregion

        #region Minimal space left registry override

        public static bool IsMinSpaceLeftFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_MIN_SPACE_LEFT);
            }
        }

        public static int MinSpaceLeftRegistryOverride
        {
            // Negative registry values are clamped to 0; a missing value gives the built-in
            // minimum in MB.
            get { return Math.Max(0, WindowsRegistryUtils.GetValueFromAppRegistry(REGISTRY_OVERRIDE_MIN_SPACE_LEFT, Constants.GetSpaceToLeaveFreeMinimalThresholdInMB)); }
        }

        #endregion

        #region USeDefault flag functions

        public static bool IsUseDefaultProxyFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_USE_DEFAULT_PROXY);
            }
        }

        public static bool UseDefaultProxyRegistryOverride
        {
            get
            {
                return WindowsRegistryUtils.GetValueFromAppRegistry<bool>(REGISTRY_OVERRIDE_USE_DEFAULT_PROXY, false);
            }
        }

        #endregion

        #region Proxy username flag functions

        public static bool IsProxyUsernameFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_PROXY_USER);
            }
        }

        public static string ProxyUsernameRegistryOverride
        {
            get
            {
                return WindowsRegistryUtils.GetValueFromAppRegistry<string>(REGISTRY_OVERRIDE_PROXY_USER, null);
            }
        }

        #endregion

        #region Proxy password flag functions

        public static bool IsProxyPasswordFlagSetInRegistry
        {
            get
            {
                // Either the plain or the protected value counts as set, because a plain value is
                // turned into a protected one on first read.
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_PROXY_PASS_PROT) ||
                       WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_PROXY_PASS);
            }
        }

        public static string ProxyPasswordRegistryOverride
        {
            get
            {
                // An empty result is cached as well, because only null triggers another registry
                // read.
                return proxyPass ?? (proxyPass = GetProxyPasswordFromRegistry());
            }
        }

        #endregion

        /// <summary>
        /// Plain password values are moved out: read, delete the plain value, store it protected
        /// under the "Prot" name, and return the protected string.
        /// </summary>
        private static string GetProxyPasswordFromRegistry()
        {
            string value;
            if (WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_PROXY_PASS))
            {
                value = WindowsRegistryUtils.GetValueFromAppRegistry<string>(REGISTRY_OVERRIDE_PROXY_PASS, null);
                // The plain value is removed before the empty check, so even an empty plain value
                // leaves the registry.
                WindowsRegistryUtils.RemoveValueFromAppHkcuPath(REGISTRY_OVERRIDE_PROXY_PASS);
                // An empty plain password writes no protected value, so the next read looks at the
                // "Prot" value and returns empty if none exists.
                if (string.IsNullOrEmpty(value)) return string.Empty;
                value = DataProtectionUtils.Protect(value);
                WindowsRegistryUtils.SetValueAtAppHkcuPath(REGISTRY_OVERRIDE_PROXY_PASS_PROT, value);
                return value;
            }

            // Returns the stored protected string without unprotecting it; callers get the
            // protected form.
            value = WindowsRegistryUtils.GetValueFromAppRegistry<string>(REGISTRY_OVERRIDE_PROXY_PASS_PROT, null);
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value;
        }

        #region Upload rate limit flag functions

        public static bool IsUploadLimitFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_UL_RATE);
            }
        }

        public static int UploadLimitRegistryOverride
        {
            get
            {
                // Negative limits are clamped to 0; a missing value is also 0.
                return Math.Max(0, WindowsRegistryUtils.GetValueFromAppRegistry<int>(REGISTRY_OVERRIDE_UL_RATE, 0));
            }
        }

        #endregion

        #region Download rate limit flag functions

        public static bool IsDownloadLimitFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_DL_RATE);
            }
        }

        public static int DownloadLimitRegistryOverride
        {
            get
            {
                return Math.Max(0, WindowsRegistryUtils.GetValueFromAppRegistry<int>(REGISTRY_OVERRIDE_DL_RATE, 0));
            }
        }

        #endregion

        #region Use cloud view flag functions

        public static bool IsUseCloudViewFlagSetInRegistry
        {
            get
            {
                bool result = WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_USE_CLOUD_VIEW);
                // A cloud view override is honoured only when the sync folder override is a drive
                // letter that was free at startup.
                if (result && UseCloudViewRegistryOverride)
                {
                    if (string.IsNullOrEmpty(SyncDirPathRegistryOverride) ||
                        !DataPathUtils.IsDriveLetter(SyncDirPathRegistryOverride) ||
                        DataPathUtils.IsSyncDirDriveLetterInUseAtStartup)
                    {
                        if (!loggedCloudViewOverrideFailure)
                        {
                            logger.Warn(
                                "UseCloudView setting is overridden in the registry but the sync directory has " +
                                "not been overridden to use a drive letter. The setting override will be ignored.");
                            loggedCloudViewOverrideFailure = true;
                        }

                        // Returning false makes callers ignore the override entirely, even though
                        // the registry value is set.
                        return false;
                    }
                }

                return result;
            }
        }

        public static bool UseCloudViewRegistryOverride
        {
            get { return WindowsRegistryUtils.GetValueFromAppRegistry<bool>(REGISTRY_OVERRIDE_USE_CLOUD_VIEW, false); }
        }

        #endregion

        #region Cleanup delay flag functions

        public static bool IsCloudViewCleanupDelayFlagSetInRegistry
        {
            get
            {
                return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_CLOUD_CLEANUP_DELAY);
            }
        }

        public static int CloudViewCleanupDelayRegistryOverride
        {
            // -1 is returned when the value is missing; callers must tell it apart from a real
            // delay of 0.
            get { return WindowsRegistryUtils.GetValueFromAppRegistry<int>(REGISTRY_OVERRIDE_CLOUD_CLEANUP_DELAY, -1); }
        }

        #endregion

        #region Auto-logout mode flag functions

        public static bool IsAutoLogoutModeFlagSetInRegistry => WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_OVERRIDE_AUTO_LOGOUT);

        public static bool AutoLogoutModeRegistryOverride => WindowsRegistryUtils.GetValueFromAppRegistry(REGISTRY_OVERRIDE_AUTO_LOGOUT, false);

        #endregion

        #region Base directory custom flag functions

        public static bool IsSyncDirPathSetInRegistry
        {
            get
            {
                // This goes through the cached value, so the path is read from the registry once
                // until Reset.
                string path = SyncDirPathRegistryOverride;
                if (string.IsNullOrEmpty(path)) return false;

                if (!DataPathUtils.IsDriveLetter(path))
                {
                    // A folder path must pass validation, including the availability test, to
                    // count as set; failures are logged, not shown.
                    return DataPathUtils.ValidateSyncDirPath(path, _showNotifications: false);
                }

                // A drive letter counts only if the letter was not already in use when the client
                // started.
                return !DataPathUtils.IsSyncDirDriveLetterInUseAtStartup;
            }
        }

        /// <summary>
        /// A null registry result is not cached, so a missing value is read again on every access.
        /// </summary>
        public static string SyncDirPathRegistryOverride => syncDirOverride ?? (syncDirOverride = WindowsRegistryUtils.GetPathFromAppRegistry(REGISTRY_OVERRIDE_BASE_DIR_PATH));

        #endregion
        // Private registry helpers

        private static bool AreDesktopClientIconsOnTop(List<string> subKeyNames)
        {
            // Sorts the caller's list in place; Explorer uses overlays in alphabetical order of
            // key names, so the sort shows which entries it uses.
            subKeyNames.Sort();
            // With fewer than 15 overlays all of them are used, so the check passes; otherwise at
            // least 5 of the first 15 must contain the extension name.
            return (subKeyNames.Count() >= SHOWN_SHELL_EXTENSION_COUNT) ?
                    subKeyNames.Take(SHOWN_SHELL_EXTENSION_COUNT).Count(key => key.Contains(SHELL_EXTENSION_NAME)) >= SHELL_EXTENSION_COUNT : true;
        }
        // base, data dir and additional configurations for database changes

        public static void SaveBaseDir(string baseDir)
        {
            // Writes the user's own base path; an administrator override still takes priority in
            // GetSyncDir.
            WindowsRegistryUtils.SetValueAtAppHkcuPath(REGISTRY_BASE_DIR, baseDir);
        }
        public static string GetSyncDir()
        {
            // Only use base path if it was not overridden in the registry
            if (!IsSyncDirPathSetInRegistry)
            {
                // An override that fails validation or whose drive letter is taken falls back to
                // the user's stored path.
                return WindowsRegistryUtils.GetPathFromAppRegistry(REGISTRY_BASE_DIR);
            }
            else
            {
                return SyncDirPathRegistryOverride;
            }

        }

        public static void RemoveUserBaseDir()
        {
            WindowsRegistryUtils.RemoveValueFromAppHkcuPath(REGISTRY_BASE_DIR);
        }

        public static void SaveDataDir(string dataDir)
        {
            WindowsRegistryUtils.SetValueAtAppHkcuPath(REGISTRY_DATA_DIR, dataDir);
        }

        public static string GetDataDir()
        {
            return WindowsRegistryUtils.GetPathFromAppRegistry(REGISTRY_DATA_DIR);
        }

        public static string GetDbDir()
        {
            return WindowsRegistryUtils.GetPathFromAppRegistry(REGISTRY_DB_DIR);
        }

        public static void RemoveUserDataDir()
        {
            WindowsRegistryUtils.RemoveValueFromAppHkcuPath(REGISTRY_DATA_DIR);
        }

        /// <summary>
        /// Returns whether the data path change capability should be disabled.
        /// </summary>
        /// <returns></returns>
        public static bool GetDisableDataPathChange()
        {
            return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_DISABLE_DATA_PATH_CHANGE);
        }

        /// <summary>
        /// Returns whether software updates should be disabled.
        /// </summary>
        /// <returns></returns>
        public static bool GetDisableUpdates()
        {
            return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_DISABLE_UPDATES);
        }

        public static bool GetForceRemoveTopLevelFolder()
        {
            // Only applies on Windows 10 or later; on older systems the flag is ignored.
            return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_FORCE_REMOVE_TOP_LEVEL_FOLDER) && IsWindows10OrGreater();
        }

        /// <summary>
        /// Returns whether the expert mode is enabled in which files not maintained by {DesktopClient} - but with the %BASE_DIR% -
        /// are also listed as non-synced in the shell.
        /// </summary>
        /// <returns></returns>
        public static bool GetExpertMode()
        {
            return WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_EXPERT_MODE);
        }

        /// <summary>
        /// Returns whether the no sync mode is enabled in which files are not synced with the server.
        /// </summary>
        /// <returns></returns>
        public static bool GetNoSyncMode()
        {
            // Read once and cached, so the mode stays fixed until Reset even if the registry
            // changes.
            if (!noSyncMode.HasValue)
            {
                noSyncMode = WindowsRegistryUtils.HasFlagEnabledInAppRegistry(REGISTRY_NO_SYNC_MODE);
            }

            return noSyncMode.Value;
        }

        /// <summary>
        /// Returns the no sync mode cleanup delay
        /// </summary>
        /// <returns></returns>
        public static int GetNoSyncCloudViewCleanupDelay()
        {
            // -1 means not set; this is the same sentinel as the cloud view cleanup delay.
            return WindowsRegistryUtils.GetValueFromAppRegistry(REGISTRY_NO_SYNC_CLEANUP_DELAY, -1);
        }

        /// <summary>
        /// Resets the cached registry variables.
        /// </summary>
        public static void Reset()
        {
            // Clears every cached override so the next access reads the registry again; the static
            // constructor does not run again.
            noSyncMode = null;
            syncDirOverride = null;
            loggedCloudViewOverrideFailure = false;
            proxyPass = null;
        }
    }
}
