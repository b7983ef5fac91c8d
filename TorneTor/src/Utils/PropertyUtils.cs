/*
 * Reads typed values from the application's appSettings, and can copy values from a separate
 * developer configuration file over them at runtime.
 */
using System;
using System.Configuration;

namespace TorneTor.Utils
{
    internal static class PropertyUtils
    {
        public static string GetProperty(string key)
        {
            // A missing key gives null.
            return ConfigurationManager.AppSettings[key];
        }


        public static string GetPathProperty(string key)
        {
            var path = GetProperty(key);
            if (path == null)
            {
                return null;
            }
            // Expands %VARIABLE% references and then makes the path absolute against the current
            // directory. For example, "%TEMP%\x" becomes the full path under the temp folder.
            return ToAbsolutePathWithDriveLetter(path);
        }

        private static string ToAbsolutePathWithDriveLetter(string path)
        {
            return System.IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
        }

        public static int GetIntProperty(string key)
        {
            // Convert.ToInt32 turns a missing (null) setting into 0 and throws FormatException on
            // non-numeric text; GetLongProperty below behaves the same way.
            return Convert.ToInt32(GetProperty(key));
        }

        public static long GetLongProperty(string key)
        {
            return Convert.ToInt64(GetProperty(key));
        }

        public static bool GetBoolValue(string key, bool defaultValue = false)
        {
            bool value;
            // A missing or unparsable value gives defaultValue. Boolean.TryParse accepts "true" or
            // "false" in any case.
            return Boolean.TryParse(GetProperty(key), out value) ? value : defaultValue;
        }

        /// <summary>
        /// Loads all properties from the developer configuration file into the App.config
        /// </summary>
        /// <param name="configFileName">the configuration file containing values to override</param>
        /// <returns>true if at least one override was loaded</returns>
        public static bool LoadDeveloperProperties(string configFileName)
        {
            // Copies each key from the given file over the application setting of the same name.
            // The return value only reports whether the file had any settings.
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configFileName }, ConfigurationUserLevel.None);
            foreach (var key in configuration.AppSettings.Settings.AllKeys)
            {
                ConfigurationManager.AppSettings[key] = configuration.AppSettings.Settings[key].Value;
            }
            return configuration.AppSettings.Settings.Count > 0;
        }

    }
}
