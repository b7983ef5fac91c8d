/*
 * Splits a sequence lazily into consecutive chunks of the given size, with a shorter last chunk
 * for any remainder; for example, 7 items in size 3 give chunks of 3, 3 and 1, and an empty source
 * gives none.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Utils
{
    public static class BatchUtils
    {
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, Int32 size)
        {
            T[] bucket = null;

            var count = 0;

            foreach (var item in source)
            {
                if (bucket == null)
                {
                    bucket = new T[size];
                }

                bucket[count++] = item;

                if (count != size) continue;

                yield return bucket.Select(x => x);

                // A new array is made for the next chunk, so the lazy view just yielded keeps its
                // own items.
                bucket = null;

                count = 0;
            }

            if (bucket != null && count > 0)
            {
                yield return bucket.Take(count);
            }
        }
    }
}
