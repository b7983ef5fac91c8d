/*
 * Offers two local sign-out operations. Logout marks every user with stored OAuth data as logged
 * out, deletes that OAuth data and moves their DOCUMENT_UNLOCKED registry entries to
 * USER_LOGGED_OUT. CleanAllLoginRelatedDbData empties the OAuth, user, tenant, registry, timeline
 * and file transfer data. Both finish by notifying Explorer that the sync base directory content
 * changed. Their steps are separate persistence calls with no DbExecutor transaction around them.
 */
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.Timeline;
using TorneTor.Persistence.User;
using TorneTor.Utils;
using log4net;
using Ninject;

namespace TorneTor.Resource
{
    public class LogoutResource
    {
        private readonly OAuthPersistence oAuthPersistence;
        private readonly UserPersistence userPersistence;
        private readonly TenantPersistence tenantPersistence;
        private readonly RegistryPersistence registryPersistence;
        private readonly TimelinePersistence timelinePersistence;
        private readonly FileTransferPersistence fileTransferPersistence;

        private ILog logger = LogManager.GetLogger(typeof(LogoutResource));

        [Inject]
        public LogoutResource(OAuthPersistence oAuthPersistence, UserPersistence userPersistence, TenantPersistence tenantPersistence, RegistryPersistence registryPersistence, TimelinePersistence timelinePersistence, FileTransferPersistence fileTransferPersistence)
        {
            this.oAuthPersistence = oAuthPersistence;
            this.userPersistence = userPersistence;
            this.tenantPersistence = tenantPersistence;
            this.registryPersistence = registryPersistence;
            this.timelinePersistence = timelinePersistence;
            this.fileTransferPersistence = fileTransferPersistence;
        }

        public void Logout()
        {
            logger.DebugFormat("Logout all users.");
            // Users are found through their OAuth records, so a user without stored OAuth data is
            // not marked as logged out here.
            var oAuthInfos = oAuthPersistence.GetAllOAuthData();
            foreach (var oAuthInfo in oAuthInfos)
            {
                userPersistence.SetStatus(oAuthInfo.UserId, "logout");
                oAuthPersistence.DeleteUserOAuthData(oAuthInfo.UserId);
                // Only entries whose status is DOCUMENT_UNLOCKED are moved.
                registryPersistence.UpdateStatusByUserId(oAuthInfo.UserId, Model.Registry.RegistryStatus.DOCUMENT_UNLOCKED, Model.Registry.RegistryStatus.USER_LOGGED_OUT);
            }

            ExplorerUtils.NotifyDirectoryContentUpdated(DataPathUtils.SyncBaseDir);
        }

        /// <summary>
        /// Removes all users' data at once, whatever their login status; nothing in this class
        /// recreates it.
        /// </summary>
        public void CleanAllLoginRelatedDbData()
        {
            oAuthPersistence.DeleteAll();
            userPersistence.DeleteAll();
            tenantPersistence.DeleteAll();
            registryPersistence.DeleteAll();
            timelinePersistence.DeleteAll();
            fileTransferPersistence.DeleteAll();
            ExplorerUtils.NotifyDirectoryContentUpdated(DataPathUtils.SyncBaseDir);
        }
    }
}
