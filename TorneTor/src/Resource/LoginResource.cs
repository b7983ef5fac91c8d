/*
 * Handles sign-in. It fetches the tenants for the given token and splits the syncable ones into
 * those not yet stored locally and those already known. It then picks a default among the new
 * tenants, swaps the token for that tenant's user and stores the login data. Afterwards it makes
 * sure every stored user has local directories and tells Explorer the sync base directory changed.
 * An email-based logout marks matching users and their registry entries as logged out inside one
 * transaction.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using log4net;
using Ninject;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorneTor.Resource
{
    public class LoginResource
    {
        private readonly SyncResource syncResource;
        private readonly IOAuthRestClient oAuthRestClient;
        private readonly TorneTor.Rest.Clients.Tenant.ITenantsRestClient tenantsRestClient;
        private readonly OAuthPersistence oAuthPersistence;
        private readonly UserPersistence userPersistence;
        private readonly DbExecutor dbExecutor;

        private ILog logger = LogManager.GetLogger(typeof(LoginResource));

        [Inject]
        public LoginResource(SyncResource syncResource, IOAuthRestClient oAuthRestClient, TorneTor.Rest.Clients.Tenant.ITenantsRestClient tenantsRestClient, OAuthPersistence oAuthPersistence, UserPersistence userPersistence, DbExecutor dbExecutor)
        {
            this.syncResource = syncResource;
            this.oAuthRestClient = oAuthRestClient;
            this.tenantsRestClient = tenantsRestClient;
            this.oAuthPersistence = oAuthPersistence;
            this.userPersistence = userPersistence;
            this.dbExecutor = dbExecutor;
        }

        public LoginResult Login(OAuthInfo oAuthInfo)
        {
            Validator.ValidateOAuthInfo(oAuthInfo);
            TenantResponse response = tenantsRestClient.GetTenants(oAuthInfo);

            // Built once, before anything is stored, so the split below is always made against the
            // users that existed when Login started.
            var existingTenants = new HashSet<string>(userPersistence.LoadAllUsers().Select(u => u.TenantId).Distinct());
            // These LINQ queries are deferred and are re-run each time they are enumerated,
            // including by callers of LoginResult. Because existingTenants is a fixed set, they
            // keep returning the same split.
            var loadedTenants = response.Tenants.Where(t => t.IsSyncable());
            var addedTenants = loadedTenants.Where(t => !existingTenants.Contains(t.Id));
            var duplicateTenants = loadedTenants.Where(t => existingTenants.Contains(t.Id));

            // With no new syncable tenant, defaultTenant is null and nothing is stored. The
            // directory and Explorer steps still run, and the result still lists the duplicates.
            TenantData defaultTenant = GetDefaultTenant(addedTenants, response.DefaultTenantId);
            if (defaultTenant != null)
            {
                logger.DebugFormat("Add login with default tenant {0}.", defaultTenant.Id);
                // The token is swapped for the default tenant's user and validated before anything
                // is persisted.
                var swapToken = oAuthRestClient.SwapToken(oAuthInfo, defaultTenant.User.Id);
                Validator.ValidateOAuthInfo(swapToken.Data);
                StoreLoginInformation(addedTenants, defaultTenant, swapToken.Data);
            }

            // Covers all stored users, not only those added by this login.
            EnsureUserDirectoriesExist();
            ExplorerUtils.NotifyDirectoryContentUpdated(DataPathUtils.SyncBaseDir);
            logger.DebugFormat("{0} new tenants added, {1} duplicate tenants detected.", addedTenants.Count(), duplicateTenants.Count());
            return new LoginResult { AddedTenants = addedTenants, DuplicateTenants = duplicateTenants };
        }

        public void EnsureUserDirectoriesExist()
        {
            foreach (var downloadedUserData in userPersistence.LoadAllUsers())
            {
                Directory.CreateDirectory(DataPathUtils.GetDocumentFilePath(downloadedUserData.Id));
                Directory.CreateDirectory(DataPathUtils.GetPreviewFilePath(downloadedUserData.Id));
                Directory.CreateDirectory(DataPathUtils.GetVersionFilePath(downloadedUserData.Id));
            }
        }

        /// <summary>
        /// Stores OAuth data for the default user first, then runs EnsureAllDataAvailable for every
        /// added tenant, including non-default ones, and finally marks the default user.
        /// </summary>
        private void StoreLoginInformation(IEnumerable<TenantData> tenants, TenantData defaultTenant, OAuthInfo oAuthInfo)
        {
            oAuthPersistence.StoreOAuthData(defaultTenant.User.Id, defaultTenant.User.Email, defaultTenant.Id, oAuthInfo);
            foreach (var tenant in tenants)
            {
                syncResource.EnsureAllDataAvailable(tenant);
            }

            userPersistence.SetAsDefault(defaultTenant.User.Id, defaultTenant.User.Email);
        }

        /// <summary>
        /// Prefers the new tenant whose id matches the server's default. If none matches, for
        /// example because the default tenant is already known locally, it picks the highest user
        /// role by RoleComparer. With no tenants it returns null.
        /// </summary>
        private TenantData GetDefaultTenant(IEnumerable<TenantData> tenants, string defaultTenantId)
        {
            var defaultTenant = tenants.FirstOrDefault(t => t.Id == defaultTenantId);
            if (defaultTenant != null)
            {
                return defaultTenant;
            }

            return tenants.OrderByDescending(t => t.User.Role, new RoleComparer()).FirstOrDefault();
        }

        /// <summary>
        /// In one transaction, every user with the given email is set to logout and their
        /// DOCUMENT_UNLOCKED registry entries move to USER_LOGGED_OUT. OAuth data is kept, unlike
        /// in LogoutResource.Logout.
        /// </summary>
        internal void Logout(string email)
        {
            var userIds = new List<string>();
            dbExecutor.ExecuteTransactional((UserPersistence _userPersistence, RegistryPersistence _registryPersistence) =>
            {
                var users = userPersistence.LoadByEmail(email);
                foreach (var user in users)
                {
                    _userPersistence.SetStatus(user.Id, "logout");
                    _registryPersistence.UpdateStatusByUserId(user.Id, RegistryStatus.DOCUMENT_UNLOCKED, RegistryStatus.USER_LOGGED_OUT);
                    userIds.Add(user.Id);
                }
            });

            ExplorerUtils.NotifyDirectoryContentUpdated(DataPathUtils.SyncBaseDir);
        }
    }

    /// <summary>
    /// Both sequences come straight from Login's deferred queries.
    /// </summary>
    public class LoginResult
    {
        public IEnumerable<TenantData> AddedTenants { get; set; }

        public IEnumerable<TenantData> DuplicateTenants { get; set; }
    }
}
