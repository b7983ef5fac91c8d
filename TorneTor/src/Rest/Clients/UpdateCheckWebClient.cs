using System.Net;
using TorneTor.Rest.Clients.Session;

namespace TorneTor.Rest.Clients
{
    /// <summary>
    /// Fetches the update index; a WebClient with the program's connection settings.
    /// </summary>
    public class UpdateCheckWebClient : WebClient
    {
        public UpdateCheckWebClient()
        {
            ConnectionSettings.ApplyCertificateCheck();
        }
    }

    /// <summary>
    /// Downloads an update installer; a WebClient with the program's connection settings.
    /// </summary>
    public class UpdateDownloadWebClient : WebClient
    {
        public UpdateDownloadWebClient()
        {
            ConnectionSettings.ApplyCertificateCheck();
        }
    }
}
