/*
 * Removes every local trace of the users that user persistence reports as unsyncable. That covers
 * the tenant row, registry entries, OAuth data, the per-user document, version-file and preview
 * directories, and finally the user row. DoWork handles each user in its own try block, so one
 * failure is logged and the rest still run. It then tells the shell that the sync base directory
 * changed. After each deletion the login window callback is raised if no users remain.
 */
using TorneTor.Persistence;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.User;
using TorneTor.Utils;
using log4net;
using Ninject;
using System;
using System.IO;

namespace TorneTor.Service.Sync
{
    public class DeleteUserService : IServiceComponent
    {
        private ILog logger = LogManager.GetLogger(typeof(DeleteUserService));
        private readonly UserPersistence userPersistence;
        private readonly OAuthPersistence oAuthPersistence;
        private readonly TenantPersistence tenantPersistence;
        private readonly RegistryPersistence registryPersistence;

        [Inject]
        public DeleteUserService(UserPersistence userPersistence, OAuthPersistence oAuthPersistence, TenantPersistence tenantPersistence, RegistryPersistence registryPersistence)
        {
            this.userPersistence = userPersistence;
            this.oAuthPersistence = oAuthPersistence;
            this.tenantPersistence = tenantPersistence;
            this.registryPersistence = registryPersistence;
        }

        /// <summary>
        /// The user row is deleted last, so if any earlier step throws, the row stays and
        /// HasActiveUser still counts that user.
        /// </summary>
        private void DeleteAllUserData(Rest.Clients.User.UserData user)
        {
            tenantPersistence.Delete(user.TenantId);
            registryPersistence.DeleteAllForUser(user.Id);
            oAuthPersistence.DeleteUserOAuthData(user.Id);
            if (Directory.Exists(Path.Combine(DataPathUtils.GetDocumentDataPath(), user.Id)))
            {
                // The recursive delete removes the user's whole subtree, and the Exists check
                // skips users who never had data under this root.
                Directory.Delete(Path.Combine(DataPathUtils.GetDocumentDataPath(), user.Id), true);
            }

            if (Directory.Exists(Path.Combine(DataPathUtils.GetVersionFileDataPath(), user.Id)))
            {
                Directory.Delete(Path.Combine(DataPathUtils.GetVersionFileDataPath(), user.Id), true);
            }

            if (Directory.Exists(Path.Combine(DataPathUtils.GetPreviewDataPath(), user.Id)))
            {
                Directory.Delete(Path.Combine(DataPathUtils.GetPreviewDataPath(), user.Id), true);
            }

            userPersistence.Delete(user.Id);
            RestartIfNoActiveUsers();
        }

        private void RestartIfNoActiveUsers()
        {
            if (!HasActiveUser())
            {
                // The null-conditional invoke does nothing when no handler is registered.
                Notifications.ShowLoginWindow?.Invoke();
            }
        }

        private bool HasActiveUser()
        {
            return userPersistence.Count > 0;
        }

        public void DoWork()
        {
            var usersToDelete = userPersistence.LoadUnsyncableUsers();
            foreach (var user in usersToDelete)
            {
                try
                {
                    DeleteAllUserData(user);
                }
                catch (Exception e)
                {
                    logger.Error("Unable to delete user data", e);
                }
            }

            // Runs even when no user was deleted, so the directory is refreshed on every pass.
            ExplorerUtils.NotifyDirectoryContentUpdated(DataPathUtils.SyncBaseDir);
        }
    }
}
