/*
 * Gathers the executables of registered preview handlers from the Windows registry. Value names
 * under the PreviewHandlers key in HKLM and then HKCU are treated as CLSIDs. Each CLSID's
 * LocalServer32 and LocalServer subkeys under HKCR are read for a ServerExecutable value. The
 * results are de-duplicated and have environment variables expanded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace TorneTor.FileSystem.Util
{
    public static class PreviewHandlerUtils
    {
        private const string PREVIEW_HANDLERS_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\PreviewHandlers";
        private const string LOCAL_SERVER_32 = "LocalServer32";
        private const string LOCAL_SERVER = "LocalServer";
        private const string SERVER_EXECUTABLE = "ServerExecutable";
        
        public static List<string> GetPreviewServersFullPaths()
        {
            // Distinct runs before expansion, so two spellings that expand to the same path both
            // stay in the list.
            return GetPreviewServers().Distinct().Select(s => Environment.ExpandEnvironmentVariables(s)).ToList();
        }

        private static IEnumerable<string> GetPreviewServers()
        {
            // Enumeration is lazy, and machine-wide handlers come before per-user ones.
            return GetPreviewServers(Registry.LocalMachine).Concat(GetPreviewServers(Registry.CurrentUser));
        }

        private static IEnumerable<string> GetPreviewServers(RegistryKey baseKey)
        {
            foreach (var id in GetPreviewHandlerIds(baseKey))
            {
                var value32 = GetPreviewHandlerValue(id, LOCAL_SERVER_32);
                if (value32 != null) yield return value32;
                var value = GetPreviewHandlerValue(id, LOCAL_SERVER);
                if (value != null) yield return value;
            }
        }

        private static IEnumerable<string> GetPreviewHandlerIds(RegistryKey baseKey)
        {
            using (var handlersKey = baseKey.OpenSubKey(PREVIEW_HANDLERS_KEY))
            {
                // The CLSIDs are value names, not subkeys. A missing key yields an empty sequence,
                // and the names are read into an array before the key is disposed.
                return handlersKey?.GetValueNames() ?? Enumerable.Empty<string>();
            }
        }

        private static string GetPreviewHandlerValue(string id, string name)
        {
            using (var clsidKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + id + @"\" + name))
            {
                // A missing subkey or missing value gives null, which the caller skips.
                return clsidKey?.GetValue(SERVER_EXECUTABLE)?.ToString();
            }
        }
    }
}
