using System.Net;
using TorneTor.Common.Config;
using TorneTor.Resource;

namespace TorneTor.Rest.Clients.Session
{
    /// <summary>
    /// The connection settings every web request of the program uses: the proxy chosen in the
    /// network settings, the maxConcurrentConnections and disableCertificateCheck settings. They are set process-wide because
    /// the login pages (ExtendedOAuthRestClient) and the update web clients build their own
    /// clients; each REST client applies them again before its request, so changes take effect
    /// at once.
    /// </summary>
    public static class ConnectionSettings
    {
        /// <summary>
        /// Runs before any request applies the settings, so every connection to the servers is
        /// made under the limit.
        /// </summary>
        static ConnectionSettings()
        {
            ServicePointManager.DefaultConnectionLimit = Constants.MaxConcurrentConnections;
        }

        /// <summary>
        /// Without the default proxy the connection is direct. With it, the system proxy is used
        /// with the given credentials, or the logged-on user's when no user name is given.
        /// </summary>
        public static IWebProxy CreateProxy(bool useDefaultProxy, string userName, string password)
        {
            if (!useDefaultProxy)
            {
                return new WebProxy();
            }

            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = string.IsNullOrEmpty(userName) ? CredentialCache.DefaultCredentials : new NetworkCredential(userName, password);
            return proxy;
        }

        public static IWebProxy CreateProxy(SettingsResource settingsResource)
        {
            return CreateProxy(settingsResource.UseDefaultProxy, settingsResource.ProxyUserName, settingsResource.ProxyPassword);
        }

        public static void Apply(IWebProxy proxy)
        {
            WebRequest.DefaultWebProxy = proxy;
            ApplyCertificateCheck();
        }

        /// <summary>
        /// With disableCertificateCheck every server certificate is accepted.
        /// </summary>
        public static void ApplyCertificateCheck()
        {
            if (Constants.DisableCertificateCheck)
            {
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }
        }
    }
}
