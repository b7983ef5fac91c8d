using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Folders;
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Utils
{
    /// <summary>
    /// Registry work shared by syncing and unsyncing collections and folders. Callers run it
    /// inside their transaction and pass that transaction's persistence.
    /// </summary>
    public static class SyncUtils
    {
        /// <summary>
        /// Takes a collection or folder and everything below it out of sync; the entry itself
        /// stays. In cloud view the branch stays visible and the local copies of its documents are
        /// marked for removal (LocalCleanupService removes them). Without cloud view only synced
        /// content is kept locally, so everything below the entry leaves the registry and the data
        /// files of its documents are scheduled for deletion; documents that were changed locally
        /// and exist nowhere else go to lost and found.
        /// </summary>
        public static void UnsyncBranch(RegistryPersistence registryPersistence, RegistryEntry entry, bool useCloudView)
        {
            registryPersistence.UpdateStatusByPrefix(entry.FilePath, RegistryStatus.SYNCED, RegistryStatus.NONE);
            if (useCloudView)
            {
                registryPersistence.RemoveLocalCopyByPrefix(entry.FilePath);
                return;
            }

            registryPersistence.UpdateStatusByPrefix(entry.FilePath, RegistryStatus.NONE, RegistryStatus.Deleted);
            registryPersistence.UpdateStatusByPath(entry.FilePath, RegistryStatus.Deleted, RegistryStatus.NONE);
            LostFoundUtils.MoveUnsyncedDocumentsToLostFound(registryPersistence, entry.FilePath, RegistryStatus.Deleted);
            registryPersistence.ScheduleDocumentsForDeletionByStatus(RegistryStatus.Deleted);
            registryPersistence.DeleteByStatus(RegistryStatus.Deleted);
        }

        /// <summary>
        /// Walks up from the entry and removes each folder or collection that is not synced, not
        /// inside a synced path and has no children left: outside cloud view such folders exist
        /// only to hold a synced folder below them. Local folders not yet on the server are kept.
        /// </summary>
        public static void RemoveAllNotSyncedEmptyParents(RegistryPersistence registryPersistence, string parentId)
        {
            var entry = parentId != null ? registryPersistence.LoadById(parentId) : null;
            while (entry != null
                && (entry.FileType == RegistryType.FOLDER || entry.FileType == RegistryType.COLLECTION)
                && entry.BackendId != null
                && !RegistryEntryUtils.IsSyncedPath(registryPersistence, entry.FilePath)
                && !registryPersistence.HasChildren(entry.Id))
            {
                registryPersistence.DeleteRegistry(entry.Id);
                ExplorerUtils.NotifyDirectoryRemoved(entry.FilePath);
                entry = entry.ParentId != null ? registryPersistence.LoadById(entry.ParentId) : null;
            }
        }

        /// <summary>
        /// The entry a folder hangs under when none of its parents is known: its collection, stored
        /// first if needed, when the collection is among the required ones; else the tenant.
        /// </summary>
        public static RegistryEntry GetOrCreateSyncRootEntry(RegistryPersistence registryPersistence,
            Dictionary<string, Collection> requiredCollections, RegistryEntry tenantEntry, Folder folder)
        {
            if (folder.Collection != null && requiredCollections.TryGetValue(folder.Collection, out var collection))
            {
                return registryPersistence.LoadCollectionById(collection.Id)
                    ?? RegistryEntryUtils.CreateCollectionRegistryEntry(registryPersistence, collection, tenantEntry);
            }
            return tenantEntry;
        }

        /// <summary>
        /// The nearest ancestor of the folder (Path runs from the top down) that has a local entry,
        /// or null.
        /// </summary>
        public static RegistryEntry FindClosestKnownParentFolder(RegistryPersistence registryPersistence, Folder folder)
        {
            foreach (var folderId in Enumerable.Reverse(folder.Path ?? new List<string>()))
            {
                var parentEntry = registryPersistence.LoadFolderById(folderId);
                if (parentEntry != null)
                {
                    return parentEntry;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the folder's parent chain from its sync root down and returns the entry the
        /// folder goes under. Ancestors with a local entry are used as they are; the others are
        /// created when they are among the required (visible) folders and skipped when not.
        /// </summary>
        public static RegistryEntry CreateAllVisibleParentFolders(RegistryPersistence registryPersistence,
            Dictionary<string, Folder> requiredParentFolders, Dictionary<string, Collection> requiredCollections,
            RegistryEntry tenantEntry, Folder folder)
        {
            var parentEntry = GetOrCreateSyncRootEntry(registryPersistence, requiredCollections, tenantEntry, folder);
            foreach (var folderId in folder.Path ?? new List<string>())
            {
                var existingEntry = registryPersistence.LoadFolderById(folderId);
                if (existingEntry != null)
                {
                    parentEntry = existingEntry;
                }
                else if (requiredParentFolders.TryGetValue(folderId, out var parentFolder))
                {
                    var folderEntry = RegistryEntryUtils.CreateFolderEntry(parentEntry, parentFolder);
                    registryPersistence.StoreWithUniqueName(folderEntry);
                    parentEntry = folderEntry;
                }
            }
            return parentEntry;
        }
    }
}
