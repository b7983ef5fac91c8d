/*
 * Null-or-empty checks for any sequence, usable as extension methods.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Utils
{
    public static class Collections
    {
        public static bool IsNotNullOrEmpty<T>(this IEnumerable<T> enumerable)
        {
            return !IsNullOrEmpty(enumerable);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> enumerable)
        {
            if (enumerable == null)
            {
                return true;
            }

            // An ICollection reports Count without enumerating; other sequences are tested with
            // Any, which reads at most one element.
            if (enumerable is ICollection<T>)
            {
                return ((ICollection<T>) enumerable).Count < 1;
            }

            return !enumerable.Any();
        }
    }
}
