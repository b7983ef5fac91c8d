/*
 * Tests a proxy choice before it is saved: a one-off RestClient with the given proxy calls the
 * server's health endpoint once. It reports success only for a completed 200 answer.
 */
using TorneTor.Common.Config;
using TorneTor.Rest.Clients.Session;
using log4net;
using RestSharp;

namespace TorneTor.Rest.Clients.HealthCheck
{
    public interface IHealthCheckRestClient
    {
        /// <summary>
        /// Whether the server answers with the given proxy settings (before they are saved).
        /// </summary>
        bool IsConnectionWorking(bool useDefaultProxy, string userName, string password);
    }

    public class HealthCheckRestClient : IHealthCheckRestClient
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(HealthCheckRestClient));

        public bool IsConnectionWorking(bool useDefaultProxy, string userName, string password)
        {
            // Only the certificate setting is applied process-wide; the proxy stays on this
            // client, so the saved default proxy is left alone.
            ConnectionSettings.ApplyCertificateCheck();
            var client = new RestClient(Constants.RestServerUri)
            {
                Proxy = ConnectionSettings.CreateProxy(useDefaultProxy, userName, password)
            };
            var response = client.Execute(new RestRequest("health", Method.GET));
            log.Debug($"Health check: {response.ResponseStatus} {response.StatusCode} {response.ErrorMessage}");
            // A network failure leaves ResponseStatus other than Completed. Any other status, such
            // as 204 or 407, also counts as not working.
            return response.ResponseStatus == ResponseStatus.Completed && (int)response.StatusCode == 200;
        }
    }
}
