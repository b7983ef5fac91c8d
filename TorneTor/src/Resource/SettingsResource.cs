/*
 * Exposes the application's persisted settings as typed properties, each stored under a string key
 * in the injected SettingsPersistence store. Most properties first check a registry flag from
 * AppEnvironmentUtils. When the flag is set, the getter returns the registry value and the setter
 * drops the write, so registry overrides win over user changes. Reads go through GetValue, which
 * falls back to a default when the store returns null and otherwise converts with
 * Convert.ChangeType. Writes go through SetValue, which stores the value and then raises
 * OnSettingsChange with the key. Some numeric and boolean settings are cached after the first
 * read, and protected values are wrapped with DataProtectionUtils before storage.
 */
using TorneTor.Common.Config;
using TorneTor.FileSystem.Util;
using TorneTor.Persistence.Settings;
using TorneTor.Resources;
using TorneTor.Utils;
using Ninject;
using System;

namespace TorneTor.Resource
{
    public class SettingsResource
    {
        /// <summary>
        /// These strings are the keys the store is read and written by. Renaming one leaves values
        /// stored under the old key unread, so the getter falls back to its default. The public
        /// keys let OnSettingsChange handlers compare the key they receive.
        /// </summary>
        public const string DELETE_DOCUMENTS_IN_BACKEND = "deleteDocumentsInBackend";
        public const string DELETE_INFO_SHOWN = "deleteInfoShown";
        public const string AUTO_UPLOAD_CHANGES = "autoUploadChanges";
        public const string AUTO_LOGOUT = "autoLogout";

        public const string DOWNLOAD_RATE_LIMIT = "downloadRateLimit";
        public const string UPLOAD_RATE_LIMIT = "uploadRateLimit";

        public const string USE_DEFAULT_PROXY = "useDefaultProxy";
        public const string PROXY_USERNAME = "proxyUserName";
        public const string PROXY_PASSWORD = "proxyPassword";

        public const string AUTOMATICALLY_CHECK_FOR_UPDATES = "automaticallyCheckForUpdates";
        public const string SHOW_DOWNLOADS_NOTIFICATION = "showDownloadsNotification";

        public const string MINIMAL_SPACE_LEFT_ON_DEVICE_IN_MB = "minimalSpaceLeftOnDeviceInMB";

        /// <summary>
        /// Keys must stay spelled exactly as they are, since earlier stored values are found only
        /// under the identical string.
        /// </summary>
        private const string IGNORE_FOLDER_PATTERNS = "ignoreFolderPatterns";
        private const string IGNORE_FILE_PATTERNS = "ignoreFilePatterns";
        private const string DONT_SHOW_ICON_OVERLAY_NOTIFICATION = "dontShowIconOverlayCheckNotification";
        private const string DONT_SHOW_QUIT_NOTIFICATION = "dontShowQuitQuestionDialog";
        private const string DONT_SHOW_DATA_PATH_WINDOW_AUTOMATICALLY = "dontShoDataPathWindowAutomatically";
        private const string USE_CLOUD_VIEW = "useCloudView";
        private const string CLOUD_VIEW_CLEANUP_DELAY = "cloudViewCleanupDelay";

        private const string DATA_MIGRATION_LEVEL = "migrationLevel";
        private const string MIGRATION_DELETE_SETTINGS_CHANGED = "migrationDeleteSettingsChanged";

        private const string CERTIFICATE_FINGERPRINTS = "certificateFingerprints";
        private const string CERTIFICATE_FINGERPRINTS_SIGNATURE = "certificateFingerprintsSignature";
        private const string LAST_CERTIFICATE_CHECK = "lastCertificateCheck";

        private const string DRIVE_TYPE = "drivetype";
        /// <summary>
        /// The three DRIVE_TYPE_* values are public for callers that compare or set DriveType. The
        /// property itself accepts any non-blank string.
        /// </summary>
        public const string DRIVE_TYPE_NETWORK = "network";
        public const string DRIVE_TYPE_FIXED_DRIVE = "fixedDrive";
        public const string DRIVE_TYPE_REMOVABLE_DRIVE = "removableDrive";

        /// <summary>
        /// Single store behind every property. The overloads of GetValue and SetValue that take a
        /// store are always given this same instance.
        /// </summary>
        private readonly SettingsPersistence settingsPersistence;

        /// <summary>
        /// Null means not yet read. Once filled, later reads skip both the registry check and the
        /// store, so a change made to either outside this instance isn't seen by it.
        /// </summary>
        private int? downloadRateLimit;
        private int? uploadRateLimit;

        /// <summary>
        /// Cache for UseCloudView, with the same lifecycle as the rate-limit caches.
        /// </summary>
        private bool? showRemoteElements;

        private int? minimalSpaceLeftOnDeviceThresholdInMB;

        /// <summary>
        /// A public delegate field rather than an event, so assigning with = replaces handlers
        /// already attached. It receives the key after each write reaches the store. It is not
        /// raised when a registry override makes a setter skip the write.
        /// </summary>
        public SettingsChangeHandler OnSettingsChange;

        /// <summary>
        /// Ninject calls this constructor. Nothing is read here, so the store is first touched on
        /// the first property access.
        /// </summary>
        [Inject]
        public SettingsResource(SettingsPersistence settingsPersistence)
        {
            this.settingsPersistence = settingsPersistence;
        }

        public bool DeleteDocumentsInBackend
        {
            get
            {
                // The registry flag takes priority. The Configuration default is used only when
                // the store has no entry: "True" gives true, while a null or unparsable string
                // gives false.
                if (AppEnvironmentUtils.IsDeleteDocumentsInBackendFlagSetInRegistry)
                {
                    return AppEnvironmentUtils.DeleteDocumentsInBackendRegistryOverride;
                }
                return GetValue<bool>(DELETE_DOCUMENTS_IN_BACKEND, ParseBoolOr(Configuration.defaultDeleteDocumentsInBackend, false));
            }
            set
            {
                // Writes are ignored while the registry flag is set, so the user can't change a
                // value the registry fixes, and no change notification fires.
                if (!AppEnvironmentUtils.IsDeleteDocumentsInBackendFlagSetInRegistry) {
                    SetValue(DELETE_DOCUMENTS_IN_BACKEND, value);
                }
            }
        }

        public bool DeleteInfoShown
        {
            get { return GetValue<bool>(DELETE_INFO_SHOWN, false); }
            set { SetValue(DELETE_INFO_SHOWN, value); }
        }

        public bool AutoUploadChanges
        {
            get
            {
                if (AppEnvironmentUtils.IsAutoUploadChangesFlagSetInRegistry)
                {
                    return AppEnvironmentUtils.AutoUploadChangesRegistry;
                }
                return GetValue<bool>(AUTO_UPLOAD_CHANGES, ParseBoolOr(Configuration.defaultAutoUploadChanges, false));
            }
            set
            {
                if (!AppEnvironmentUtils.IsAutoUploadChangesFlagSetInRegistry)
                {
                    SetValue(AUTO_UPLOAD_CHANGES, value);
                }
            }
        }

        public bool AutoLogout
        {
            get
            {
                if (AppEnvironmentUtils.IsAutoLogoutModeFlagSetInRegistry)
                {
                    return AppEnvironmentUtils.AutoLogoutModeRegistryOverride;
                }
                return GetValue<bool>(AUTO_LOGOUT, ParseBoolOr(Configuration.defaultAutoLogout, false));
            }
            set
            {
                if (!AppEnvironmentUtils.IsAutoLogoutModeFlagSetInRegistry)
                {
                    SetValue(AUTO_LOGOUT, value);
                }
            }
        }

        public int DownloadRateLimit
        {
            get
            {
                if (!downloadRateLimit.HasValue)
                {
                    // Cached on first read. With no registry flag and nothing stored, the limit
                    // reads as 0.
                    downloadRateLimit = AppEnvironmentUtils.IsDownloadLimitFlagSetInRegistry ?
                        AppEnvironmentUtils.DownloadLimitRegistryOverride :
                        GetValue<int>(DOWNLOAD_RATE_LIMIT, 0);
                }
                return downloadRateLimit.Value;
            }
            set
            {
                if (!AppEnvironmentUtils.IsDownloadLimitFlagSetInRegistry)
                {
                    // The cache is updated before the write, for the reason given at UseCloudView.
                    downloadRateLimit = value;
                    SetValue(DOWNLOAD_RATE_LIMIT, value);
                }
            }
        }

        public int UploadRateLimit
        {
            get
            {
                if (!uploadRateLimit.HasValue)
                {
                    uploadRateLimit = AppEnvironmentUtils.IsUploadLimitFlagSetInRegistry ?
                        AppEnvironmentUtils.UploadLimitRegistryOverride :
                        GetValue<int>(UPLOAD_RATE_LIMIT, 0);
                }
                return uploadRateLimit.Value;
            }
            set
            {
                if (!AppEnvironmentUtils.IsUploadLimitFlagSetInRegistry)
                {
                    uploadRateLimit = value;
                    SetValue(UPLOAD_RATE_LIMIT, value);
                }
            }
        }

        public bool UseDefaultProxy
        {
            get
            {
                if (AppEnvironmentUtils.IsUseDefaultProxyFlagSetInRegistry)
                {
                    return AppEnvironmentUtils.UseDefaultProxyRegistryOverride;
                }
                // Defaults to true when nothing is stored, unlike the first group of booleans,
                // which default to false.
                return GetValue<bool>(USE_DEFAULT_PROXY, true);
            }
            set
            {
                if (!AppEnvironmentUtils.IsUseDefaultProxyFlagSetInRegistry)
                {
                    SetValue(USE_DEFAULT_PROXY, value);
                }
            }
        }

        public string ProxyUserName
        {
            get
            {
                if (AppEnvironmentUtils.IsProxyUsernameFlagSetInRegistry)
                {
                    return AppEnvironmentUtils.ProxyUsernameRegistryOverride;
                }
                // Null when neither the registry nor the store has a value.
                return GetValue<string>(PROXY_USERNAME);
            }
            set
            {
                if (!AppEnvironmentUtils.IsProxyUsernameFlagSetInRegistry)
                {
                    SetValue(PROXY_USERNAME, value);
                }
            }
        }

        public string ProxyPassword
        {
            get
            {
                // The registry value also goes through Unprotect, so it must hold the protected
                // form, not plain text.
                var password = AppEnvironmentUtils.IsProxyPasswordFlagSetInRegistry ?
                    AppEnvironmentUtils.ProxyPasswordRegistryOverride :
                    GetValue<string>(PROXY_PASSWORD);
                if (password == null)
                {
                    return null;
                }
                return DataProtectionUtils.Unprotect(password);
            }
            set
            {
                if (!AppEnvironmentUtils.IsProxyPasswordFlagSetInRegistry)
                {
                    // Blank input is stored as null, so setting "  " reads back as null rather
                    // than as spaces.
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        SetValue(PROXY_PASSWORD, null);
                    }
                    else
                    {
                        SetValue(PROXY_PASSWORD, DataProtectionUtils.Protect(value));
                    }
                }
            }
        }

        public string[] IgnoreFolderPatterns
        {
            get
            {
                // The array is kept as one string: FileNameUtils.GetPatternString joins it on
                // write and ParsePatternString splits it on read, since the store takes
                // IConvertible values and arrays are not.
                return FileNameUtils.ParsePatternString(GetValue<string>(IGNORE_FOLDER_PATTERNS));
            }
            set
            {
                SetValue(IGNORE_FOLDER_PATTERNS, FileNameUtils.GetPatternString(value));
            }
        }

        public string[] IgnoreFilePatterns
        {
            get
            {
                return FileNameUtils.ParsePatternString(GetValue<string>(IGNORE_FILE_PATTERNS));
            }
            set
            {
                SetValue(IGNORE_FILE_PATTERNS, FileNameUtils.GetPatternString(value));
            }
        }

        public bool DontShowIconOverlayNotification
        {
            get { return GetValue<bool>(DONT_SHOW_ICON_OVERLAY_NOTIFICATION, false); }
            set { SetValue(DONT_SHOW_ICON_OVERLAY_NOTIFICATION, value); }
        }

        public bool DontShowQuitNotification
        {
            get { return GetValue<bool>(DONT_SHOW_QUIT_NOTIFICATION, false); }
            set { SetValue(DONT_SHOW_QUIT_NOTIFICATION, value); }
        }

        public bool DontShowDataPathWindowAutomatically
        {
            get { return GetValue<bool>(DONT_SHOW_DATA_PATH_WINDOW_AUTOMATICALLY, false); }
            set { SetValue(DONT_SHOW_DATA_PATH_WINDOW_AUTOMATICALLY, value); }
        }

        public bool AutomaticallyCheckForUpdates
        {
            get
            {
                if (AppEnvironmentUtils.IsAutoCheckForUpdatesFlagSetInRegistry)
                {
                    return AppEnvironmentUtils.AutoCheckForUpdatesRegistryOverride;
                }
                return GetValue<bool>(AUTOMATICALLY_CHECK_FOR_UPDATES, true);
            }
            set
            {
                if (!AppEnvironmentUtils.IsAutoCheckForUpdatesFlagSetInRegistry)
                {
                    SetValue(AUTOMATICALLY_CHECK_FOR_UPDATES, value);
                }
            }
        }

        public bool ShowDownloadsNotification
        {
            get
            {
                if (AppEnvironmentUtils.IsShowDownloadNotificationsFlagSetInRegistry)
                {
                    return AppEnvironmentUtils.ShowDownloadsNotificationsRegistryOverride;
                }
                return GetValue<bool>(SHOW_DOWNLOADS_NOTIFICATION, true);
            }
            set
            {
                if (!AppEnvironmentUtils.IsShowDownloadNotificationsFlagSetInRegistry)
                {
                    SetValue(SHOW_DOWNLOADS_NOTIFICATION, value);
                }
            }
        }

        public int MinimalSpaceLeftOnDeviceThresholdInMB
        {
            get
            {
                if (!minimalSpaceLeftOnDeviceThresholdInMB.HasValue)
                {
                    // With no registry flag and nothing stored, the threshold is
                    // Constants.GetSpaceToLeaveFreeMinimalThresholdInMB.
                    minimalSpaceLeftOnDeviceThresholdInMB = AppEnvironmentUtils.IsMinSpaceLeftFlagSetInRegistry ?
                        AppEnvironmentUtils.MinSpaceLeftRegistryOverride :
                        GetValue<int>(MINIMAL_SPACE_LEFT_ON_DEVICE_IN_MB, Constants.GetSpaceToLeaveFreeMinimalThresholdInMB);
                }
                return minimalSpaceLeftOnDeviceThresholdInMB.Value;
            }
            set
            {
                if (!AppEnvironmentUtils.IsMinSpaceLeftFlagSetInRegistry)
                {
                    minimalSpaceLeftOnDeviceThresholdInMB = value;
                    SetValue(MINIMAL_SPACE_LEFT_ON_DEVICE_IN_MB, value);
                }
            }
        }
        public bool UseCloudView
        {
            get
            {
                if (!showRemoteElements.HasValue)
                {
                    // Calls the overloads that take a store directly, passing the injected store,
                    // so reads and writes match the other properties.
                    showRemoteElements = AppEnvironmentUtils.IsUseCloudViewFlagSetInRegistry ?
                        AppEnvironmentUtils.UseCloudViewRegistryOverride :
                        GetValue(settingsPersistence, USE_CLOUD_VIEW, false);
                }
                return showRemoteElements.Value;
            }
            set
            {
                if (!AppEnvironmentUtils.IsUseCloudViewFlagSetInRegistry)
                {
                    // As with the rate limits, the cache is set before the write so that a
                    // listener called from SetValue already reads the new value.
                    showRemoteElements = value;
                    SetValue(settingsPersistence, USE_CLOUD_VIEW, value);
                }
            }
        }

        public int CloudViewCleanupDelay
        {
            get
            {
                // Unlike UseCloudView, nothing is cached here: the registry flag and the store are
                // consulted on every read.
                if (AppEnvironmentUtils.IsCloudViewCleanupDelayFlagSetInRegistry)
                {
                    return AppEnvironmentUtils.CloudViewCleanupDelayRegistryOverride;
                }

                // Reads as -1 until a value has been stored.
                return GetValue<int>(CLOUD_VIEW_CLEANUP_DELAY, -1);
            }
            set
            {
                if (!AppEnvironmentUtils.IsCloudViewCleanupDelayFlagSetInRegistry)
                {
                    SetValue(CLOUD_VIEW_CLEANUP_DELAY, value);
                }
            }
        }

        public bool MigrationDeleteSettingsChanged
        {
            get { return GetValue<bool>(MIGRATION_DELETE_SETTINGS_CHANGED, false); }
            set { SetValue(MIGRATION_DELETE_SETTINGS_CHANGED, value); }
        }

        public int DataMigrationLevel
        {
            // -1 when no level has been stored.
            get { return GetValue<int>(DATA_MIGRATION_LEVEL, -1); }
            set { SetValue(DATA_MIGRATION_LEVEL, value); }
        }

        /// <summary>
        /// There is no registry override here. The value is protected the same way as
        /// ProxyPassword, and blank input is stored as null.
        /// </summary>
        public string CertificateFingerprints
        {
            get
            {
                var fingerprints = GetValue<string>(CERTIFICATE_FINGERPRINTS);
                if (fingerprints == null)
                {
                    return null;
                }
                return DataProtectionUtils.Unprotect(fingerprints);
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    SetValue(CERTIFICATE_FINGERPRINTS, null);
                }
                else
                {
                    SetValue(CERTIFICATE_FINGERPRINTS, DataProtectionUtils.Protect(value));
                }
            }
        }

        public byte[] CertificateFingerprintsSignature
        {
            get
            {
                var signature = GetValue<string>(CERTIFICATE_FINGERPRINTS_SIGNATURE);
                if (signature == null)
                {
                    return null;
                }
                // Reverses the setter: Base64-decode, then Unprotect. A stored string that is not
                // valid Base64 makes Convert.FromBase64String throw FormatException.
                return DataProtectionUtils.Unprotect(Convert.FromBase64String(signature));
            }
            set
            {
                if (value == null)
                {
                    SetValue(CERTIFICATE_FINGERPRINTS_SIGNATURE, null);
                }
                else
                {
                    // The protected bytes are kept as Base64 text because byte[] is not
                    // IConvertible and SetValue accepts only IConvertible.
                    SetValue(CERTIFICATE_FINGERPRINTS_SIGNATURE, Convert.ToBase64String(DataProtectionUtils.Protect(value)));
                }
            }
        }

        public DateTime LastCertificateCheck
        {
            // DateTime.MinValue until a check time has been stored. DateTime is IConvertible, so
            // it uses the same Convert.ChangeType path as the other types.
            get { return GetValue<DateTime>(LAST_CERTIFICATE_CHECK, DateTime.MinValue); }
            set { SetValue(LAST_CERTIFICATE_CHECK, value); }
        }

        /// <summary>
        /// Convenience overload bound to the injected store.
        /// </summary>
        private void SetValue(string key, IConvertible value)
        {
            SetValue(settingsPersistence, key, value);
        }

        private void SetValue(SettingsPersistence _settingsPersistence, string key, IConvertible value)
        {
            // The store is written first and notified second, so a handler that reads the same key
            // back through this class gets the new value. Cached properties also update their
            // field before calling here. Null, used for cleared values, is passed to the store
            // unchanged.
            _settingsPersistence.SetValue(key, value);
            OnSettingsChange?.Invoke(key);
        }

        private static bool ParseBoolOr(string value, bool defaultValue)
        {
            // bool.TryParse accepts "true" or "false" in any letter case. Null, an empty string or
            // "1" fail and return defaultValue.
            bool result = false;
            if (bool.TryParse(value, out result))
            {
                return result;
            }
            return defaultValue;
        }

        private T GetValue<T>(string key, T defaultValue = default(T)) where T : IConvertible
        {
            return GetValue(settingsPersistence, key, defaultValue);
        }

        private static T GetValue<T>(SettingsPersistence _settingsPersistence, string key, T defaultValue) where T : IConvertible
        {
            // A null from the store counts as missing, which is how values cleared with
            // SetValue(key, null) read back as their default.
            var value = _settingsPersistence.GetValue(key);
            if (value == null)
            {
                return defaultValue;
            }
            // Convert.ChangeType throws when the stored value can't become T; for example, "abc"
            // read as int raises FormatException. There is no fallback to defaultValue on that
            // path.
            return (T) Convert.ChangeType(value, typeof(T));
        }

        public string DriveType
        {
            get
            {
                if (AppEnvironmentUtils.IsDriveTypeFlagSetInRegistry)
                {
                    return AppEnvironmentUtils.DriveTypeRegistryOverride;
                }

                return GetValue<string>(DRIVE_TYPE, null);
            }
            // This setter has no registry check. While the override is set, a write still reaches
            // the store and raises OnSettingsChange, but reads keep returning the registry value.
            set
            {
                // Blank input is stored as null, so DriveType then reads back as null.
                if (string.IsNullOrWhiteSpace(value))
                {
                    SetValue(DRIVE_TYPE, null);
                }
                else
                {
                    SetValue(DRIVE_TYPE, value);
                }
            }
        }
    }
}
