namespace TorneTor.Migration
{
    using System.Collections.Generic;
    using System.Linq;

    using TorneTor.Model.Registry;
    using TorneTor.Persistence.Registry;
    using TorneTor.Resource;
    using TorneTor.Rest.Clients.Folders;

    using log4net;

    using Ninject;

    /// <summary>
    /// Pre version 60, EntityIds -> BackendIds where set in way, that non existing ids where also set.
    /// Therefore in case of deleted SharedFolders, the Registry entries did not got deleted and therefore the vfs gets broken with invalid entries.
    /// This step removes them.
    /// 
    /// Has only influence on VirtualFileSystem.
    /// </summary>
    public class RemoveDeletedSharedFoldersStep : IDataMigrationStep
    {
        private readonly IFoldersRestClient foldersRestClient;

        private readonly RegistryPersistence registryPersistence;

        private readonly FolderSyncResource folderSyncResource;

        /// <summary>
        /// This step runs when the stored level is below 2.
        /// </summary>
        public int DataMigrationLevel => 2;

        private ILog logger = LogManager.GetLogger(typeof(RemoveDeletedSharedFoldersStep));

        [Inject]
        public RemoveDeletedSharedFoldersStep(IFoldersRestClient foldersRestClient, RegistryPersistence registryPersistence, FolderSyncResource folderSyncResource)
        {
            this.foldersRestClient = foldersRestClient;
            this.registryPersistence = registryPersistence;
            this.folderSyncResource = folderSyncResource;
        }

        public void Run()
        {
            // ToList loads every tenant before any removal, so removals do not change the sequence
            // being walked.
            foreach (var tenantEntry in this.registryPersistence.LoadTenants().ToList())
            {
                // Get shared folders which are still available.
                var sharedTopLevelFolderIds = this.GetSharedTopLevelFolderIds(tenantEntry);

                // Remove all no longer available shared folders.
                if (sharedTopLevelFolderIds != null)
                {
                    this.RemoveNoLongerVisibleFolders(tenantEntry, sharedTopLevelFolderIds);
                }
            }
        }

        private HashSet<string> GetSharedTopLevelFolderIds(RegistryEntry tenantEntry)
        {
            // A null response or null folder list gives null, so no tenant folder is removed.
            return this.foldersRestClient.GetFolders(tenantEntry.UserId, null, null, null, null, null, true, true, FolderFields.ID)?.Folders?.Select(f => f.Id).ToHashSet();
        }

        private void RemoveNoLongerVisibleFolders(RegistryEntry tenantEntry, HashSet<string> sharedTopLevelFolderIds)
        {
            // Entries without a BackendId are kept, since they cannot be matched against the
            // server list.
            foreach (var registryEntry in this.registryPersistence.LoadByParentId(tenantEntry.Id, RegistryType.Folder)
                .Where(e => e.BackendId != null && !sharedTopLevelFolderIds.Contains(e.BackendId))
                .ToList())
            {
                // Only entries whose CollectionId is null are removed; all others are left in
                // place.
                if (registryEntry.CollectionId == null)
                {
                    this.logger.DebugFormat("Removing no longer visible folder '{0}'.", registryEntry.BackendId);
                    this.folderSyncResource.RemoveNoLongerVisibleFolder(registryEntry);
                }
            }
        }
    }
}
