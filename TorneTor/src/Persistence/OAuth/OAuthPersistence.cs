/*
 * Persists OAuthInfo tokens per user, storing each with a user id, email and tenant id. Tokens can
 * then be looked up by user id, by email and tenant, or listed for a login email.
 */
using TorneTor.Rest.Clients.OAuth;
using System.Collections.Generic;

namespace TorneTor.Persistence.OAuth
{
    public interface OAuthPersistence
    {
        void StoreOAuthData(string userId, string email, string tenantId, OAuthInfo token);
        OAuthInfo LoadOAuthData(string userId);
        OAuthInfo LoadOAuthData(string email, string tenantId);
        void UpdateOAuthData(OAuthInfo token);
        void DeleteUserOAuthData(string userId);
        List<OAuthInfo> GetOAuthDataForLogin(string email);
        List<OAuthInfo> GetAllOAuthData();
        void DeleteAll();
    }
}
