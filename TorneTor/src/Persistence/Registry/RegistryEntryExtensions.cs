/*
 * Sets an entry's name fields and path, and builds names that avoid collisions. Setting a name
 * keeps the raw name in FileName and a copy stripped of illegal characters in DisplayName, and it
 * joins that stripped copy to the parent directory to form FilePath. Rename reuses the directory
 * of the current FilePath and picks file or directory character rules by FileType.
 * GetUniquifiedName adds a suffix taken from the end of BackendId, which grows with each retry
 * attempt.
 */
using System;
using System.IO;
using TorneTor.Model;
using TorneTor.Model.Registry;
using TorneTor.FileSystem.Util;

namespace TorneTor.Persistence.Registry
{
    public static class RegistryEntryExtensions
    {
        /// <summary>
        /// Arguments are name, suffix and extension, e.g. "report (id 6789).pdf".
        /// </summary>
        private const string UNIQUE_NAME_FORMAT = "{0} (id {1}){2}";
        private const string ATTEMPT_SEPARATOR = "_";
        private const int MIN_ID_CHARS = 4;
        private const int MAX_ID_CHARS = 12;

        public static void SetFileNameAndPath(this RegistryEntry entry, string parentDir, string name)
        {
            var normalizedFilename = FileNameUtils.RemoveFileIllegalCharacters(name);
            UpdateEntry(entry, parentDir, name, normalizedFilename);
        }

        public static void SetDirectoryNameAndPath(this RegistryEntry entry, string parentDir, string name)
        {
            var normalizedFilename = FileNameUtils.RemoveDirectoryIllegalCharacters(name);
            UpdateEntry(entry, parentDir, name, normalizedFilename);
        }

        public static void Rename(this RegistryEntry entry, string newName)
        {
            if(entry.FileType.IsFileRepresentation())
            {
                SetFileNameAndPath(entry,Path.GetDirectoryName(entry.FilePath), newName);
            }
            else
            {
                SetDirectoryNameAndPath(entry,Path.GetDirectoryName(entry.FilePath), newName);
            }
        }

        /// <summary>
        /// Directory names keep the whole name with an empty extension argument, while file names
        /// get the suffix before the extension. Example: FileName "a.txt" with BackendId ending
        /// "…56789" at attempt 0 gives "a (id 6789).txt".
        /// </summary>
        public static string GetUniquifiedName(this RegistryEntry entry, int attempt = 0)
        {
            if( entry.FileType.IsDirectoryRepresentation() )
            {
                var name = FileNameUtils.RemoveDirectoryIllegalCharacters(entry.FileName);
                var uniquifier = GetUniquifier(entry, attempt);
                return string.Format(UNIQUE_NAME_FORMAT, name, uniquifier, "");
            }
            else
            {
                var noIllegalCharName = FileNameUtils.RemoveFileIllegalCharacters(entry.FileName);
                var uniquifier = GetUniquifier(entry, attempt);
                return string.Format(UNIQUE_NAME_FORMAT, Path.GetFileNameWithoutExtension(noIllegalCharName), uniquifier, Path.GetExtension(noIllegalCharName));
            }
        }

        private static string GetUniquifier(RegistryEntry entry, int attempt)
        {
            // Without a BackendId the suffix is the last 4 characters of a fresh GUID, attempt is
            // ignored, and each call returns a different value.
            if (entry.BackendId == null)
            {
                return GetLastNChars(Guid.NewGuid().ToString(), MIN_ID_CHARS);
            }
            else
            {
                // Example: attempt 3 takes 7 characters. Attempt 10 gives 14, which is above 12,
                // so the result is the last 12 characters plus "_2".
                int numberOfCharacters = MIN_ID_CHARS + attempt;
                if(numberOfCharacters > MAX_ID_CHARS)
                {
                    return GetLastNChars(entry.BackendId, MAX_ID_CHARS) + ATTEMPT_SEPARATOR + (numberOfCharacters - MAX_ID_CHARS);
                }
                else
                {
                    return GetLastNChars(entry.BackendId, numberOfCharacters);
                }
            }
        }

        private static string GetLastNChars(string value, int n)
        {
            // Substring throws ArgumentOutOfRangeException when value is shorter than n, so
            // BackendId needs as many characters as the requested suffix, up to 12.
            return value.Substring(value.Length - n);
        }

        private static void UpdateEntry(RegistryEntry entry, string parentDir, string name, string displayName)
        {
            // The path uses the stripped name, so FilePath matches DisplayName while FileName
            // keeps the raw input.
            var filePath = Path.Combine(parentDir, displayName);
            entry.FileName = name;
            entry.DisplayName = displayName;
            entry.FilePath = filePath;
        }
    }
}
