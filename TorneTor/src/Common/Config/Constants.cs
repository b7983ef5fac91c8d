/*
 * Turns named configuration entries, read through GetProperty and its typed variants, into typed
 * static settings and into paths and names built from them. On first use, the static constructor
 * does three things in order: it may load a developer properties file, then it configures log4net,
 * then it caches the application version from the HKLM registry key. Every other getter looks its
 * entry up again on each access, so nothing else is cached. Path getters fill a configured format
 * string with the app folder name. Several name getters fall back through one another, and the
 * three server URI getters accept only https.
 */
using TorneTor.Utils;
using log4net;
using log4net.Util;
using System;
using System.IO;
using static TorneTor.Utils.PropertyUtils;
using Microsoft.Win32;
using static TorneTor.Utils.ThrowIf;

namespace TorneTor.Common.Config
{
    public static class Constants
    {
        // Folders
        private const string DATA = "Data";
        private const string ICONS = "Icons";

        // File names
        private const string SNYC_ICON_NAME = "root.ico";

        // Properties
        private const string REST_SERVER_URI = "restServerUri";
        /// <summary>
        /// Each key string below is the entry name passed to the lookup helpers. Changing a string
        /// changes which entry its getter reads.
        /// </summary>
        private const string AUTH_SERVER_URI = "authServerUri";
        private const string BATCH_SERVER_URI = "batchServerUri";
        private const string SYNC_DIR_PATH_FORMAT = "syncDirPathFormat";
        private const string LOCAL_DATA_PATH_FORMAT = "localDataPathFormat";
        private const string ROAMING_DATA_PATH_FORMAT = "roamingDataPathFormat";
        private const string COMMON_DATA_PATH_FORMAT = "commonDataPathFormat";
        private const string DEVELOPER_CONFIG_FILE_PATH_FORMAT = "developerConfigFilePathFormat";
        private const string APP_FOLDER_NAME = "appFolderName";
        private const string LOCAL_DATA_FOLDER_NAME = "localDataFolderName";
        private const string ROAMING_DATA_FOLDER_NAME = "roamingDataFolderName";
        private const string COMMON_DATA_FOLDER_NAME = "commonDataFolderName";
        private const string SYNC_FOLDER_NAME = "syncFolderName";
        private const string DEFAULT_DATA_FOLDER_NAME = "defaultDataFolderName";
        private const string DATA_FOLDER_NAME = "dataFolderName";
        private const string DB_FILE_NAME = "dbFileName";
        private const string LOCK_FILE_NAME = "lockFileName";
        private const string HKLM_REGISTRY_PATH = "hklmRegistryPath";
        private const string HKCU_REGISTRY_PATH = "hkcuRegistryPath";
        private const string EXPLORER_ICON_NAME_WIN7 = "explorerIconNameWin7";
        private const string EXPLORER_ICON_NAME_WIN10 = "explorerIconNameWin10";
        private const string DB_TIMEOUT_SECONDS = "dbTimeoutSeconds";
        private const string DB_USE_WAL = "dbUseWAL";
        private const string SYNC_DELAY = "syncDelay";
        private const string SERVICE_POLLING_INTERVAL = "servicePollingInterval";
        private const string FILE_TRANSFER_INTERVAL = "fileTransferInterval";
        private const string CLEANUP_INTERVAL = "cleanupInterval";
        private const string GUEST_ROLE_CHECK_INTERVAL = "guestRoleCheckInterval";
        private const string CONNECTIVITY_CHECK_INTERVAL = "connectivityCheckInterval";
        private const string ICON_OVERLAY_REFRESH_INTERVAL = "iconOverlayRefreshInterval";
        private const string MAX_CONCURRENT_TRANSFERS = "maxConcurrentTransfers";
        private const string MAX_CONCURRENT_CONNECTIONS = "maxConcurrentConnections";
        private const string ERROR_REPORT_LOG_LINES = "errorReportLogLines";
        private const string OPEN_DOCUMENT_DOWNLOAD_WAIT = "openDocumentDownloadWait";
        private const string BACKGROUND_CONTENT_LOADING_TIMEOUT = "backgroundContentLoadingTimeout";
        private const string CLOUD_VIEW_UPPER_ENTRY_THRESHOLD = "cloudViewUpperEntryThreshold";
        private const string CLOUD_VIEW_LOWER_ENTRY_THRESHOLD = "cloudViewLowerEntryThreshold";
        private const string CLOUD_VIEW_USE_NETWORK_DRIVE = "cloudViewUseNetworkDrive";
        private const string CLOUD_VIEW_THREADS = "cloudViewThreads";
        private const string SYNC_VIEW_THREADS = "syncViewThreads";
        private const string MISSING_ELEMENT_TIMEOUT = "missingElementTimeout";
        private const string EXISTING_ELEMENT_TIMEOUT = "existingElementTimeout";
        private const string MOUNT_DELAY_ON_AUTOSTART = "mountDelayOnAutostart";
        private const string MAX_PREVIEW_CACHE_BYTES = "maxPreviewCacheBytes";
        private const string MIN_PREVIEW_CLEANUP_DELAY = "minPreviewCleanupDelay";
        private const string PERFORMANCE_LOG_THRESHOLD = "performanceLogThreshold";
        private const string SPACE_TO_LEAVE_FREE_MINIMAL_THRESHOLD_IN_MB = "spaceToLeaveFreeMinimalThresholdInMB";
        private const string DISABLE_CERTIFICATE_CHECK = "disableCertificateCheck";
        private const string CREATING_SHORTCUTS = "createShortcuts";
        private const string REPORT_BAD_EXIT = "reportBadExit";
        private const string BUBBLE_NOTIFICATION_INTERVAL = "bubbleNotificationInterval";
        private const string BUBBLE_DISPLAY_TIMEOUT = "bubbleDisplayTimeout";
        private const string TRANSFER_HISTORY_LIMIT = "transferHistoryLimit";
        private const string UI_CULTURE_OVERRIDE = "uiCultureOverride";
        private const string OBFUSCATE_LOGS = "obfuscateLogs";

        /// <summary>
        /// Set once by the static constructor and returned unchanged by ApplicationVersion. It
        /// stays null when no HKLM path is configured or the registry key or value is absent.
        /// </summary>
        private static readonly string appVersion;
        /// <summary>
        /// Stays false unless the developer config file exists and LoadDeveloperProperties returns
        /// true.
        /// </summary>
        private static readonly bool isUsingDevProps;

        /// <summary>
        /// Runs once, before the first use of any member. If any step throws, the type fails to
        /// initialize and every later use of Constants throws TypeInitializationException.
        /// </summary>
        static Constants()
        {
            // The null check is needed because string.Format throws on a null format. Without a
            // configured developer path format, no developer file is looked for.
            if (GetPathProperty(DEVELOPER_CONFIG_FILE_PATH_FORMAT) != null)
            {
                // For example, a format of "C:\Dev\{0}.props" with AppFolderName "Foo" gives
                // "C:\Dev\Foo.props".
                string devConfigFilePath = string.Format(GetPathProperty(DEVELOPER_CONFIG_FILE_PATH_FORMAT), AppFolderName);
                if (File.Exists(devConfigFilePath))
                {
                    // Load dev args before init logger as it may set additional properties
                    isUsingDevProps = LoadDeveloperProperties(devConfigFilePath);
                }
            }
            // The logger is configured after any developer properties are loaded and before the
            // registry read. Entries from the developer file therefore already affect
            // LocalDataPath when log4net is set up.
            InitLogger();
            appVersion = GetApplicationVersionFromRegistry();
        }

        /// <summary>
        /// Publishes LocalDataPath as the log4net global property "LocalAppData", then configures
        /// log4net from the application's XML configuration. Calling it again repeats both steps
        /// with the current LocalDataPath.
        /// </summary>
        public static void InitLogger()
        {
            // This has to come before Configure so that any reference to the property in the
            // log4net configuration resolves to this path.
            GlobalContext.Properties["LocalAppData"] = LocalDataPath;
            log4net.Config.XmlConfigurator.Configure();
        }

        /// <summary>
        /// Like the other int getters, this reads the entry on every access, so a change to the
        /// underlying properties shows up on the next read.
        /// </summary>
        public static int DbTimeoutSeconds
        {
            get { return GetIntProperty(DB_TIMEOUT_SECONDS); }
        }

        public static bool DbUseWAL
        {
            get { return GetBoolValue(DB_USE_WAL, false); }
        }

        public static int MountDelayOnAutostart
        {
            get { return GetIntProperty(MOUNT_DELAY_ON_AUTOSTART); }
        }

        public static int MaxConcurrentConnections
        {
            get { return GetIntProperty(MAX_CONCURRENT_CONNECTIONS); }
        }

        public static int MaxConcurrentTransfers
        {
            get { return GetIntProperty(MAX_CONCURRENT_TRANSFERS); }
        }

        public static int ExistingElementTimeout
        {
            get { return GetIntProperty(EXISTING_ELEMENT_TIMEOUT); }
        }

        public static int MisisingElementTimeout
        {
            get { return GetIntProperty(MISSING_ELEMENT_TIMEOUT); }
        }

        public static long MaxPreviewCacheSize
        {
            get { return GetLongProperty(MAX_PREVIEW_CACHE_BYTES); }
        }

        public static long MinPreviewCleanupDelay
        {
            get { return GetLongProperty(MIN_PREVIEW_CLEANUP_DELAY); }
        }

        /// <summary>
        /// The entry is read as whole milliseconds, so a value of 1500 gives a TimeSpan of 1.5
        /// seconds. The other TimeSpan getters below use the same conversion.
        /// </summary>
        public static TimeSpan PerformanceLogThreshold
        {
            get { return TimeSpan.FromMilliseconds(GetIntProperty(PERFORMANCE_LOG_THRESHOLD)); }
        }

        public static TimeSpan ServicePollingInterval
        {
            get { return TimeSpan.FromMilliseconds(GetIntProperty(SERVICE_POLLING_INTERVAL)); }
        }

        public static TimeSpan FileTransferInterval
        {
            get { return TimeSpan.FromMilliseconds(GetIntProperty(FILE_TRANSFER_INTERVAL)); }
        }

        public static TimeSpan CleanupInterval
        {
            get { return TimeSpan.FromMilliseconds(GetIntProperty(CLEANUP_INTERVAL)); }
        }

        public static TimeSpan SyncDelay
        {
            get { return TimeSpan.FromMilliseconds(GetIntProperty(SYNC_DELAY)); }
        }

        public static TimeSpan ConnectivityCheckInterval
        {
            get { return TimeSpan.FromMilliseconds(GetIntProperty(CONNECTIVITY_CHECK_INTERVAL)); }
        }

        public static TimeSpan BubbleNotificationInterval
        {
            get { return TimeSpan.FromMilliseconds(GetIntProperty(BUBBLE_NOTIFICATION_INTERVAL)); }
        }

        public static TimeSpan BubbleDisplayTimeout
        {
            get { return TimeSpan.FromMilliseconds(GetIntProperty(BUBBLE_DISPLAY_TIMEOUT)); }
        }

        public static TimeSpan GuestRoleCheckInterval
        {
            get { return TimeSpan.FromMilliseconds(GetIntProperty(GUEST_ROLE_CHECK_INTERVAL)); }
        }

        public static TimeSpan IconOverlayRefreshInterval
        {
            get { return TimeSpan.FromMilliseconds(GetIntProperty(ICON_OVERLAY_REFRESH_INTERVAL)); }
        }

        public static TimeSpan OpenDocumentDownloadWait
        {
            get { return TimeSpan.FromMilliseconds(GetIntProperty(OPEN_DOCUMENT_DOWNLOAD_WAIT)); }
        }

        public static TimeSpan BackgroundContentLoadingTimeout
        {
            get { return TimeSpan.FromMilliseconds(GetIntProperty(BACKGROUND_CONTENT_LOADING_TIMEOUT)); }
        }

        public static int CloudViewUpperEntryThreshold
        {
            get { return GetIntProperty(CLOUD_VIEW_UPPER_ENTRY_THRESHOLD); }
        }

        public static int CloudViewLowerEntryThreshold
        {
            get { return GetIntProperty(CLOUD_VIEW_LOWER_ENTRY_THRESHOLD); }
        }

        public static int CloudViewThreads
        {
            get { return GetIntProperty(CLOUD_VIEW_THREADS); }
        }

        public static bool CloudViewUseNetworkDrive
        {
            get { return GetBoolValue(CLOUD_VIEW_USE_NETWORK_DRIVE, false); }
        }

        public static int SyncViewThreads
        {
            get { return GetIntProperty(SYNC_VIEW_THREADS); }
        }

        public static bool DisableCertificateCheck
        {
            get { return GetBoolValue(DISABLE_CERTIFICATE_CHECK, false); }
        }

        public static bool ReportBadExit
        {
            get { return GetBoolValue(REPORT_BAD_EXIT, false); }
        }

        /// <summary>
        /// The value is first passed with its key to Property.IsBlank, then must parse as an
        /// absolute https URI, or an exception reaches the caller. The auth and batch getters
        /// follow the same steps.
        /// </summary>
        public static string RestServerUri
        {
            get
            {
                var restServerUri = GetProperty(REST_SERVER_URI);
                Property.IsBlank(restServerUri, REST_SERVER_URI);
                ValidateServerUri(restServerUri);
                return restServerUri;
            }
        }

        public static string AuthServerUri
        {
            get
            {
                var authServerUri = GetProperty(AUTH_SERVER_URI);
                Property.IsBlank(authServerUri, AUTH_SERVER_URI);
                ValidateServerUri(authServerUri);
                return authServerUri;
            }
        }

        public static string BatchServerUri
        {
            get
            {
                var batchServerUri = GetProperty(BATCH_SERVER_URI);
                Property.IsBlank(batchServerUri, BATCH_SERVER_URI);
                ValidateServerUri(batchServerUri);
                return batchServerUri;
            }
        }

        private static void ValidateServerUri(String uri)
        {
            if (new Uri(uri).Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException("Uri \"" + uri + "\" must use https!");
            }
        }

        public static string UiCultureOverride
        {
            get { return GetProperty(UI_CULTURE_OVERRIDE); }
        }

        /// <summary>
        /// This is the only flag that passes true as the second argument; the other flags pass
        /// false.
        /// </summary>
        public static bool ObfuscateLogs
        {
            get { return GetBoolValue(OBFUSCATE_LOGS, true); }
        }

        public static int TransferHistoryLimit
        {
            get { return GetIntProperty(TRANSFER_HISTORY_LIMIT); }
        }

        /// <summary>
        /// If dataFolderName is unset, the sync folder name plus " Data" is used. For example, with
        /// only appFolderName "Foo" set, the result is "Foo Data".
        /// </summary>
        public static string CustomDataDirName
        {
            get { return DataFolderName ?? (SyncFolderName + " Data"); }
        }

        /// <summary>
        /// The sync directory format gets SyncFolderName, not AppFolderName, as its {0} argument.
        /// </summary>
        public static string DefaultSyncDir
        {
            get { return string.Format(GetPathProperty(SYNC_DIR_PATH_FORMAT), SyncFolderName); }
        }

        /// <summary>
        /// Without a defaultDataFolderName entry, this is the roaming data path combined with
        /// "Data".
        /// </summary>
        public static string DefaultDataDir
        {
            get { return Path.Combine(RoamingDataPath, DefaultDataFolderName); }
        }

        private static String DefaultDataFolderName
        {
            get { return GetProperty(DEFAULT_DATA_FOLDER_NAME) ?? DATA; }
        }

        /// <summary>
        /// Path.Combine throws if dbFileName is unset, because DbFileName is then null.
        /// </summary>
        public static string DefaultDbFilePath
        {
            get { return Path.Combine(RoamingDataPath, DbFileName); }
        }

        public static string DbFileName
        {
            get { return GetProperty(DB_FILE_NAME); }
        }

        public static int ErrorReportLogLines
        {
            get { return GetIntProperty(ERROR_REPORT_LOG_LINES); }
        }

        public static int GetSpaceToLeaveFreeMinimalThresholdInMB
        {
            get { return GetIntProperty(SPACE_TO_LEAVE_FREE_MINIMAL_THRESHOLD_IN_MB); }
        }

        public static bool IsUsingDevProps
        {
            get { return isUsingDevProps; }
        }

        public static bool IsCreatingShortcuts
        {
            get { return GetBoolValue(CREATING_SHORTCUTS, false); }
        }

        /// <summary>
        /// Resolves to CommonDataPath\Icons\root.ico.
        /// </summary>
        public static string SyncFolderIconPath
        {
            get { return Path.Combine(CommonDataPath, ICONS, SNYC_ICON_NAME); }
        }

        // PATHS

        public static string LocalDataPath
        {
            // The same formatting is used by the roaming and common getters. For example,
            // "%X%\{0}" with AppFolderName "Foo" becomes "%X%\Foo", so the format needs a {0}
            // placeholder to include the name.
            get { return string.Format(GetPathProperty(LOCAL_DATA_PATH_FORMAT), AppFolderName); }
        }

        public static string RoamingDataPath
        {
            get { return string.Format(GetPathProperty(ROAMING_DATA_PATH_FORMAT), AppFolderName); }
        }

        public static string CommonDataPath
        {
            get { return string.Format(GetPathProperty(COMMON_DATA_PATH_FORMAT), AppFolderName); }
        }

        public static string LogFilePath
        {
            // This is the same local data path that InitLogger publishes to log4net, with a fixed
            // log\client.log suffix.
            get { return Path.Combine(LocalDataPath, "log", "client.log"); }
        }

        public static string LockFilePath
        {
            // Path.Combine throws if lockFileName is unset.
            get { return Path.Combine(LocalDataPath, GetProperty(LOCK_FILE_NAME)); }
        }

        // FOLDER AND FILE NAMES

        public static string SyncFolderName
        {
            // Falls back to AppFolderName. CustomDataDirName, DefaultSyncDir and both Explorer
            // icon names build on this value.
            get { return GetProperty(SYNC_FOLDER_NAME) ?? AppFolderName; }
        }

        private static String DataFolderName
        {
            get { return GetProperty(DATA_FOLDER_NAME); }
        }

        private static String AppFolderName
        {
            get { return GetProperty(APP_FOLDER_NAME); }
        }

        public static string DesktopIniDir
        {
            get { return CommonDataPath; }
        }

        public static string HklmRegistryPath
        {
            get { return GetProperty(HKLM_REGISTRY_PATH); }
        }

        public static string HkcuRegistryPath
        {
            get { return GetProperty(HKCU_REGISTRY_PATH); }
        }

        public static string ExplorerIconNameWin7
        {
            // Both icon names fall back to SyncFolderName when their own entry is unset.
            get { return GetProperty(EXPLORER_ICON_NAME_WIN7) ?? SyncFolderName; }
        }

        public static string ExplorerIconNameWin10
        {
            get { return GetProperty(EXPLORER_ICON_NAME_WIN10) ?? SyncFolderName; }
        }

        public static string ApplicationVersion
        {
            get { return appVersion; }
        }

        /// <summary>
        /// Called only by the static constructor. It returns null when hklmRegistryPath is unset,
        /// when the subkey is missing, or when "Version" is absent or not a string.
        /// </summary>
        private static string GetApplicationVersionFromRegistry()
        {
            if (HklmRegistryPath != null)
            {
                // OpenSubKey returns null for a missing key. The using statement accepts a null
                // key, and the ?. on the next line then yields null.
                using (var key = Registry.LocalMachine.OpenSubKey(HklmRegistryPath))
                {
                    return key?.GetValue("Version") as string;
                }
            }
            return null;
        }
    }
}
