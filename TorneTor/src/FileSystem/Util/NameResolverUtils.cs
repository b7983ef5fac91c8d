/*
 * Reads and matches names in the uniquified form "name (id hex[_n])rest", which ties a local name
 * to a backend ID. The search-term and un-uniquify helpers strip the id suffix. The Matches
 * methods first compare the sanitized backend name case-insensitively, then fall back to parsing
 * the uniquified form through MatchesName. Every match runs on the lowercased input.
 */
using System;
using System.Text.RegularExpressions;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;

namespace TorneTor.FileSystem.Util
{
    /// <summary>
    /// This utility class contains methods that help inspecting the uniquified naming scheme names applied to created entries, 
    /// e.g. "Filename (id 7fd39ba55f84_1).txt" or "Folder Name (id 8fe2babae3c4)"
    /// </summary>
    public static class NameResolverUtils
    {
        /// <summary>
        /// Group 1 is the base name, group 2 the 4–12 hex digits, and group 3 whatever follows ")".
        /// The "_n" counter is matched outside group 2. "filename (id 7fd39ba55f84_1).txt" gives
        /// "filename", "7fd39ba55f84" and ".txt".
        /// </summary>
        private static readonly Regex uniquifiedPattern = new Regex(@"^(.+) \(id ([0-9a-f]{4,12})(?:_\d+)?\)(.*)$");
        /// <summary>
        /// The two groups together keep everything except the "_n" counter: "a (id 7fd3_2).txt"
        /// becomes "a (id 7fd3" plus ").txt".
        /// </summary>
        private static readonly Regex uniquifiedAttemptPattern = new Regex(@"^(.+ \(id [0-9a-f]{4,12})_\d+(\).*)$");

        public static string GetDocumentSearchTerm(string filename)
        {
            // Lowercasing first lets uppercase hex match, but the results are then lowercase.
            var match = uniquifiedPattern.Match(filename.ToLower());
            if (match.Success)
            {
                var original = match.Groups[1].Value.Replace('_', ' ');
                var extension = match.Groups[3].Value.TrimStart(new char[] { '.' });
                // "My_Report (id 7fd39ba55f84).pdf" gives "my report pdf". The fallback replaces
                // underscores but keeps the original case.
                return original + " " + extension;
            }
            else
            {
                return filename.Replace('_', ' ');
            }
        }

        public static string GetUnUniquifiedDocumentName(string filename)
        {
            var match = uniquifiedPattern.Match(filename.ToLower());
            if (match.Success)
            {
                // "filename (id 7fd3_1).txt" gives "filename.txt". Unlike the fallback,
                // underscores are kept here.
                return match.Groups[1].Value + match.Groups[3].Value;
            }
            else
            {
                return filename.Replace('_', ' ');
            }
        }

        public static string RemoveAttemptCounter(string filename)
        {
            var match = uniquifiedAttemptPattern.Match(filename.ToLower());
            if (match.Success)
            {
                // On a match the result is lowercased; otherwise the input comes back unchanged.
                return match.Groups[1].Value + match.Groups[2].Value;
            }
            else
            {
                return filename;
            }
        }

        public static bool MatchesFilename(IDocumentBasicMetadata document, string filename)
        {
            // The backend name is sanitized the way local names are created, so "a:b" on the
            // backend matches "a_b" locally.
            if (FileNameUtils.RemoveFileIllegalCharacters(document.Filename).Equals(filename, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return MatchesName(filename, document.Filename, document.Id);
        }

        public static bool MatchesCollectionName(Collection collection, string filename)
        {
            if (FileNameUtils.RemoveDirectoryIllegalCharacters(collection.Name).Equals(filename, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return MatchesName(filename, collection.Name, collection.Id);
        }

        public static bool MatchesFolderName(Folder folder, string filename)
        {
            if (FileNameUtils.RemoveDirectoryIllegalCharacters(folder.Name).Equals(filename, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return MatchesName(filename, folder.Name, folder.Id);
        }

        public static bool MatchesName(string filename, string backendName, string backendId)
        {
            // backendName is compared with ordinal equality against the lowercased parsed name, so
            // this path only accepts lowercase backend names. The backend ID only has to end with
            // the hex digits from the name.
            var match = uniquifiedPattern.Match(filename.ToLower());
            return match.Success
                   && backendName == match.Groups[1].Value + match.Groups[3].Value
                   && backendId != null && backendId.EndsWith(RemoveAttemptCounter(match.Groups[2].Value));
        }
    }
}
