/*
 * Repairs stored OAuth data when the token on record belongs to a different user than the expected
 * one. Execute swaps the token for one issued to the given user id, validates it and saves it. It
 * then deletes the local directory of the tenant registered for that user and refreshes tenant
 * data through the sync resource. Last, it fetches the user's data with the new token. The swapped
 * token is saved first and is then used for both the tenant refresh and the final user lookup.
 */
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using log4net;
using Ninject;

namespace TorneTor.Service.User
{
    public class FixTenantOauthAction
    {
        /// <summary>
        /// Log output from this class appears under the UserStatusService logger name.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(typeof(UserStatusService));
        private readonly OAuthPersistence oauthPersistence;
        private readonly IUserRestClient userRestClient;
        private readonly IOAuthRestClient oAuthRestClient;
        private readonly FileSystemResource fileSystemResource;
        private readonly RegistryPersistence registryPersistence;
        private readonly SyncResource syncResource;

        [Inject]
        public FixTenantOauthAction(OAuthPersistence oauthPersistence,
                                    RegistryPersistence registryPersistence,
                                    IUserRestClient userRestClient,
                                    IOAuthRestClient oAuthRestClient,
                                    FileSystemResource fileSystemResource,
                                    SyncResource syncResource)
        {
            this.oauthPersistence = oauthPersistence;
            this.userRestClient = userRestClient;
            this.oAuthRestClient = oAuthRestClient;
            this.fileSystemResource = fileSystemResource;
            this.registryPersistence = registryPersistence;
            this.syncResource = syncResource;
        }

        /// <summary>
        /// Returns server user data fetched with the repaired token, so the caller can use it in
        /// place of the mismatched response.
        /// </summary>
        public ExtendedUserData Execute(OAuthInfo oAuthInfo, string userId)
        {
            logger.WarnFormat("OAuth info in db does not match expected user '{0}'. Updating OAuth info.", userId);
            OAuthInfo tokenForUser = FixOauthToken(oAuthInfo, userId);
            FixSyncedData(userId, tokenForUser);
            return userRestClient.GetLoggedInUserData(tokenForUser);
        }

        private void FixSyncedData(string userId, OAuthInfo tokenForUser)
        {
            RemoveInvalidTenant(userId);
            syncResource.UpdateTenantData(tokenForUser);
        }

        private OAuthInfo FixOauthToken(OAuthInfo oAuthInfo, string userId)
        {
            // Only the Data part of the swap response is kept. It is validated before anything is
            // written to the database.
            OAuthInfo tokenForUser = oAuthRestClient.SwapToken(oAuthInfo, userId).Data;
            Validator.ValidateOAuthInfo(tokenForUser);
            // The expected user id is set on the token before saving, so the stored record is tied
            // to the user the caller asked about.
            tokenForUser.UserId = userId;
            oauthPersistence.UpdateOAuthData(tokenForUser);
            return tokenForUser;
        }

        private void RemoveInvalidTenant(string invalidUserId)
        {
            RegistryEntry registryEntry = registryPersistence.LoadTenantForUser(invalidUserId);
            // If no tenant registry entry exists for the user, nothing is deleted and the tenant
            // refresh still runs.
            if (registryEntry != null)
            {
                fileSystemResource.DeleteDirectory(registryEntry.FilePath, null, null, false);
            }
        }
    }
}
