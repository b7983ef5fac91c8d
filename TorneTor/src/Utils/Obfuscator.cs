using TorneTor.Common.Config;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TorneTor.Utils
{
    public static class Obfuscator
    {
        private const int HASH_LENGTH = 6;

        /// <summary>
        /// Obfoscates directory path.
        /// </summary>
        /// <param name="filePath">the directory path</param>
        /// <returns>the path with each component replaced by a shortened md5 hash</returns>
        public static string Path(string filePath)
        {
            if (!ShouldObfuscate(filePath))
            {
                return filePath;
            }

            // Splits only on the platform separator, so a drive part such as "C:" is hashed too.
            // Empty components stay empty, which keeps the separators in place.
            return string.Join(System.IO.Path.DirectorySeparatorChar.ToString(),
                filePath.Split(System.IO.Path.DirectorySeparatorChar)
                .Select(c => PathComponent(c)));
        }

        private static string PathComponent(string filename)
        {
            if (!ShouldObfuscate(filename))
            {
                return filename;
            }

            using (var md5 = MD5.Create())
            {
                // Dashes are removed from BitConverter's "AB-CD-..." output before the
                // six-character cut. Equal components always give equal codes, so repeated paths
                // stay recognisable across log lines.
                return BitConverter.ToString(md5.ComputeHash(new UTF8Encoding().GetBytes(filename)))
                    .Replace("-", string.Empty)
                    .Substring(0, HASH_LENGTH);
            }
        }

        private static bool ShouldObfuscate(string directoryPath)
        {
            return !String.IsNullOrWhiteSpace(directoryPath) && Constants.ObfuscateLogs;
        }
    }
}
