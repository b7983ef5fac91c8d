/*
 * Decides whether file and folder paths fall under wildcard ignore patterns, and sanitizes names
 * by replacing illegal characters. The pattern lists come from custom registry-backed settings
 * when present, otherwise from the built-in defaults. Each pattern is turned into an anchored,
 * case-insensitive regex and tested against the file name or against each path segment. The class
 * also converts pattern lists to and from a single string separated by '|'.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TorneTor.Model.Registry;
using TorneTor.Utils;

namespace TorneTor.FileSystem.Util
{
    public static class FileNameUtils
    {
        /// <summary>
        /// Masks use '*' and '?' wildcards. ".*" ignores any name that starts with a dot, and "~$*"
        /// catches names like "~$Report.docx".
        /// </summary>
        private static readonly string[] DEFAULT_FILE_IGNORE_PATTERNS = new string[]
            {
                ".*",
                "Thumbs.db",
                "desktop.ini",
                "autorun.inf",
                "~$*",
                "~~$*",
                "*~*.tmp"
            };

        /// <summary>
        /// "~*" ignores any folder whose name starts with a tilde.
        /// </summary>
        private static readonly string[] DEFAULT_FOLDER_IGNORE_PATTERNS = new string[] { ".*", "~$*", "~*" };

        private static readonly char[] FILE_ILLEGAL_CHARS = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Adds backslash, slash and colon to the platform's invalid file name characters.
        /// Duplicates do no harm because only membership is tested.
        /// </summary>
        private static readonly char[] DIRECTORY_ILLEGAL_CHARS = FILE_ILLEGAL_CHARS.Concat("\\/:".ToList()).ToArray();

        public const char ILLEGAL_CHAR_REPLACEMENT = '_';

        private const char PATTERN_STRING_DELIMITER = '|';

        /// <summary>
        /// A custom list replaces the defaults entirely; the two are not merged.
        /// </summary>
        public static string[] IgnoreFilePatterns
        {
            get
            {
                return AppEnvironmentUtils.RegistryCustomIgnoredFiles ??
                       DEFAULT_FILE_IGNORE_PATTERNS;
            }
        }

        public static string[] IgnoreFolderPatterns
        {
            get
            {
                return AppEnvironmentUtils.RegistryCustomIgnoredFolders ??
                       DEFAULT_FOLDER_IGNORE_PATTERNS;
            }
        }

        /// <summary>
        /// Version entries are checked as files and SharedFolder entries as folders. Every other
        /// registry type is never ignored.
        /// </summary>
        public static bool IsIgnoredEntry(RegistryType _entryType, string filePath)
        {
            switch (_entryType)
            {
                case RegistryType.File:
                case RegistryType.Version:
                    return IsIgnoredFile(filePath);
                case RegistryType.Folder:
                case RegistryType.SharedFolder:
                    return IsIgnoredDirectory(filePath);
                default:
                    return false;
            }
        }

        public static bool IsIgnoredFileOrDirectory(string filepath, bool isDirectory)
        {
            return isDirectory ? IsIgnoredDirectory(filepath) : IsIgnoredFile(filepath);
        }

        public static bool IsIgnoredFile(string filepath)
        {
            // A file is ignored if its own name matches a file pattern or any segment of its
            // directory matches a folder pattern. For example, "C:\Docs\.git\config" is ignored
            // because of the ".git" segment.
            return MatchesPattern(Path.GetFileName(filepath), IgnoreFilePatterns) || IsIgnoredDirectory(Path.GetDirectoryName(filepath));
        }

        public static bool IsIgnoredDirectory(string filepath)
        {
            // Each segment separated by the directory separator is tested on its own, so
            // "a\~tmp\b" is ignored through "~tmp".
            return filepath.Split(Path.DirectorySeparatorChar).FirstOrDefault(p => MatchesPattern(p, IgnoreFolderPatterns)) != null;
        }

        private static bool MatchesPattern(string filename, string[] patterns)
        {
            return patterns.Any(p => FitsPattern(filename, p));
        }

        private static bool FitsPattern(string fileName, string fileMask)
        {
            // '.' is escaped before '*' becomes ".*", so the dot inserted for '*' stays a
            // wildcard. "~$*" becomes "^~[$].*$". A new Regex is built on every call.
            var pattern = new Regex("^" + fileMask.Replace(".", "[.]").Replace("*", ".*").Replace("?", ".").Replace("$", "[$]") + "$", RegexOptions.IgnoreCase);
            return pattern.IsMatch(fileName);
        }

        /// <summary>
        /// Replaces illegal characters with "_" in filenames.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string RemoveFileIllegalCharacters(string fileName)
        {
            return RemoveIllegalCharacters(fileName, FILE_ILLEGAL_CHARS);
        }

        /// <summary>
        /// Replaces illegal characters with "_" in directory names.
        /// </summary>
        /// <param name="directoryName"></param>
        /// <returns></returns>
        public static string RemoveDirectoryIllegalCharacters(string directoryName)
        {
            if (directoryName.EndsWith("."))
            {
                // Only one trailing dot is replaced: "Notes." becomes "Notes_", and "a.." becomes
                // "a._".
                return RemoveIllegalCharacters(directoryName.Substring(0, directoryName.Length - 1), DIRECTORY_ILLEGAL_CHARS) + ILLEGAL_CHAR_REPLACEMENT;
            }
            return RemoveIllegalCharacters(directoryName, DIRECTORY_ILLEGAL_CHARS);
        }

        private static string RemoveIllegalCharacters(string fileName, char[] illegalChars)
        {
            // Replacement is done character by character, so the output has the same length as the
            // input.
            return new string(fileName.Select(c => illegalChars.Contains(c) ? ILLEGAL_CHAR_REPLACEMENT : c).ToArray());
        }

        public static string[] ParsePatternString(string _patternString)
        {
            // Null or empty input yields null rather than an empty array.
            if (String.IsNullOrEmpty(_patternString))
            {
                return null;
            }
            // Empty pieces and duplicates are dropped. "*.bak||*.tmp|*.bak" gives ["*.bak",
            // "*.tmp"].
            var parsedCustomIgnoredFiles =
                _patternString.Split(new[] { PATTERN_STRING_DELIMITER }, StringSplitOptions.RemoveEmptyEntries).Distinct()
                    .ToArray();
            // Input made only of delimiters, such as "||", also yields null.
            if (parsedCustomIgnoredFiles.Length == 0)
            {
                return null;
            }
            return parsedCustomIgnoredFiles;
        }

        /// <summary>
        /// This is the inverse of ParsePatternString: null or an empty array gives an empty string.
        /// </summary>
        public static string GetPatternString(string[] patterns)
        {
            if (patterns == null || patterns.Length == 0)
            {
                return String.Empty;
            }
            return string.Join(PATTERN_STRING_DELIMITER.ToString(), patterns);
        }
    }
}
