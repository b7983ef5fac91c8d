/*
 * Loads a user's stored OAuth data through OAuthPersistence and throws AuthorizationException when
 * none is found, so callers get either non-null data or an exception.
 */
using TorneTor.Persistence.OAuth;
using Ninject;

namespace TorneTor.Rest.Clients.OAuth
{
    public class OAuthInfoProvider : IOAuthInfoProvider
    {
        private readonly OAuthPersistence oAuthPersistence;

        [Inject]
        public OAuthInfoProvider(OAuthPersistence oAuthPersistence)
        {
            this.oAuthPersistence = oAuthPersistence;
        }

        public OAuthInfo GetOAuthInfo(string userId)
        {
            OAuthInfo oAuthInfo = oAuthPersistence.LoadOAuthData(userId);

            if (oAuthInfo == null)
            {
                throw new AuthorizationException($"Authorization data not found for user {userId}.");
            }

            return oAuthInfo;
        }
    }
}
