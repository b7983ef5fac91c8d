/*
 * Supplies the client id, redirect URI and proxy that the auth-server calls need. Nothing is
 * cached, so every property read goes back to its source.
 */
using System.Net;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Session;
using TorneTor.Utils;
using Ninject;

namespace TorneTor.Rest.Clients.OAuth
{
    /// <summary>
    /// The program's registration at the auth server, from the appSettings keys oauthClientId and
    /// oauthRedirectUri.
    /// </summary>
    public class OAuthClientConfiguration : IOAuthClientConfiguration
    {
        private const string CLIENT_ID = "oauthClientId";
        private const string REDIRECT_URI = "oauthRedirectUri";

        private readonly SettingsResource settingsResource;

        [Inject]
        public OAuthClientConfiguration(SettingsResource settingsResource)
        {
            this.settingsResource = settingsResource;
        }

        public string RedirectUri
        {
            get { return PropertyUtils.GetProperty(REDIRECT_URI); }
        }

        public string ClientId
        {
            get { return PropertyUtils.GetProperty(CLIENT_ID); }
        }

        public IWebProxy Proxy
        {
            // Builds a new proxy from the current network settings on each read, so a changed
            // proxy or credential takes effect on the next auth-server call.
            get { return ConnectionSettings.CreateProxy(settingsResource); }
        }
    }
}
