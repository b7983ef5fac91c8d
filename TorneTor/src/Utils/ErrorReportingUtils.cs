/*
 * Builds a plain-text error report from sections in a fixed order: an outline with the tag, app
 * details, OS details, the exception if one is given, then the tail of the log file. Each section
 * is a name line, a row of '=' and a trailing blank line. The registry and log file reads catch
 * their own failures and put empty text or an error line into the report, so those reads do not
 * abort it.
 */
using TorneTor.Common.Config;
using TorneTor.CommunicationService.Model;
using TorneTor.Localization;
using TorneTor.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TorneTor.Utils
{
    public static class ErrorReportingUtils
    {
        /// <summary>
        /// When e is omitted, the Exception section is left out. Constants.ErrorReportLogLines sets
        /// how many trailing log lines are included.
        /// </summary>
        public static string CreateErrorReport(ErrorReportTag tag, IEnumerable<string> userIds, Exception e = null)
        {
            var builder = new StringBuilder();

            AppendOutlineSection(builder, tag);
            AppendAppSection(builder, userIds);
            AppendOSSection(builder);

            if (e != null)
            {
                AppendExceptionSection(builder, e);
            }

            AppendLogSection(builder, Constants.ErrorReportLogLines);

            return builder.ToString();
        }

        private static void AppendOutlineSection(StringBuilder builder, ErrorReportTag tag)
        {
            StartSection(builder, "Outline");
            builder.AppendLine("Tag: " + tag.ToString());
            EndSection(builder);
        }

        private static void AppendLogSection(StringBuilder builder, int lines)
        {
            StartSection(builder, "Log file");
            // A failure to read the log, such as a missing file, is written into the report
            // instead of being thrown.
            try
            {
                builder.AppendLine(ReadLogfileEnd(lines));
            }
            catch (Exception e)
            {
                builder.AppendLine("Unable to read log file: " + e.Message);
            }
            EndSection(builder);
        }

        private static void AppendExceptionSection(StringBuilder builder, Exception e)
        {
            StartSection(builder, "Exception");
            builder.AppendLine("Type: " + e.GetType().Name);
            builder.AppendLine("Message: " + e.Message);
            // StackTrace is null for an exception that was never thrown; inner exceptions are not
            // written.
            if (e.StackTrace != null)
            {
                builder.AppendLine(e.StackTrace);
            }
            EndSection(builder);
        }

        private static void AppendAppSection(StringBuilder builder, IEnumerable<string> userIds)
        {
            StartSection(builder, "App Details");
            builder.AppendLine("Name: " + Assets.ApplicationName);
            builder.AppendLine("Version: " + Constants.ApplicationVersion);
            builder.AppendLine("64bit: " + Environment.Is64BitProcess.ToString());
            builder.AppendLine("Users: " + string.Join(", ", userIds));
            // Reports whether the sync root is a bare drive letter rather than a folder.
            builder.AppendLine("Mount to drive: " + DataPathUtils.IsDriveLetter(DataPathUtils.SyncBaseDir).ToString());
            EndSection(builder);
        }

        private static void AppendOSSection(StringBuilder builder)
        {
            StartSection(builder, "OS Details");
            builder.AppendLine("Name: " + GetFriendlyOSName());
            // The null-conditional leaves only the label when OSVersion is null.
            builder.AppendLine("Version: " + Environment.OSVersion?.ToString());
            builder.AppendLine("64bit: " + Environment.Is64BitOperatingSystem.ToString());
            EndSection(builder);
        }

        private static void StartSection(StringBuilder builder, string name)
        {
            builder.AppendLine(name + ":");
            builder.AppendLine("==================================================");
        }

        private static void EndSection(StringBuilder builder)
        {
            builder.AppendLine("");
        }

        /// <summary>
        /// Prefixes "Microsoft " unless the product name already starts with it, and appends
        /// CSDVersion when present. Example: "Windows 7 Professional" with "Service Pack 1" gives
        /// "Microsoft Windows 7 Professional Service Pack 1". A missing product name gives an empty
        /// name.
        /// </summary>
        private static string GetFriendlyOSName()
        {
            var productName = GetHKLMString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName");
            var csdVersion = GetHKLMString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CSDVersion");
            if (productName != "")
            {
                return (productName.StartsWith("Microsoft") ? "" : "Microsoft ")
                        + productName +
                        (csdVersion != "" ? " " + csdVersion : "");
            }
            return "";
        }

        /// <summary>
        /// Reads a string value from HKEY_LOCAL_MACHINE. A missing key, a missing value, a
        /// non-string value or any exception all give an empty string.
        /// </summary>
        private static string GetHKLMString(string path, string key)
        {
            try
            {
                using (var accessor = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
                {
                    return accessor?.GetValue(key) as String ?? "";

                }
            }
            catch
            {
                return "";
            }
        }

        private static string ReadLogfileEnd(int lines)
        {
            // Uses Encoding.Default for the bytes and Environment.NewLine as the line separator.
            return ReadEndTokens(
                Constants.LogFilePath,
                lines,
                Encoding.Default,
                Environment.NewLine
                );
        }

        /// <summary>
        /// Read at most the end token number of tokens from the back of the stream.
        /// If there are more tokens in the stream, with the "\n" separator, for 
        /// example, then the first token may be a fragment.
        /// </summary>
        /// <param name="path">The path to the log file</param>
        private static string ReadEndTokens(string path, Int64 numberOfTokens,
            Encoding encoding, string tokenSeparator)
        {
            // Step size in bytes of one character in this encoding. The buffer is sized to hold
            // exactly one separator.
            int sizeOfChar = encoding.GetByteCount("\n");
            byte[] buffer = encoding.GetBytes(tokenSeparator);

            using (var fileStream = new System.IO.FileStream(path, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                long tokenCount = 0;
                long endPosition = fileStream.Length / sizeOfChar;

                // Walks backwards from the end one character at a time, comparing the bytes at
                // each position with the separator.
                for (long position = sizeOfChar; position < endPosition; position += sizeOfChar)
                {
                    fileStream.Seek(-position, System.IO.SeekOrigin.End);
                    fileStream.Read(buffer, 0, buffer.Length);

                    if (encoding.GetString(buffer) == tokenSeparator)
                    {
                        tokenCount++;
                        if (tokenCount == numberOfTokens)
                        {
                            // After the separator is read, the stream sits just past it, so the
                            // rest is the last lines without that separator. Trace with 2 lines
                            // and "a\r\nb\r\nc": separators are found 3 and then 6 bytes from the
                            // end, and the result is "b\r\nc".
                            var returnBuffer = new byte[fileStream.Length - fileStream.Position];
                            fileStream.Read(returnBuffer, 0, returnBuffer.Length);
                            return encoding.GetString(returnBuffer);
                        }
                    }
                }

                // handle case where number of tokens in file is lower than numberOfTokens
                fileStream.Seek(0, System.IO.SeekOrigin.Begin);
                // When fewer separators were found than requested, the whole file is returned.
                buffer = new byte[fileStream.Length];
                fileStream.Read(buffer, 0, buffer.Length);
                return encoding.GetString(buffer);
            }
        }

    }
}
