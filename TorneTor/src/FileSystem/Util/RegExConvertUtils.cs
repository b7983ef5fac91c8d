using System;
using System.Text.RegularExpressions;

namespace TorneTor.FileSystem.Util
{
    public class RegExConvertUtils
    {
        /// <summary>
        /// Converts DOS wildcard expression to .NET regex expression.
        /// </summary>
        /// <param name="wildcard"></param>
        /// <returns>Converted RegEx string</returns>
        public static string ConvertMsDosWildcardToRegex(string wildcard)
        {
            // Escaping first means only the wildcards below are translated. '<' and '>' are the
            // DOS wildcard forms, so "a<.txt" becomes ^a.*\.txt$.
            return "^" + Regex.Escape(wildcard)
                .Replace("\\*", ".*")
                .Replace("<", ".*")
                .Replace(">", ".?")
                .Replace("\\?", ".") + "$";
        }
    }
}
