/*
 * Lists the tenants of a login. The token is passed in directly instead of being looked up by user
 * id, as the other clients' calls are.
 */
using TorneTor.Resource;
using TorneTor.Rest.Clients.OAuth;
using Ninject;
using RestSharp;

namespace TorneTor.Rest.Clients.Tenant
{
    public interface ITenantsRestClient
    {
        /// <summary>
        /// All tenants of the login the token belongs to.
        /// </summary>
        TenantResponse GetTenants(OAuthInfo oAuthInfo);
    }

    public class TenantsRestClient : AuthenticatedRestClient, ITenantsRestClient
    {
        [Inject]
        public TenantsRestClient(IOAuthInfoProvider oAuthInfoProvider, SettingsResource settingsResource) : base(oAuthInfoProvider, settingsResource)
        {
        }

        public TenantResponse GetTenants(OAuthInfo oAuthInfo)
        {
            // The answer also names the default tenant.
            return Execute<TenantResponse>(oAuthInfo, NewRequest("tenants", Method.GET));
        }
    }
}
