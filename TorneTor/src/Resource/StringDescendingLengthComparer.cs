/*
 * Sorts strings longest first and breaks length ties in reverse CompareTo order, so "abc" precedes
 * "ab" and "b" precedes "a".
 */
using System;
using System.Collections.Generic;

namespace TorneTor.Resource
{
    class StringDescendingLengthComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            if (x == null)
            {
                return -1;
            }
            if (y == null)
            {
                return 1;
            }
            if (y.Length == x.Length)
            {
                return y.CompareTo(x);
            }
            return y.Length.CompareTo(x.Length);
        }
    }
}
