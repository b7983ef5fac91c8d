using System;
using TorneTor.Common.Config;
using Microsoft.Win32;

namespace TorneTor.Utils
{
    /// <summary>
    /// Reads and writes the Windows registry. The "app registry" is the application's key under
    /// HKLM (Constants.HklmRegistryPath, set by the administrator or installer) and under HKCU
    /// (Constants.HkcuRegistryPath, the user's own values); a value in HKLM wins over one in HKCU.
    /// Writes go to HKCU only.
    /// </summary>
    public static class WindowsRegistryUtils
    {
        /// <summary>
        /// A missing value gives defaultValue; a present one is converted to T, so a DWORD 1 reads
        /// as true and a string "5" as 5.
        /// </summary>
        public static T GetValueFromAppRegistry<T>(string name, T defaultValue)
        {
            var value = GetValueFromAppRegistry(name);
            if (value == null)
            {
                return defaultValue;
            }
            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// True when the value is present in the app registry, whatever it holds.
        /// </summary>
        public static bool HasFlagEnabledInAppRegistry(string name)
        {
            return GetValueFromAppRegistry(name) != null;
        }

        /// <summary>
        /// A missing or empty value gives null; %VARIABLES% in the value are expanded.
        /// </summary>
        public static string GetPathFromAppRegistry(string name)
        {
            var path = GetValueFromAppRegistry<string>(name, null);
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            return Environment.ExpandEnvironmentVariables(path);
        }

        /// <summary>
        /// Null when the key does not exist.
        /// </summary>
        public static string[] GetHklmSubKeyNames(string key)
        {
            using (var registryKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return registryKey?.GetSubKeyNames();
            }
        }

        public static bool HkcuKeyExists(string key)
        {
            using (var registryKey = Registry.CurrentUser.OpenSubKey(key))
            {
                return registryKey != null;
            }
        }

        /// <summary>
        /// Null when the key or the value does not exist.
        /// </summary>
        public static object GetValueAtHkcuPath(string key, string name)
        {
            using (var registryKey = Registry.CurrentUser.OpenSubKey(key))
            {
                return registryKey?.GetValue(name);
            }
        }

        /// <summary>
        /// Creates the key when needed and stores the value as a DWORD.
        /// </summary>
        public static void SetValueAtHkcuPath(string key, string name, int value)
        {
            using (var registryKey = Registry.CurrentUser.CreateSubKey(key))
            {
                registryKey.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        public static void SetValueAtAppHkcuPath(string name, string value)
        {
            using (var registryKey = Registry.CurrentUser.CreateSubKey(Constants.HkcuRegistryPath))
            {
                registryKey.SetValue(name, value);
            }
        }

        /// <summary>
        /// Removing a value that does not exist does nothing.
        /// </summary>
        public static void RemoveValueFromAppHkcuPath(string name)
        {
            using (var registryKey = Registry.CurrentUser.OpenSubKey(Constants.HkcuRegistryPath, true))
            {
                registryKey?.DeleteValue(name, false);
            }
        }

        private static object GetValueFromAppRegistry(string name)
        {
            return GetValue(Registry.LocalMachine, Constants.HklmRegistryPath, name) ?? GetValue(Registry.CurrentUser, Constants.HkcuRegistryPath, name);
        }

        private static object GetValue(RegistryKey root, string key, string name)
        {
            using (var registryKey = root.OpenSubKey(key))
            {
                return registryKey?.GetValue(name);
            }
        }
    }
}
