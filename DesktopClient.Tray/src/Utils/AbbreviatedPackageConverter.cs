/*
 * Writes a log4net logger name with every namespace segment cut to its first character and the
 * last segment kept whole, so "DesktopClient.Tray.Utils.Foo" becomes "D.T.U.Foo". A name with no
 * dots is written unchanged, and a null or empty name writes nothing.
 */
using System;
using System.IO;
using System.Linq;
using log4net.Core;
using log4net.Layout.Pattern;

namespace DesktopClient.Tray.Utils
{
    public sealed class AbbreviatedPackageConverter : PatternLayoutConverter
    {
        protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            writer.Write(GetAbbreviatedLoggerName(loggingEvent.LoggerName));
        }

        private static string GetAbbreviatedLoggerName(string loggerName)
        {
            if (string.IsNullOrEmpty(loggerName))
            {
                return "";
            }

            return GetAbbreviatedLoggerName(loggerName.Split('.'));
        }

        private static string GetAbbreviatedLoggerName(string[] components)
        {
            if (components.Length == 1)
            {
                return components[0];
            }

            // Two segments "Tray.Foo" give "T" + "." + "Foo", so "T.Foo".
            return GetAbbreviatedNamespace(components) + "." + components.Last();
        }

        private static string GetAbbreviatedNamespace(string[] components)
        {
            // Take drops the last segment, and Select keeps only each remaining segment's first
            // char; string.Join then puts dots between those chars.
            return string.Join(".", components.Take(components.Length - 1).Select(c => c[0]));
        }
    }
}
