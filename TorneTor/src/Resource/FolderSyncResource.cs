/*
 * Keeps a user's local registry of folders in step with the server's folder and collection data.
 * Shared folders that the server shows outside any collection the user joined or owns are added or
 * moved under the user's tenant entry. When a collection becomes a new parent, registered folders
 * are moved under parents built from each folder's server-side Path. Server data is fetched
 * through the REST clients outside any dbExecutor transaction, registry writes run inside one, and
 * sync-status overlays are refreshed after it commits. Syncing and unsyncing change status flags
 * on whole subtrees by file-path prefix.
 */
using System.Collections.Generic;
using System.Linq;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using Ninject;

namespace TorneTor.Resource
{
	public class FolderSyncResource
	{
		private readonly IFoldersRestClient foldersRestClient;
		private readonly ICollectionsRestClient collectionsRestClient;
		private readonly FileSystemResource fileSystemResource;
		private readonly RegistryPersistence registryPersistence;
		private readonly SyncStatusResource syncStatusResource;
		private readonly UserResource userResource;
		private readonly SettingsResource settingsResource;
		/// <summary>
		/// Each server fetch in this class happens outside any Transactional block; only registry
		/// and file-system work runs inside one.
		/// </summary>
		private readonly DbExecutor dbExecutor;

		[Inject]
		public FolderSyncResource(IFoldersRestClient foldersRestClient, ICollectionsRestClient collectionsRestClient,
			FileSystemResource fileSystemResource, RegistryPersistence registryPersistence,
			SyncStatusResource syncStatusResource, UserResource userResource, SettingsResource settingsResource,
			DbExecutor dbExecutor)
		{
			this.foldersRestClient = foldersRestClient;
			this.collectionsRestClient = collectionsRestClient;
			this.fileSystemResource = fileSystemResource;
			this.registryPersistence = registryPersistence;
			this.syncStatusResource = syncStatusResource;
			this.userResource = userResource;
			this.settingsResource = settingsResource;
			this.dbExecutor = dbExecutor;
		}

		/// <summary>
		/// Works out the server's shared folders that have no local record under this tenant's
		/// backend id. A registry entry that already holds such a backend id is moved under the
		/// tenant and takes the server name; otherwise a new entry is created. This runs without a
		/// transaction.
		/// </summary>
		public void AddUpdatedSharedFoldersToTenant(RegistryEntry tenantEntry)
		{
			IEnumerable<Folder> sharedFoldersToAdd = GetSharedFoldersToAdd(tenantEntry);
			foreach (var sharedFolder in sharedFoldersToAdd)
			{
				// Several entries may share a backend id; only the first one is moved.
				var addedSharedFolder = registryPersistence.LoadByBackendId(sharedFolder.Id).FirstOrDefault();
				if (addedSharedFolder != null)
				{
					fileSystemResource.MoveFolder(addedSharedFolder, tenantEntry.Id, sharedFolder.Name);
				}
				else
				{
					addedSharedFolder = fileSystemResource.CreateFolder(sharedFolder, tenantEntry.Id);
				}
				if (tenantEntry.Status.HasFlag(RegistryStatus.CloudViewActive) && !addedSharedFolder.Status.HasFlag(RegistryStatus.CloudViewActive))
				{
					// The UpdateStatus calls take the flags to clear first and the flags to set
					// second, so this only sets CloudViewActive, copying the tenant's cloud-view
					// state onto the folder.
					registryPersistence.UpdateStatusById(addedSharedFolder.Id, RegistryStatus.None, RegistryStatus.CloudViewActive);
				}
			}
		}

		/// <summary>
		/// Finds local shared folders that the server no longer counts as shared, for example
		/// because they now sit in a joined collection, and moves them under their new parents.
		/// Passing true marks any parent folders created on the way as Synced.
		/// </summary>
		public void HandleNewParentAvailableForCloudView(RegistryEntry tenantEntry, string collectionId)
		{
			var removedSharedFolders = GetSharedFoldersToRemove(tenantEntry).ToList();

			if (!removedSharedFolders.Any())
			{
				return;
			}
			UpdateParentsForFolderIds(tenantEntry, collectionId, removedSharedFolders, true);
		}

		/// <summary>
		/// Set difference, server minus local: with local ids {A} and server folders {A, B}, only B
		/// is returned. The filter is lazy, but the REST call has already run.
		/// </summary>
		private IEnumerable<Folder> GetSharedFoldersToAdd(RegistryEntry tenantEntry)
		{
			var localSharedFolderIds = new HashSet<string>(registryPersistence.GetSharedFolderBackendIds(tenantEntry.BackendId));
			var folderContainer = GetEffectiveSharedFoldersOnServer(tenantEntry);
			return folderContainer.Where(f =>
									{
										return !localSharedFolderIds.Contains(f.Id);
									});
		}

		/// <summary>
		/// Set difference, local minus server: with local ids {A, B} and server ids {B}, A is
		/// returned. If there are no local ids, it returns early and never calls the server.
		/// </summary>
		private IEnumerable<string> GetSharedFoldersToRemove(RegistryEntry tenantEntry)
		{
			var localSharedFolderIds = registryPersistence.GetSharedFolderBackendIds(tenantEntry.BackendId);
			if (!localSharedFolderIds.Any())
			{
				return new string[] { };
			}

			var folderContainer = GetEffectiveSharedFoldersOnServer(tenantEntry);
			var effectiveSharedFolderIds = new HashSet<string>(folderContainer.Select(f => f.Id));

			return localSharedFolderIds.Where(f =>
									{
										return !effectiveSharedFolderIds.Contains(f);
									});
		}

		/// <summary>
		/// Keeps a server folder only when it has no collection or its collection is not among
		/// those the user joined or owns.
		/// </summary>
		private IEnumerable<Folder> GetEffectiveSharedFoldersOnServer(RegistryEntry tenantEntry)
		{
			var joinedCollectionsAndOwned = collectionsRestClient.GetCollectionIds(tenantEntry.UserId, false);
			var joinedOrOwnedCollectionIds = new HashSet<string>(joinedCollectionsAndOwned);
			var folderContainer = foldersRestClient.GetFolders(tenantEntry.UserId, null, null, null, null, null, true, true,
				FolderFields.GetDefaultWith(FolderOptionalFields.Path));
			return (folderContainer.Folders ?? new List<Folder>())
				.Where(f =>
				{
					return IsVisibleViaCollection(f, joinedOrOwnedCollectionIds);
				});
		}

		/// <summary>
		/// A folder whose collection is "c1" is hidden when "c1" is in the set; a folder with a
		/// null collection always passes.
		/// </summary>
		private static bool IsVisibleViaCollection(Folder f, IEnumerable<string> joinedOrOwnedCollectionIds)
		{
			return (f.Collection == null) || !joinedOrOwnedCollectionIds.Contains(f.Collection);
		}

		/// <summary>
		/// Moves every direct Dir child of the user's tenant entry under its new parents, without
		/// marking created parents as Synced. It does nothing if the user has no tenant entry.
		/// </summary>
		public void HandleNewParentAvailable(string userId, string collectionId)
		{
			var tenantEntry = registryPersistence.LoadTenantForUser(userId);
			if (tenantEntry == null)
				return;
			var folderIdsToAdd = registryPersistence.LoadByParentId(tenantEntry.Id, RegistryType.Dir)
						.Select(f => f.BackendId).ToList();
			UpdateParentsForFolderIds(tenantEntry, collectionId, folderIdsToAdd, false);
		}

		/// <summary>
		/// Loads the folders with Path and Users, then their parent folders and collections, all
		/// before the transaction. The entity ids filled in by the out parameter are used for
		/// overlay refresh only after the transaction has run.
		/// </summary>
		private void UpdateParentsForFolderIds(RegistryEntry tenantEntry, string collectionId, IEnumerable<string> syncedFolders, bool syncPath)
		{
		    if (!syncedFolders.Any())
		    {
		        return;
		    }
            var folderContainer = foldersRestClient.GetFolders(tenantEntry.UserId,
		        collectionId,
		        null, null, null,
		        syncedFolders,
		        FolderFields.GetDefaultWith(FolderOptionalFields.Path, FolderOptionalFields.Users));

		    var foldersWithPath = folderContainer.Folders ?? new List<Folder>();
			var requiredParentFolders = GetAllParentFolders(tenantEntry.UserId, foldersWithPath);
			var requiredCollections = GetAllCollectionsForFolders(tenantEntry.UserId, foldersWithPath);

		    List<string> updateIconOverlaysForEntities = null;
		    dbExecutor.Transactional(() =>
            {
                MoveSharedFoldersToNewParents(tenantEntry, registryPersistence, foldersWithPath, requiredParentFolders,
                    requiredCollections, syncPath, out updateIconOverlaysForEntities);
            });
            syncStatusResource.UpdateSyncStatusByEntityIds(updateIconOverlaysForEntities);
        }

        /// <summary>
        /// For each folder that has an entry, newParent starts as the sync root for the folder's
        /// collection and oldParent starts as the folder itself; oldParent is the entry that gets
        /// moved. Example: with Path [P1, P2], where only P1 is registered, newParent becomes P1, a
        /// P2 entry is created under P1, and the folder is moved under P2.
        /// </summary>
        private void MoveSharedFoldersToNewParents(RegistryEntry tenantEntry, RegistryPersistence _registryPersistence,
			List<Folder> foldersWithPath, Dictionary<string, Folder> requiredParentFolders,
			Dictionary<string, Collection> requiredCollections, bool syncPath, out List<string> updateIconOverlaysForEntities)
		{
			updateIconOverlaysForEntities = new List<string>();
			foreach (Folder folder in foldersWithPath)
			{
				RegistryEntry existingFolder = _registryPersistence.LoadFolderById(folder.Id);
				if (existingFolder == null)
				{
					// Folders with no local entry are skipped, not created.
					continue;
				}

				RegistryEntry oldParent = existingFolder;
				RegistryEntry newParent = SyncUtils.GetOrCreateSyncRootEntry(_registryPersistence,
					requiredCollections, tenantEntry, folder);

				// With a null or empty Path, the folder goes straight under the sync root.
				if ((folder.Path != null) && folder.Path.Any())
				{
					var existingParents = new HashSet<string>();
					// Walks the leading run of Path ids that are already registered; the last of
					// them becomes the new parent, and the walk stops at the first id that is
					// missing.
					foreach (string folderId in folder.Path)
					{
						RegistryEntry existingParentFolder = _registryPersistence.LoadFolderById(folderId);
						if (existingParentFolder == null)
						{
							break;
						}
						existingParents.Add(folderId);
						newParent = existingParentFolder;
					}

					// Resumes at the first missing id. A registered id found further on becomes
					// the entry to move; each missing id before it is created under the previous
					// one.
					foreach (string parentFolderId in folder.Path.SkipWhile(id => existingParents.Contains(id)))
					{
						RegistryEntry registryEntry = _registryPersistence.LoadFolderById(parentFolderId);
						if (registryEntry != null)
						{
							oldParent = registryEntry;
							break;
						}
						// Each missing Path id must be a key in requiredParentFolders, or the
						// dictionary indexer throws.
						newParent = RegistryEntryUtils.CreateFolderEntry(newParent, requiredParentFolders[parentFolderId]);
						if (syncPath)
						{
							newParent.Status |= RegistryStatus.Synced;
						}
						_registryPersistence.StoreWithUniqueName(newParent);
					}
				}

				// Moves only when the entry is not already under the computed parent, and records
				// that parent's entity for the overlay refresh.
				if (newParent.Id != oldParent.ParentId)
				{
					fileSystemResource.MoveFolder(_registryPersistence, oldParent, newParent, folder.Name);
					updateIconOverlaysForEntities.Add(newParent.EntityId);
				}
			}
		}

		/// <summary>
		/// Fetches the ids of the top-most folders in the collection; a null result means nothing
		/// is changed. Inside one transaction, CloudViewActive is cleared by rootPath. Then each of
		/// those folders found under rootPath is moved to the tenant under its current file name,
		/// and any that is not CloudViewActive is unsynced first.
		/// </summary>
		public void MoveSyncedFoldersToTenant(string rootPath, string collectionId, RegistryEntry tenantEntry)
		{
			var topMostShredFolderIds = foldersRestClient.GetFolders(tenantEntry.UserId, collectionId, null, null, null, null, true, true, FolderFields.ID);

			if (topMostShredFolderIds != null)
			{
                dbExecutor.Transactional(() =>
                {
                    registryPersistence.UpdateStatusByPath(rootPath, RegistryStatus.CloudViewActive, RegistryStatus.None);
                    foreach (var deletedTopMostSharedFolder in topMostShredFolderIds.Folders ?? new List<Folder>())
                    {
                        var registryEntry = registryPersistence.LoadByBackendIdAndDirectoryPrefix(deletedTopMostSharedFolder.Id, rootPath);
                        if (registryEntry != null)
                        {
                            if (!registryEntry.Status.HasFlag(RegistryStatus.CloudViewActive))
                            {
                                SyncUtils.UnsyncBranch(registryPersistence, registryEntry, false);
                            }
                            fileSystemResource.MoveFolder(registryPersistence, registryEntry, tenantEntry, registryEntry.FileName);
                        }
                    }
                });
			}
		}

		/// <summary>
		/// Works in two phases. Folders already registered are synced in place in one transaction;
		/// the remaining ids are fetched from the server with their parents and collections and
		/// created in a second transaction. The user is synced at the end in every case, even when
		/// the list is empty.
		/// </summary>
		public void SyncFolders(UserData user, IEnumerable<string> folders)
		{
			List<string> notExistingFolders = new List<string>();
		    dbExecutor.Transactional(() =>
            {
                foreach (string folderId in folders)
                {
                    RegistryEntry registryEntry = registryPersistence.LoadFolderById(folderId);
                    if (registryEntry != null)
                    {
                        SyncFolder(registryPersistence, registryEntry);
                    }
                    else
                    {
                        notExistingFolders.Add(folderId);
                    }
                }
            });

			if (notExistingFolders.Any())
			{
				var folderContainer = foldersRestClient.GetFolders(user.Id, null, null, null, null, notExistingFolders, false, false,
					FolderFields.GetDefaultWith(FolderOptionalFields.Path, FolderOptionalFields.Users));

				List<Folder> foldersWithPath = folderContainer.Folders ?? new List<Folder>();
				Dictionary<string, Folder> requiredParentFolders = GetAllParentFolders(user.Id, foldersWithPath);
				Dictionary<string, Collection> requiredCollections = GetAllCollectionsForFolders(user.Id, foldersWithPath);

				dbExecutor.Transactional(() =>
				{
					SyncFolders(registryPersistence, user, requiredParentFolders, requiredCollections, foldersWithPath);
				});

			}
			userResource.SyncUser(user.Id);
		}

		/// <summary>
		/// Gathers the distinct ids from every folder's Path and loads them in one request. For
		/// example, paths [A, B] and [A, C] request A, B and C. The result is keyed by folder id,
		/// and it is empty when there are no ids or the response has no folders.
		/// </summary>
		private Dictionary<string, Folder> GetAllParentFolders(string userId, List<Folder> foldersWithPath)
		{
			IEnumerable<string> parentIdsToLoad = foldersWithPath.SelectMany(f => f.Path ?? Enumerable.Empty<string>()).Distinct();

			if (!parentIdsToLoad.Any())
			{
				return new Dictionary<string, Folder>();
			}
			var folderContainer = foldersRestClient.GetFolders(userId, null, null, null, null, parentIdsToLoad, false, false,
				FolderFields.GetDefaultWith(FolderOptionalFields.Path));
			return folderContainer.Folders?.ToDictionary(f => f.Id) ?? new Dictionary<string, Folder>();
		}

		/// <summary>
		/// Loads the distinct collections of the given folders and keeps only those that
		/// CollectionUtils.CanBeSynced accepts, keyed by id. A null response or an empty result
		/// gives an empty dictionary.
		/// </summary>
		private Dictionary<string, Collection> GetAllCollectionsForFolders(string userId, List<Folder> folders)
		{
			IEnumerable<string> collections = folders.Where(f => f.Collection != null).Select(f => f.Collection)
													.Distinct();

			if (!collections.Any())
			{
				return new Dictionary<string, Collection>();
			}

			CollectionsResults collectionsResponse = collectionsRestClient.GetCollections(userId, collections, false);

			return collectionsResponse?.Collections?.Where(CollectionUtils.CanBeSynced)?.ToDictionary(c => c.Id) ?? new Dictionary<string, Collection>();
		}

		private static void SyncFolders(RegistryPersistence _registryPersistence, UserData user,
			Dictionary<string, Folder> requiredParentFolders, Dictionary<string, Collection> requiredCollections,
			List<Folder> foldersWithPath)
		{
            var tenantEntry = _registryPersistence.LoadTenantForUser(user.Id);
            // Sorting by Path length, with a missing Path counted as 0, handles shallower folders
            // before deeper ones.
            foreach (var folder in foldersWithPath.OrderBy(f => f.Path?.Count ?? 0))
			{
				RegistryEntry parentEntry = SyncUtils.CreateAllVisibleParentFolders(_registryPersistence,
					requiredParentFolders, requiredCollections, tenantEntry, folder);
				var folderEntry = RegistryEntryUtils.CreateFolderEntry(parentEntry, folder);

				// New entries get the same flags that SyncFolder sets on folders that are already
				// registered.
				folderEntry.Status |= RegistryStatus.Synced | RegistryStatus.CloudViewActive | RegistryStatus.PendingInitialSync;
				_registryPersistence.StoreWithUniqueName(folderEntry);
			}
		}

		/// <summary>
		/// Clears pending delete or sync flags for the whole subtree, then marks the folder itself
		/// synced, in cloud view and due for its initial sync, sets the subtree overlay to syncing and
		/// refreshes status.
		/// </summary>
		public void SyncFolder(RegistryPersistence _registryPersistence, RegistryEntry folderEntry)
		{
			_registryPersistence.UpdateStatusByPrefix(folderEntry.FilePath, RegistryStatus.ShouldDelete | RegistryStatus.ShouldSync, RegistryStatus.None);
			_registryPersistence.UpdateStatusById(folderEntry.Id, RegistryStatus.None, RegistryStatus.Synced | RegistryStatus.CloudViewActive | RegistryStatus.PendingInitialSync);
			_registryPersistence.UpdateIconOverlayStatusByPrefix(folderEntry.FilePath, IconStatus.Syncing);
			// When called from SyncFolders, this refresh runs inside that method's transaction.
			syncStatusResource.UpdateSyncStatusByEntityId(folderEntry.EntityId);
		}

		/// <summary>
		/// Does nothing for null entries or for entries that are not directories. The status
		/// refresh targets the parent, and the user is unsynced once no CloudViewActive entry is
		/// left for them.
		/// </summary>
		internal void UnsyncFolder(RegistryEntry entry)
		{
			if (entry?.FileType == RegistryType.Dir)
			{
				dbExecutor.Transactional (() =>
				{
					SyncUtils.UnsyncBranch(registryPersistence, entry, settingsResource.UseCloudView);
				});
				syncStatusResource.UpdateSyncStatusByRegistryId(entry.ParentId);
				if (!IsStillSyncing(entry.UserId))
				{
					userResource.UnSyncUser(entry.UserId);
				}
			}
		}

		/// <summary>
		/// In cloud view, whether set on the tenant or in settings, clears NoLongerVisible on the
		/// folder and re-adds shared folders to the tenant. Otherwise it moves the collection's
		/// top-most folders out to the tenant. In both cases the folder is then deleted.
		/// </summary>
		internal void RemoveNoLongerVisibleFolder(RegistryEntry folder)
		{
			var tenantEntry = registryPersistence.LoadTenantForUser(folder.UserId);
			if (tenantEntry.Status.HasFlag(RegistryStatus.CloudViewActive) || settingsResource.UseCloudView)
			{
				registryPersistence.UpdateStatusById(folder.Id, RegistryStatus.NoLongerVisible, RegistryStatus.None);
				AddUpdatedSharedFoldersToTenant(tenantEntry);
			}
			else
			{
				MoveSyncedFoldersToTenant(folder.FilePath, folder.CollectionId, tenantEntry);
			}
			fileSystemResource.DeleteFolder(folder, null, null,true);
		}

		/// <summary>
		/// True while at least one of the user's entries still has CloudViewActive.
		/// </summary>
		private bool IsStillSyncing(string userId)
		{
			var syncedFolders = registryPersistence.LoadBackendIdsByUserIdAndStatus(userId, RegistryStatus.CloudViewActive);
			return syncedFolders.Any();
		}
	}
}
