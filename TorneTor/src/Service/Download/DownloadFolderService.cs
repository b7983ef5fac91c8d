using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Exceptions;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Resource;
using TorneTor.Utils;
using log4net;
using Ninject;
using System;
using System.Linq;

namespace TorneTor.Service.Download
{
    /// <summary>
    /// Applies folder timeline events (create, delete, rename, move, share, unshare) to the local
    /// registry and file system for one user.
    /// </summary>
    public class DownloadFolderService
    {

        private readonly RegistryPersistence registryPersistence;
        private readonly IFolderRestClient folderRestClient;
        private readonly IFoldersRestClient foldersRestClient;
        private readonly FolderResource folderResource;
        private readonly FolderSyncResource folderSyncResource;
        private readonly MoveTargetResource moveTargetResource;
        private readonly SyncStatusResource syncStatusResource;
        private readonly SettingsResource settingsResource;
        private readonly FileSystemResource fileSystemResource;
        
        private ILog logger = LogManager.GetLogger(typeof(DownloadFolderService));

        [Inject]
        public DownloadFolderService(FileSystemResource fileSystemResource, IFolderRestClient folderRestClient, FolderSyncResource folderSyncResource, MoveTargetResource moveTargetResource, IFoldersRestClient foldersRestClient, FolderResource folderResource, RegistryPersistence registryPersistence, SyncStatusResource syncStatusResource, SettingsResource settingsResource)
        {
            this.fileSystemResource = fileSystemResource;
            this.folderRestClient = folderRestClient;
            this.folderSyncResource = folderSyncResource;
            this.moveTargetResource = moveTargetResource;
            this.foldersRestClient = foldersRestClient;
            this.folderResource = folderResource;
            this.registryPersistence = registryPersistence;
            this.syncStatusResource = syncStatusResource;
            this.settingsResource = settingsResource;
        }

        /// <summary>
        /// Only folders already in the registry are handled; an unshare for an unknown folder is
        /// ignored.
        /// </summary>
        internal void HandleFolderUnshared(TimelineEntry entry, string userId)
        {
            var folderId = entry.GetStringDetail("folder");
            var registryEntry = registryPersistence.LoadByBackendId(folderId).FirstOrDefault();
            if (registryEntry != null)
            {
                try
                {
                    // The parent entry decides the view: a TENANT parent means the folder sits
                    // directly under the tenant, as in cloud view.
                    var parentEntry = registryPersistence.LoadById(registryEntry.ParentId);

                    // fetch the folder from the server to check if it is no longer accessible to the user / user group or just not shared via collection
                    var refetchedFolder = folderRestClient.GetFolder(userId, folderId, FolderFields.GetDefaultWith(FolderOptionalFields.COLLECTION, FolderOptionalFields.PATH));
                    // A cloud-view folder that is still reachable but only through a public
                    // collection is removed, because standard sharing no longer exposes it.
                    if (parentEntry.FileType == RegistryType.TENANT && IsFolderOnlyVisibleViaPublicCollection(userId, refetchedFolder))
                    {
                        // cloud view: the user has a (sub) folder shared via the public collection.
                        // We need to remove the now unshared folder from the file system, since it is no longer available with standard sharing, but just with collection sharing.
                        folderSyncResource.RemoveNoLongerVisibleFolder(registryEntry);
                    }
                    else if (registryEntry.Status.HasFlag(RegistryStatus.SHARED) && !refetchedFolder.Shared)
                    {
                        // normal view: only remove the spec as long as the document status still has the flag for the unshared event leftover and is no longer shared itself.
                        registryPersistence.UpdateStatusById(registryEntry.Id, RegistryStatus.SHARED, RegistryStatus.NONE);
                    }
                }
                catch (NotFoundException)
                {
                    // folder is no longer accessible for the user - delete it
                    folderSyncResource.RemoveNoLongerVisibleFolder(registryEntry);
                }
            }
        }

        /// <summary>
        /// Returns false as soon as the folder belongs to a syncable collection; otherwise it
        /// checks the folder and all its server-side ancestors for sharing with the user.
        /// </summary>
        private bool IsFolderOnlyVisibleViaPublicCollection(string userId, Folder folderOnServer)
        {
            if (folderResource.IsPartOfSyncableCollection(userId, folderOnServer))
            {
                return false;
            }
            var folderAndParents = new System.Collections.Generic.List<Folder>() { folderOnServer };
            // Ancestors are fetched only when the server returned a non-empty path; a null result
            // from the folders call leaves just the folder itself in the list.
            if (folderOnServer.Path?.Any() ?? false)
            {
                var parentFolders = foldersRestClient.GetFolders(userId, path: folderOnServer.Path, options: FolderFields.GetDefaultWith(FolderOptionalFields.COLLECTION))?.Folders;
                if (parentFolders != null)
                {
                    folderAndParents.AddRange(parentFolders);
                }
            }
            // True when neither the folder nor any ancestor is shared with the user, so only
            // collection visibility remains.
            return !folderResource.IsAnyFolderSharedWithUser(folderAndParents, userId);
        }

        /// <summary>
        /// A folder already in the registry only gets its SHARED flag set. An unknown folder may be
        /// created under the tenant or trigger a parent resync.
        /// </summary>
        internal void HandleFolderShared(TimelineEntry entry, string userId)
        {
            var folderId = entry.GetStringDetail("folder");
            var folderInRegistry = registryPersistence.LoadFolderById(folderId);
            if (folderInRegistry == null)
            {
                // folder is not available locally
                // We need to check if sharing is something changed for us or not and check if our tenant is new.                
                // We have status TENANT_NEW when the user was not assigned to us before. This is only possible by sharing. We can then make folder visible again.
                var tenantEntry = registryPersistence.LoadTenantForUser(userId);
                // The folder is fetched with collection and path, because both guards below need
                // them to avoid creating a duplicate.
                var folderOnServer = folderRestClient.GetFolder(userId, folderId, FolderFields.GetDefaultWith(FolderOptionalFields.COLLECTION, FolderOptionalFields.PATH));

                // Direct creation under the tenant happens only for a newly assigned tenant or in
                // cloud view; otherwise the general new-parent handling runs.
                if (tenantEntry.Status.HasFlag(RegistryStatus.TENANT_NEW) || settingsResource.UseCloudView)
                {
                    if (folderOnServer.Collection != null && registryPersistence.LoadCollectionById(folderOnServer.Collection) != null)
                    {
                        // the sync event for the collection must have arrived earlier and the collection folder already exists in registry
                        logger.DebugFormat("Collection '{0}' for shared folder '{1}' exists locally. Not handling sharing event.", folderOnServer.Collection, folderOnServer.Id);
                        return;
                    }
                    // If any ancestor is already synced, the shared folder arrives through that
                    // ancestor, so creating it again here would duplicate it.
                    if ((folderOnServer.Path?.Any() ?? false) && AnyFolderExists(folderOnServer.Path))
                    {
                        // the sync event for a parent folder must have arrived earlier and the parent folder already exists in registry
                        logger.DebugFormat("A parent folder for shared folder '{0}' exists locally. Not handling sharing event.", folderOnServer.Id);
                        return;
                    }

                    CreateFolderLocally(tenantEntry, folderOnServer);
                }
                else
                {
                    folderSyncResource.HandleNewParentAvailable(userId, null);
                }
            }
            else if (!folderInRegistry.Status.HasFlag(RegistryStatus.SHARED))
            {
                registryPersistence.UpdateStatusById(folderInRegistry.Id, RegistryStatus.NONE, RegistryStatus.SHARED);
            }
        }

        /// <summary>
        /// Stops at the first ancestor id found in the registry; an empty list yields false.
        /// </summary>
        private bool AnyFolderExists(System.Collections.Generic.List<string> parents)
        {
            foreach(var parent in parents)
            {
                if (registryPersistence.LoadFolderById(parent) != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The folder entry must exist before the cloud-view parent handling runs, so that handling
        /// can see it.
        /// </summary>
        private void CreateFolderLocally(RegistryEntry tenantEntry, Folder folder)
        {
            CreateOrConnectFolder(folder, tenantEntry.Id);
            folderSyncResource.HandleNewParentAvailableForCloudView(tenantEntry, folder.Collection);

            if (tenantEntry.Status.HasFlag(RegistryStatus.TENANT_NEW))
            {
                // user now has access to tenant, clear status "TENANT_NEW"
                registryPersistence.UpdateStatusById(tenantEntry.Id, RegistryStatus.TENANT_NEW, RegistryStatus.NONE);
            }
        }

        /// <summary>
        /// update the view for the currently visible shared top level folders: add newly visible shared folders, remove newly unshared folders.
        /// </summary>
        /// <param name="timelineEntry"></param>
        /// <param name="userId"></param>
        public void UpdateSharedFolderAvailability(TimelineEntry timelineEntry, string userId)
        {
            // The folder query asks only for top-level shared folders; a missing list (failed or
            // empty response) changes nothing.
            var tenantEntry = registryPersistence.LoadTenantForUser(userId);
            // load top level shared folders
            var sharedTopLevelFolders = foldersRestClient.GetFolders(userId, null, null, null, null, null, true, true, FolderFields.GetDefaultWith(FolderOptionalFields.COLLECTION))?.Folders;
            if (sharedTopLevelFolders == null)
            {
                return;
            }
            var sharedTopLevelFolderIds = new System.Collections.Generic.HashSet<string>(sharedTopLevelFolders.Select(f => f.Id));

            // Additions run before removals; both work from the same server snapshot.
            AddNewlyVisibleFolders(userId, tenantEntry, sharedTopLevelFolders);
            RemoveNoLongerVisibleFolders(tenantEntry, sharedTopLevelFolderIds);
        }

        private void AddNewlyVisibleFolders(string userId, RegistryEntry tenantEntry, System.Collections.Generic.List<Folder> sharedTopLevelFolders)
        {
            // add newly visible folders
            foreach (var sharedFolder in sharedTopLevelFolders)
            {
                if (registryPersistence.LoadFolderById(sharedFolder.Id) == null)
                {
                    if (tenantEntry.Status.HasFlag(RegistryStatus.TENANT_NEW) || settingsResource.UseCloudView)
                    {
                        CreateFolderLocally(tenantEntry, sharedFolder);
                    }
                    else
                    {
                        folderSyncResource.HandleNewParentAvailable(userId, null);
                    }
                }
            }
        }

        private void RemoveNoLongerVisibleFolders(RegistryEntry tenantEntry, System.Collections.Generic.HashSet<string> sharedTopLevelFolderIds)
        {
            // remove no longer visible shared top level folders            
            foreach (var folder in registryPersistence.LoadByParentId(tenantEntry.Id, RegistryType.FOLDER).Where(e => e.BackendId != null && !sharedTopLevelFolderIds.Contains(e.BackendId)).ToList())
            {
                // Folders that are members of a collection are not removed here, they must be synced via the normal hierarchical means since collections will otherwise cause the folder to be fully deleted.
                if (folder.CollectionId == null)
                {
                    folderSyncResource.RemoveNoLongerVisibleFolder(folder);
                }
            }
        }

        public void HandleFolderCreated(TimelineEntry entry, string userId)
        {
            var folderId = entry.GetStringDetail("folder");
            var collectionId = entry.GetStringDetail("collection");
            var parentId = entry.GetStringDetail("parent");
            // A parent of null or "none" means the folder sits at collection root, so the
            // collection entry acts as parent.
            var parentEntry = GetParentEntry(parentId, collectionId);
            
            // Creation is skipped when the parent is missing or marked REMOVED locally, so no
            // folder is placed into a deleted parent.
            if (parentEntry != null && !parentEntry.ChangeType.HasFlag(RegistryChangeType.REMOVED))
            {
                // Outside cloud view, only folders under a synced path are created.
                if (settingsResource.UseCloudView || RegistryEntryUtils.IsSyncedPath(registryPersistence, parentEntry.FilePath))
                {
                    var folder = folderRestClient.GetFolder(userId, folderId, FolderFields.GetDefaultWith(FolderOptionalFields.COLLECTION));
                    CreateOrConnectFolder(folder, parentEntry.Id);
                }
            }
        }

        public void HandleFolderDeleted(TimelineEntry entry, string userId)
        {
            var folderId = entry.GetStringDetail("folder");
            var folderRegistry = registryPersistence.LoadFolderById(folderId);
            if (folderRegistry != null)
            {
                // An unknown folder is ignored, because there is nothing local to delete.
                fileSystemResource.DeleteFolder(folderRegistry, null, null, true);
            }
        }

        public void HandleFolderRenamed(TimelineEntry entry, string userId)
        {
            var folderId = entry.GetStringDetail("folder");
            var collectionId = entry.GetStringDetail("collection");
            var folderRegistries = registryPersistence.LoadByBackendId(folderId);
            var folderRegistry = folderRegistries.FirstOrDefault();
            if (folderRegistry != null)
            {
                var folder = folderRestClient.GetFolder(userId, folderId, FolderFields.DEFAULT);
                // Comparing names first means a rename already done locally produces no
                // file-system change.
                if (folder.Name != folderRegistry.FileName)
                {
                    fileSystemResource.RenameOrMergeFolder(folderRegistry, folder.Name);
                }
                else
                {
                    logger.DebugFormat("Folder {0} already has new name {1}.", folder.Id, folder.Name);
                }
            }
        }

        public void HandleFolderMoved(TimelineEntry entry, string userId)
        {
            var folderId = entry.GetStringDetail("folder");
            var parentId = entry.GetStringDetail("parent");
            var collectionId = entry.GetStringDetail("collection");
            var folderRegistry = registryPersistence.LoadFolderById(folderId);
            
            // A local move wins over the server move; the entry is left alone so the local change
            // can be uploaded.
            if (folderRegistry != null && folderRegistry.ChangeType.HasFlag(RegistryChangeType.MOVED))
            {
                logger.WarnFormat("Skipping folder '{0}' move to folder '{1}', as it has been moved locally.", folderRegistry.Id, parentId);
                return;
            }

            RegistryEntry targetParent;
            if (folderRegistry != null)
            {
                // Registry entry exists; move folder to new location or delete it
                targetParent = moveTargetResource.GetTargetFolderParentForMove(userId, folderId);
                // A null target means the folder has no valid place locally any more, so it is
                // deleted and only the old parent's status is refreshed.
                if (targetParent == null)
                {
                    // Folder has no valid target - so delete folder locally
                    fileSystemResource.DeleteFolder(folderRegistry, null, null, true);
                    syncStatusResource.UpdateSyncStatusByRegistryId(folderRegistry.ParentId);
                    return;
                }

                if (folderRegistry.ParentId != targetParent.Id)
                {
                    // Parent id and path are captured before the move, because MoveFolder changes
                    // the entry.
                    var originalParentId = folderRegistry.ParentId;
                    var originalParentPath = System.IO.Path.GetDirectoryName(folderRegistry.FilePath);
                    fileSystemResource.MoveFolder(folderRegistry, targetParent.Id, folderRegistry.FileName);
                    // Only update the sync status of the old and new parent folders (not the entire subtree as no files got moved!)
                    syncStatusResource.UpdateSyncStatusByRegistryId(originalParentId);
                    syncStatusResource.UpdateSyncStatusByEntityId(targetParent.EntityId);
                    CleanupObsoleteParents(originalParentId, originalParentPath);
                }
                else
                {
                    logger.DebugFormat("Folder '{0}' is already at the correct location.", folderId);
                }
            }
            else
            {
                // Registry entry does not exist; create folder if this folder is available to the user and its new parent folder is synced
                var targetParentId = parentId == "none" ? collectionId : parentId;
                var targetParentEntry = registryPersistence.LoadByBackendId(targetParentId).FirstOrDefault();
                if (moveTargetResource.IsValidMoveTarget(settingsResource.UseCloudView, targetParentEntry))
                {
                    Folder folder = folderRestClient.GetFolder(userId, folderId, FolderFields.GetDefaultWith(FolderOptionalFields.COLLECTION));
                    // The server is asked again so a move that has since been undone or overtaken
                    // does not create the folder in the wrong place. The && binds tighter than ||,
                    // so these are two alternative cases.
                    if (folder.Parent != "none" && folder.Parent == targetParentEntry.BackendId || folder.Parent == "none" && folder.Collection == targetParentEntry.CollectionId)
                    {
                        fileSystemResource.CreateFolder(folder, targetParentEntry.Id);
                    }
                    else
                    {
                        logger.DebugFormat("Folder '{0}' is no longer in folder '{1}'.", folderId, parentId);
                    }
                }
            }
        }

        /// <summary>
        /// Checks if previous parent is no longer synced as whole and still exists.
        /// Only then sync status needs to be updated for this path to present potentially new empty folders as not synced
        /// </summary>
        /// <param name="originalParentId">Previous parent ID a folder was moved from</param>
        /// <param name="originalParentPath">Previous file path of a folder that was moved</param>
        private void CleanupObsoleteParents(string originalParentId, string originalParentPath)
        {
            // Cloud view and fully synced paths skip this, because the walk over empty parents
            // applies only to partially synced trees.
            if (!RegistryEntryUtils.IsSyncedPath(registryPersistence, originalParentPath) && !settingsResource.UseCloudView)
            {
                // Ignore local parents - no way to optimize this - a full path-decent needs to be run
                SyncUtils.RemoveAllNotSyncedEmptyParents(registryPersistence, originalParentId);
            }
        }

        public RegistryEntry CreateOrConnectFolder(Folder folder, string parentId)
        {
            return fileSystemResource.CreateOrConnectFolder(folder, parentId);
        }

        private RegistryEntry GetParentEntry(string parent, string collection)
        {
            // A null or "none" parent resolves to the collection entry of type COLLECTION;
            // otherwise the folder entry is loaded.
            return (parent == null || parent == "none") ? registryPersistence.LoadByBackendId(collection, RegistryType.COLLECTION).FirstOrDefault() : registryPersistence.LoadFolderById(parent);
        }

    }
}
