using System;
using System.Collections.Generic;

namespace TorneTor.Rest.Clients.User
{
    /// <summary>
    /// Orders roles by rights: guest &lt; user &lt; admin &lt; owner; an unknown role ranks lowest.
    /// </summary>
    public class RoleComparer : IComparer<string>
    {
        private static readonly List<string> ROLES = new List<string> { "guest", "user", "admin", "owner" };

        public int Compare(string x, string y)
        {
            return ROLES.IndexOf(x?.ToLowerInvariant()).CompareTo(ROLES.IndexOf(y?.ToLowerInvariant()));
        }
    }
}
