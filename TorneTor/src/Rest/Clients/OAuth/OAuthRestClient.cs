using System;
using System.Text;
using TorneTor.Common.Config;
using TorneTor.Rest.Clients.Session;
using Ninject;
using RestSharp;

namespace TorneTor.Rest.Clients.OAuth
{
    public interface IOAuthRestClient
    {
        /// <summary>
        /// Trades a token of a login for a token of another tenant user of the same login.
        /// </summary>
        IRestResponse<OAuthInfo> SwapToken(OAuthInfo token, string userId);
    }

    /// <summary>
    /// The calls to the auth server (authServerUri).
    /// </summary>
    public class OAuthRestClient : IOAuthRestClient
    {
        protected static readonly string TOKEN_ENDPOINT = "token";
        private const string SWAP_ENDPOINT = "token/swap";
        private const string USER_ID = "user_id";

        protected readonly IOAuthClientConfiguration configuration;

        [Inject]
        public OAuthRestClient(IOAuthClientConfiguration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// A new client for the auth server on each access. The connection settings are applied
        /// process-wide here, so the page clients of a login use them as well.
        /// </summary>
        protected RestClient Client
        {
            get
            {
                ConnectionSettings.Apply(configuration.Proxy);
                return new RestClient(Constants.AuthServerUri);
            }
        }

        /// <summary>
        /// Identifies the program by its client id (HTTP basic, no secret).
        /// </summary>
        protected void AddAuthHeader(RestRequest request)
        {
            request.AddHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(configuration.ClientId + ":")));
        }

        public IRestResponse<OAuthInfo> SwapToken(OAuthInfo token, string userId)
        {
            var request = new RestRequest(SWAP_ENDPOINT, Method.POST);
            request.AddHeader("Authorization", "Bearer " + token.access_token);
            request.AddParameter(USER_ID, userId);
            var response = Client.Execute<OAuthInfo>(request);
            AuthenticatedRestClient.ThrowOnError(response, response.Content);
            return response;
        }
    }
}
