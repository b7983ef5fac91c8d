/*
 * Character-class tests on a string, each true when at least one character matches. An empty
 * string gives false for all of them.
 */
using System.Linq;

namespace DesktopClient.Tray.Utils
{
    public static class StringUtils
    {
        public static bool ContainsAnyUpperCase(this string value)
        {
            return value.Any(char.IsUpper);
        }

        public static bool ContainsAnyLowerCase(this string value)
        {
            return value.Any(char.IsLower);
        }

        public static bool ContainsAnyDigit(this string value)
        {
            return value.Any(char.IsDigit);
        }

        public static bool ContainsAnySpecialCharacter(this string value)
        {
            // Whitespace is excluded, so "a b" has no special character while "a-b" does.
            return value.Any(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c));
        }
    }
}
