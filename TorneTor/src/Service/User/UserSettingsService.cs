/*
 * For every stored user, fetches settings from the server and replaces that user's locally stored
 * settings with them. The clear and the insert run together inside a single
 * dbExecutor.Transactional call. If the fetch fails with a RestClientException, the user is
 * skipped and the existing settings stay as they are. Only the "unarchiving" value is stored.
 */
using TorneTor.Persistence.Db;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.User;
using TorneTor.Rest.Exceptions;
using log4net;
using Ninject;

namespace TorneTor.Service.User
{
    public class UserSettingsService : IServiceComponent
    {
        private readonly IUserSettingsRestClient userSettingsRestClient;
        private readonly UserPersistence userPersistence;
        private readonly UserSettingsPersistence tenantSettingsPersistence;
        private readonly DbExecutor dbExecutor;
        private readonly ILog logger = LogManager.GetLogger(typeof(UserSettingsService));

        [Inject]
        public UserSettingsService(IUserSettingsRestClient userSettingsRestClient,
                                   UserPersistence userPersistence,
                                   UserSettingsPersistence tenantSettingsPersistence,
                                   DbExecutor dbExecutor)
        {
            this.userSettingsRestClient = userSettingsRestClient;
            this.userPersistence = userPersistence;
            this.tenantSettingsPersistence = tenantSettingsPersistence;
            this.dbExecutor = dbExecutor;
        }

        public void DoWork()
        {
            foreach (UserData user in userPersistence.LoadAllUsers())
            {
                UserSettings tenantSettings = TryGetUserSettings(user.Id);
                // Null means the fetch failed, so the stored settings are kept rather than
                // cleared.
                if (tenantSettings != null)
                {
                    dbExecutor.Transactional(() => {
                        // The clear comes before the insert. When the server returns no
                        // unarchiving value, the user ends up with no stored setting at all.
                        tenantSettingsPersistence.Clear(user.Id);
                        PersistSettingsValues(user.Id, "unarchiving", tenantSettings?.TenantSettings?.Unarchiving);
                    });
                }
            }
        }

        private UserSettings TryGetUserSettings(string userId)
        {
            try
            {
                return userSettingsRestClient.GetUserSettings(userId);
            }
            catch (RestClientException e)
            {
                // Connection errors are logged at debug level and other REST errors at warn level.
                // Either way the caller gets null.
                if (ConnectivityTracker.IsConnectionError(e))
                {
                    logger.DebugFormat("Unable to retrieve user settings for user '{0}' since we are not conntected to the internet.", userId);
                }
                else
                {
                    logger.WarnFormat("Unable to retrieve user settings for user '{0}': {1}", userId, e);
                }
                return null;
            }
        }

        /// <summary>
        /// A null value inserts nothing, so the clear done just before is the only change.
        /// </summary>
        private void PersistSettingsValues(string user, string name, bool? unarchivingValues)
        {
            if (unarchivingValues != null)
            {
                tenantSettingsPersistence.Insert(name, user, unarchivingValues.Value);
            }
        }
    }
}
