/*
 * Keeps per-user OAuth tokens in local persistence. EnsureTokenFor stores a token directly when it
 * was issued to the given user. Otherwise, and only if that user has no stored token yet, it swaps
 * the token through the REST client for one issued to that user, validates it and stores that one.
 * The remaining methods are lookups over OAuthPersistence.
 */
using TorneTor.Persistence.OAuth;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using Ninject;
using System.Collections.Generic;

namespace TorneTor.Resource
{
    public class OAuthResource
    {
        private readonly OAuthPersistence oAuthPersistence;
        private readonly IOAuthRestClient oAuthRestClient;

        [Inject]
        public OAuthResource(OAuthPersistence oAuthPersistence, IOAuthRestClient oAuthRestClient)
        {
            this.oAuthPersistence = oAuthPersistence;
            this.oAuthRestClient = oAuthRestClient;
        }

        /// <summary>
        /// Example: a token for user A passed with user B's data leaves B unchanged if B already
        /// has a token, and otherwise stores a swapped token for B under B's email and tenant.
        /// </summary>
        public void EnsureTokenFor(UserData userData, OAuthInfo oAuthInfo)
        {
            if (oAuthInfo.UserId == userData.Id)
            {
                StoreOAuthData(userData.Email, userData.Id, userData.TenantId, oAuthInfo);
            }
            else
            {
                if (!HasOAuthInfo(userData.Id))
                {
                    Swap(oAuthInfo, userData.Email, userData.Id, userData.TenantId);
                }
            }
        }

        private void Swap(OAuthInfo oAuthInfo, string email, string userId, string tenantId)
        {
            var swapToken = oAuthRestClient.SwapToken(oAuthInfo, userId);
            // Validation runs before storing, so a rejected swap response is not persisted.
            Validator.ValidateOAuthInfo(swapToken.Data);
            StoreOAuthData(email, userId, tenantId, swapToken.Data);
        }

        public void StoreOAuthData(string email, string userId, string tenantId, OAuthInfo oAuthInfo)
        {
            oAuthPersistence.StoreOAuthData(userId, email, tenantId, oAuthInfo);
        }

        public bool HasOAuthInfo(string userId)
        {
            return LoadOAuthInfo(userId) != null;
        }

        public OAuthInfo LoadOAuthInfo(string userId)
        {
            return oAuthPersistence.LoadOAuthData(userId);
        }

        public OAuthInfo LoadOAuthInfo(string email, string tenant)
        {
            return oAuthPersistence.LoadOAuthData(email, tenant);
        }

        /// <summary>
        /// Loads every stored token and returns the first one whose access_token matches exactly.
        /// </summary>
        public OAuthInfo LoadOAuthDataByAccessToken(string accessToken)
        {
            return oAuthPersistence.GetAllOAuthData().Find(oauth => oauth.access_token == accessToken);
        }

        public List<OAuthInfo> GetOAuthDataForLogin(string login)
        {
            return oAuthPersistence.GetOAuthDataForLogin(login);
        }
    }
}
