using System.Collections.Generic;

namespace TorneTor.Rest.Clients.OAuth
{
    /// <summary>
    /// The state of a login in progress: the page the next form post goes to and the session cookies.
    /// </summary>
    public class ExtendedOAuthContext
    {
        public string Url { get; set; }

        public IDictionary<string, string> Cookies { get; } = new Dictionary<string, string>();
    }
}
