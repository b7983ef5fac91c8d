using System.Net;

namespace TorneTor.Rest.Clients.OAuth
{
    public interface IOAuthClientConfiguration
    {
        string RedirectUri { get; }

        string ClientId { get; }

        /// <summary>
        /// The proxy of the network settings, read anew on each access.
        /// </summary>
        IWebProxy Proxy { get; }
    }
}
