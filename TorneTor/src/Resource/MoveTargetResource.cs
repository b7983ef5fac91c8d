/*
 * Resolves the local registry entry under which a moved folder, or the parent of a moved folder,
 * should appear. When that entry is missing locally, it creates the missing collection and folder
 * entries from server data. The two public resolvers first look the entry up in the registry. If
 * it is not there, they fetch the folder from the server, anchor it at the tenant, its collection
 * or its closest known ancestor, and create the missing ancestors top-down with CreateFolderEntry.
 * Each entry is created inside a transaction. Where no location can be resolved, or it fails the
 * sync and sharing checks, the result is null.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;
using Ninject;
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Resource
{
    public class MoveTargetResource
    {
        private readonly RegistryPersistence registryPersistence;
        private readonly SettingsResource settingsResource;
        private readonly ICollectionsRestClient collectionsRestClient;
        private readonly IFoldersRestClient foldersRestClient;
        private readonly IFolderRestClient folderRestClient;
        private readonly FolderResource folderResource;
        private readonly DbExecutor dbExecutor;

        private readonly ILog logger = LogManager.GetLogger(typeof(MoveTargetResource));

        /// <summary>
        /// Ninject supplies every collaborator through this constructor.
        /// </summary>
        [Inject]
        public MoveTargetResource(FolderResource folderResource,
                                  SettingsResource settingsResource,
                                  ICollectionsRestClient collectionsRestClient,
                                  IFoldersRestClient foldersRestClient,
                                  IFolderRestClient folderRestClient,
                                  RegistryPersistence registryPersistence,
                                  DbExecutor dbExecutor)
        {
            this.registryPersistence = registryPersistence;
            this.settingsResource = settingsResource;
            this.collectionsRestClient = collectionsRestClient;
            this.foldersRestClient = foldersRestClient;
            this.folderRestClient = folderRestClient;
            this.folderResource = folderResource;
            this.dbExecutor = dbExecutor;
        }

        /// <summary>
        /// Returns the target folder entry for a move or <c>null</c>
        /// If the target does not exist, it will be created (if it exists remotely).
        /// </summary>
        public RegistryEntry GetOrCreateTargetFolderForMove(string userId, string folderId)
        {
            // The setting is read once, so every check made during this call uses the same value.
            var useCloudView = settingsResource.UseCloudView;
            var newParentEntry = registryPersistence.LoadFolderById(folderId);
            // A folder already in the registry is only validated; nothing is created for it.
            if (newParentEntry != null)
            {
                return GetValidTargetOrNull(useCloudView, newParentEntry, folderId);
            }

            // The tenant entry is the root that created entries hang from. Without a tenant entry
            // for the user, nothing is created and the result is null.
            var tenantEntry = registryPersistence.LoadTenantForUser(userId);
            if (tenantEntry != null)
            {
                var folder = GetFolderOrNull(userId, folderId);
                if (folder != null)
                {
                    // The result is the deepest entry that exists after any missing collection and
                    // ancestor folders have been created.
                    var parentEntry = CreateMissingParentEntries(userId, tenantEntry, folder, useCloudView);
                    if (parentEntry != null)
                    {
                        // Because `|` binds tighter than `||`, this reads as: the parent is not a
                        // file entry, or (it is marked synced or Cloud View is on).
                        if (parentEntry.FileType != RegistryType.File || parentEntry.Status.HasFlag(RegistryStatus.FOLDERSYNCED) | useCloudView)
                        {
                            // The target gets its own entry under the resolved parent. It is
                            // flagged for initial sync when Cloud View is on or the parent is
                            // synced.
                            return CreateFolderEntry(parentEntry, folder, IsInitialSyncOfChildrenNeeded(useCloudView, parentEntry));
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// An existing entry is still accepted when it fails the sync-path check, provided the
        /// folder identified by folderId is synced or contains a synced folder.
        /// </summary>
        private RegistryEntry GetValidTargetOrNull(bool useCloudView, RegistryEntry newParentEntry, string folderId)
        {
            if (!IsValidMoveTarget(useCloudView, newParentEntry) && !ContainsSyncedFolder(folderId))
            {
                return null;
            }
            return newParentEntry;
        }

        /// <summary>
        /// Resolves the registry entry for the parent of the given folder, creating missing
        /// ancestor entries when it is not known locally.
        /// </summary>
        public RegistryEntry GetTargetFolderParentForMove(string userId, string folderId)
        {
            var folder = GetFolderOrNull(userId, folderId);
            if (folder == null)
            {
                return null;
            }

            var useCloudView = settingsResource.UseCloudView;
            // A Parent of "none" means the folder sits directly in its collection, so the
            // collection's backend id is looked up instead. Only the first matching entry is used.
            var entry = registryPersistence.LoadByBackendId(folder.Parent == "none" ? folder.Collection : folder.Parent).FirstOrDefault();
            if (entry != null)
            {
                return GetValidTargetOrNull(useCloudView, entry, folderId);
            }

            var tenantEntry = registryPersistence.LoadTenantForUser(userId);
            if (tenantEntry == null)
            {
                return null;
            }
            var parentEntry = CreateMissingParentEntries(userId, tenantEntry, folder, useCloudView);
            // Uses the same acceptance rule as GetOrCreateTargetFolderForMove: a non-file entry,
            // or a synced entry, or Cloud View.
            return parentEntry != null && (parentEntry.FileType != RegistryType.File || parentEntry.Status.HasFlag(RegistryStatus.FOLDERSYNCED) | useCloudView)
                ? parentEntry
                : null;
        }

        /// <summary>
        /// Returns null only when the server reports the folder as not found; any other exception
        /// propagates. The Path field is requested because the ancestor resolution below walks it.
        /// </summary>
        private Folder GetFolderOrNull(string userId, string folderId)
        {
            Folder folder = null;
            try
            {
                folder = folderRestClient.GetFolder(userId, folderId, FolderFields.GetDefaultWith(FolderOptionalFields.PermittedUsers, FolderOptionalFields.Path));
            }
            catch (NotFoundException)
            {
                logger.DebugFormat("Folder '{0}' cannot be found on server.", folderId);
            }

            return folder;
        }

        public bool IsValidMoveTarget(bool useCloudView, RegistryEntry targetEntry)
        {
            // A null entry is never valid. With Cloud View every entry is valid; otherwise the
            // entry's file path must be a synced path.
            return targetEntry != null && (useCloudView || RegistryEntryUtils.IsSyncedPath(registryPersistence, targetEntry.FilePath));
        }

        /// <summary>
        /// Retrieves the closest known parent from the registry and creates all missing parents below.
        /// </summary>
        /// <returns>
        /// The registry entry of the closest known parent after the missing parent folders were created,
        /// or <c>null</c> if no parent is known locally and none of the folders is shared with the user.
        /// </returns>
        private RegistryEntry CreateMissingParentEntries(string userId, RegistryEntry tenantEntry, Folder folder, bool useCloudView)
        {
            logger.DebugFormat("Resolving missing parents for folder '{0}' (Cloud View: {1}).", folder.Id, useCloudView);
            // The anchor starts at the tenant and is refined to the collection, then to the
            // nearest known ancestor folder.
            var closestKnownParent = tenantEntry;
            RegistryEntry collectionEntry = null;

            if (folder.Collection != null)
            {
                collectionEntry = GetOrCreateCollection(folder.Collection, userId, useCloudView, tenantEntry);
                if (collectionEntry != null)
                {
                    closestKnownParent = collectionEntry;
                }
            }

            // Path lists the ancestor ids from the top down, which is why the missing ones are
            // created in that order below.
            if (folder.Path?.Any() == true)
            {
                var closestKnownParentFolder = SyncUtils.FindClosestKnownParentFolder(registryPersistence, folder);
                if (closestKnownParentFolder != null)
                {
                    closestKnownParent = closestKnownParentFolder;
                }

                // When neither check passes, nothing is created and the collection or tenant
                // anchor found so far is returned.
                if (IsValidMoveTarget(useCloudView, closestKnownParent) || ContainsSyncedFolder(folder.Id))
                {
                    // Example: with Path [A, B, C] and B known locally, only C is fetched. With no
                    // known ancestor, A, B and C are all fetched.
                    var missingFolders = GetMissingParentFolders(userId, folder, GetMissingFolderIds(folder, closestKnownParentFolder));
                    // When no local folder or collection anchors the chain, at least one of the
                    // missing folders or the folder itself must be shared with the user.
                    if (closestKnownParentFolder == null && collectionEntry == null &&
                        !folderResource.IsAnyFolderSharedWithUser(Concat(missingFolders, folder), userId))
                    {
                        return null;
                    }
                    // The initial-sync decision is made once from the anchor and applied to every
                    // folder created in the chain.
                    closestKnownParent = CreateMissingParentFolders(closestKnownParent, missingFolders, IsInitialSyncOfChildrenNeeded(useCloudView, closestKnownParent));
                }
            }
            else if (collectionEntry == null && !folderResource.IsSharedWithUser(folder, userId))
            {
                return null;
            }

            return closestKnownParent;
        }

        /// <summary>
        /// <c>True</c> if Cloud View is used, the parent folder entry is marked as synced or its path is synced.
        /// </summary>
        private bool IsInitialSyncOfChildrenNeeded(bool useCloudView, RegistryEntry closestKnownParent)
        {
            return useCloudView || closestKnownParent.Status.HasFlag(RegistryStatus.FOLDERSYNCED) || RegistryEntryUtils.IsSyncedPath(registryPersistence, closestKnownParent.FilePath);
        }

        /// <summary>
        /// Returns <c>true</c> if a synced folder is within the local folder hierarchy of this folder, or if the folder itself is synced.
        /// </summary>
        private bool ContainsSyncedFolder(string id)
        {
            // A folder that is not in the registry counts as containing no synced folder.
            var folder = registryPersistence.LoadFolderById(id);
            if (folder != null)
            {
                return folder.Status.HasFlag(RegistryStatus.FOLDERSYNCED) || registryPersistence.ContainsSyncedFolder(folder.FilePath);
            }
            return false;
        }

        /// <summary>
        /// Places the target folder after its missing ancestors, so the sharing check covers the
        /// whole chain.
        /// </summary>
        private static IEnumerable<Folder> Concat(List<Folder> missingFolders, Folder folder)
        {
            return missingFolders.Concat(new[] { folder });
        }

        /// <summary>
        /// An existing collection entry is returned regardless of sync state. A new one is created
        /// only if the tenant is synced or Cloud View is on, and only if the server's collection
        /// passes CanBeSynced. Otherwise the result is null.
        /// </summary>
        public RegistryEntry GetOrCreateCollection(string collectionId, string userId, bool useCloudView, RegistryEntry tenantEntry)
        {
            var entry = registryPersistence.LoadCollectionById(collectionId);
            if (entry != null)
            {
                return entry;
            }
            if (tenantEntry.Status.HasFlag(RegistryStatus.FOLDERSYNCED) || useCloudView)
            {
                // A missing response or a missing collections list yields null rather than an
                // exception.
                var collection = collectionsRestClient.GetCollections(userId, new[] { collectionId }, false)?.Collections?.FirstOrDefault();
                if (collection != null && CollectionUtils.CanBeSynced(collection))
                {
                    return RegistryEntryUtils.CreateCollectionRegistryEntry(registryPersistence, collection, tenantEntry);
                }
            }

            return null;
        }

        /// <summary>
        /// Each created entry becomes the parent of the next, so the input must be ordered
        /// top-down. The deepest entry is returned, or the anchor unchanged when the list is empty.
        /// </summary>
        private RegistryEntry CreateMissingParentFolders(RegistryEntry closestKnownParent, IEnumerable<Folder> missingFolders, bool needsInitialSync)
        {
            foreach (var missingFolder in missingFolders)
            {
                closestKnownParent = CreateFolderEntry(closestKnownParent, missingFolder, needsInitialSync);
            }
            return closestKnownParent;
        }

        private RegistryEntry CreateFolderEntry(RegistryEntry parent, Folder folder, bool needsInitialSync)
        {
            // Use a transaction to check existing entry before creating it because of concurrent calls to this method.
            return dbExecutor.Transactional(() =>
            {
                // The lookup is repeated inside the transaction, so a concurrent creation is seen
                // before a duplicate is stored.
                var entry = registryPersistence.LoadFolderById(folder.Id);
                if (entry == null)
                {
                    entry = parent.CreateFolderEntry(folder);
                    if (needsInitialSync)
                    {
                        entry.Status |= RegistryStatus.INITIALSYNCNEEDED;
                    }
                    registryPersistence.StoreWithUniqueName(entry);
                }
                else
                {
                    // Another thread might have created the folder concurrently.
                    // Do not move the folder in this case.
                    if (entry.ParentId != parent.Id)
                    {
                        logger.WarnFormat("Folder {0} was created concurrently with a different parent. Aborting and waiting for retry.", entry.BackendId);
                        throw new TemporaryException("Folder was created at a different location");
                    }

                    // An existing entry may gain the initial-sync flag here but never loses it.
                    if (needsInitialSync && !entry.Status.HasFlag(RegistryStatus.INITIALSYNCNEEDED))
                    {
                        registryPersistence.UpdateStatusById(entry.Id, RegistryStatus.NONE, RegistryStatus.INITIALSYNCNEEDED);
                    }
                }
                return entry;
            });
        }

        /// <summary>
        /// Fetches all missing folders in one request. The results are then reordered to match
        /// missingFolderIds, because the server order is not relied on.
        /// </summary>
        private List<Folder> GetMissingParentFolders(string userId, Folder folder, IEnumerable<string> missingFolderIds)
        {
            if (!missingFolderIds.Any())
            {
                return new List<Folder>();
            }
            var folders = foldersRestClient.GetFolders(userId, null, null, null, null, missingFolderIds, false, false, FolderFields.GetDefaultWith(FolderOptionalFields.PermittedUsers))
                .Folders.ToDictionary(v => v.Id, v => v);
            return missingFolderIds.Select(f => folders[f]).ToList();
        }

        /// <summary>
        /// Returns the ids of the local folders that are missing and which are eligible to sync.
        /// </summary>
        /// <param name="folder">The target folder</param>
        /// <param name="ancestorFolder">The last know ancestor folder</param>
        private static List<string> GetMissingFolderIds(Folder folder, RegistryEntry ancestorFolder)
        {
            if (ancestorFolder == null)
            {
                return folder.Path;
            }
            // If the ancestor's id is not in Path, IndexOf returns -1 and Skip(0) keeps the whole
            // path. Example: Path [A, B, C] with ancestor A gives [B, C].
            return folder.Path.Skip(folder.Path.IndexOf(ancestorFolder.BackendId) + 1).ToList();
        }
    }
}
