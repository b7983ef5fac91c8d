/*
 * Keeps the local registry and database in step with the backend's tenants, collections and
 * folders. UpdateTenantData fetches a login's tenants, keeps the syncable ones, stores the missing
 * registry entry, user, token and tenant row for each, renames tenant directories whose server
 * name changed, and then marks the default user. The listing methods ask the REST clients first
 * and fall back to registry rows when the server cannot be reached. Cloud view is switched on or
 * off by flipping the UseCloudView setting and the tenants' registry status between normal and
 * cloud in one transaction, and then remounting the virtual file system. Sync and unsync requests
 * are handed to the collection, folder and user resources.
 */
using TorneTor.Utils;
using TorneTor.Model.Registry;
using TorneTor.Model.Collection;
using TorneTor.Model.Folder;

using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.Db;

using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.User;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Exceptions;

using TorneTor.FileSystem;
using TorneTor.FileSystem.Util;

using System;
using System.Linq;
using System.Collections.Generic;
using log4net;
using Ninject;
using System.IO;

namespace TorneTor.Resource
{
    public class SyncResource
    {
		private readonly CollectionSyncResource collectionSyncResource;
		private readonly FolderSyncResource folderSyncResource;

		private readonly UserPersistence userPersistence;
		private readonly RegistryPersistence registryPersistence;
        
        private readonly ITenantsRestClient tenantsRestClient;
        private readonly IFoldersRestClient foldersRestClient;
        private readonly ICollectionsRestClient collectionsRestClient;
		private readonly ICollectionRestClient collectionRestClient;

		private readonly OAuthResource oAuthResource;
		private readonly UserResource userResource;
		private readonly SettingsResource settingsResource;
		private readonly MountResource mountResource;
		private readonly DbExecutor dbExecutor;

		private ILog logger = LogManager.GetLogger(typeof(SyncResource));

		/// <summary>
		/// Ninject supplies every dependency, and the constructor only stores them.
		/// </summary>
		[Inject]
        public SyncResource(CollectionSyncResource collectionSyncResource,
                            FolderSyncResource folderSyncResource,
                            MountResource mountResource,
                            OAuthResource oAuthResource,
                            UserPersistence userPersistence,
                            RegistryPersistence registryPersistence,
                            UserResource userResource,
                            SettingsResource settingsResource,
                            IFoldersRestClient foldersRestClient,
                            ITenantsRestClient tenantsRestClient,
                            ICollectionsRestClient collectionsRestClient,
                            ICollectionRestClient collectionRestClient,
                            DbExecutor dbExecutor)
        {
			this.collectionSyncResource = collectionSyncResource;
			this.folderSyncResource = folderSyncResource;
			this.userPersistence = userPersistence;
			this.registryPersistence = registryPersistence;
			this.foldersRestClient = foldersRestClient;
			this.tenantsRestClient = tenantsRestClient;
			this.collectionsRestClient = collectionsRestClient;
			this.collectionRestClient = collectionRestClient;
			this.oAuthResource = oAuthResource;
			this.userResource = userResource;
			this.settingsResource = settingsResource;
			this.mountResource = mountResource;
			this.dbExecutor = dbExecutor;
		}

		public void ActivateCloudView()
		{
			// The flag check, the per-user status updates and the flag change share one
			// transaction, so UseCloudView becomes true only together with the users' registry
			// updates. When cloud view is already on, the database part does nothing.
			dbExecutor.Transactional(() =>
			{
				if(!settingsResource.UseCloudView)
				{
					// Only users whose Status is exactly "active" are switched. Other users are
					// switched later by StoreUserDataIfNeeded only if they are newly stored.
					foreach (UserData user in userPersistence.LoadAllUsers().Where(u => u.Status == "active"))
					{
						InitCloudViewForUser(userPersistence, registryPersistence, user);
					}
					settingsResource.UseCloudView = true;
				}
			});
			// The remount runs after the transaction and on every call, even when cloud view was
			// already active.
			mountResource.RemountVFS();
		}

		private void NotifyExplorerTenantDirectoriesUpdated()
		{
			// ToList reads all tenant entries before any Explorer notification is sent.
			foreach (var tenant in registryPersistence.LoadTenants().ToList())
			{
				ExplorerUtils.NotifyDirectoryContentUpdated(tenant.FilePath);
			}
		}

		/// <summary>
		/// Takes the persistence objects as parameters so it can run with the transaction-scoped
		/// instances passed in from EnsureAllDataAvailable as well as with the injected ones. It
		/// sets the timeline id, then moves the user's tenant entry from normal to cloud status.
		/// </summary>
		private void InitCloudViewForUser(UserPersistence _userPersistence, RegistryPersistence _registryPersistence, UserData user)
		{
			logger.DebugFormat("Activating cloud view for user '{0}'.", user.Id);
			userResource.InitTimelineId(_userPersistence, user);
			_registryPersistence.UpdateStatusByBackendId(user.TenantId, RegistryStatus.normal, RegistryStatus.cloud);
		}

		public void UpdateTenantData()
		{
			// When no OAuth info is found for a login, GetDefaultUserOAuthInfo yields null and the
			// overload returns without doing anything.
			foreach (var login in userPersistence.GetEmailAddresses())
			{
				UpdateTenantData(GetDefaultUserOAuthInfo(login));
			}
		}

		/// <summary>
		/// Only NotConnectedException triggers the registry fallback. Any other error from the
		/// server call reaches the caller.
		/// </summary>
		public IEnumerable<IFolderBaseData> GetAllSubfolders(string userId, string collectionId, string folderId)
		{
			try
			{
				return GetSubFoldersFromServer(userId, collectionId, folderId);
			}
			catch (NotConnectedException)
			{
				return GetSubFoldersFromDb(collectionId, folderId);
			}
		}

		private IEnumerable<IFolderBaseData> GetSubFoldersFromServer(string userId, string collectionId, string folderId)
		{
			return foldersRestClient.GetFolders(userId: userId, collectionId: collectionId, folderId: folderId,
				fields: FolderFields.GetDefaultWith(FolderOptionalFields.collection, FolderOptionalFields.subfolders)).Folders;
		}

		private IEnumerable<IFolderBaseData> GetSubFoldersFromDb(string collectionId, string folderId)
		{
			// A folderId of "none" or null means the collection itself is the parent. The lookup
			// turns the id into the registry's own entry Id, which LoadByParentId expects.
			string parentId = ((folderId == "none" || folderId == null) ? registryPersistence.LoadCollectionById(collectionId).Id : registryPersistence.LoadFolderById(folderId).Id);
			// Ids of child folder entries that have folders below them, kept in a set so that each
			// HasSubfolders check is a single lookup.
			HashSet<string> entryIdsWithFolders = new HashSet<string>(registryPersistence.GetChildEntryIdsWithSubfolders(parentId, RegistryType.folder));
			// BackendId is exposed as Id, so offline results carry the same ids as server results
			// and can be passed back to the server calls.
			return registryPersistence.LoadByParentId(parentId, RegistryType.folder).Select(f => new OfflineFolderData
			{
				Name = f.FileName,
				Id = f.BackendId,
				Shared = f.Status.HasFlag(RegistryStatus.shared),
				Collection = f.CollectionId,
				HasSubfolders = entryIdsWithFolders.Contains(f.Id)
			});
		}

		/// <summary>
		/// Same fallback rule as GetAllSubfolders: only NotConnectedException switches to registry
		/// data.
		/// </summary>
		public IEnumerable<CollectionBaseData> GetAllCollections(string userId)
		{
			try
			{
				return LoadCollectionsFromServer(userId);
			}
			catch (NotConnectedException)
			{
				return LoadCollectionsFromDb(userId);
			}
		}

		private IEnumerable<CollectionBaseData> LoadCollectionsFromDb(string userId)
		{
			RegistryEntry tenant = registryPersistence.LoadTenantForUser(userId);
			// HasFolders is true for a collection whose registry Id is in this set of the tenant's
			// collection entries that have child folders.
			HashSet<string> entryIdsWithFolders = new HashSet<string>(registryPersistence.GetChildEntryIdsWithSubfolders(tenant.Id, RegistryType.collection));
			// Unlike LoadCollectionsFromServer, the offline path does not filter out intelligent
			// collections.
			return registryPersistence.LoadByUserIdRegistryType(userId, RegistryType.collection)
				.Select(c => new OfflineCollectionData
				{
					Id = c.BackendId,
					Name = c.FileName,
					Shared = c.Status.HasFlag(RegistryStatus.shared),
					HasFolders = entryIdsWithFolders.Contains(c.Id),
					Archived = c.Status.HasFlag(RegistryStatus.archived)
				}).Cast<CollectionBaseData>();
		}

		/// <summary>
		/// Any exception, not only NotConnectedException, switches this lookup to registry data.
		/// </summary>
		public IEnumerable<IFolderBaseData> LoadAllTopLevelSharedFolders(string userId)
		{
			try
			{
				return LoadTopLevelSharedFoldersFromServer(userId);
			}
			catch
			{
				return LoadTopLevelSharedFoldersFromDb(userId);
			}
		}

		public IEnumerable<IFolderBaseData> LoadTopLevelSharedFoldersFromDb(string userId)
		{
			RegistryEntry tenant = registryPersistence.LoadTenantForUser(userId);
			HashSet<string> entryIdsWithFolders = new HashSet<string>(registryPersistence.GetChildEntryIdsWithSubfolders(tenant.Id, RegistryType.folder));
			return registryPersistence.GetTopLevelFolderSharedFoldersForUser(userId)
				.Select(f => new OfflineFolderData
				{
					Name = f.FileName,
					Id = f.BackendId,
					Shared = f.Status.HasFlag(RegistryStatus.shared),
					Collection = f.CollectionId,
					HasSubfolders = entryIdsWithFolders.Contains(f.Id)
				});
		}

		public IEnumerable<IFolderBaseData> LoadTopLevelSharedFoldersFromServer(string userId)
		{
			// A response whose Folders is null becomes an empty list, so this path never returns
			// null.
			return foldersRestClient.GetFolders(userId:userId, topLevel: true, shared: true,
				fields: FolderFields.GetDefaultWith(FolderOptionalFields.collection, FolderOptionalFields.subfolders)).Folders ?? new List<Rest.Clients.Folders.Folder>();
		}	

		/// <summary>
		/// A stored user for the login supplies its own OAuth info. Otherwise the first OAuth
		/// record for the login is used, or null when there is none.
		/// </summary>
		OAuthInfo GetDefaultUserOAuthInfo(string login)
        {
            UserData userData = userPersistence.GetAnyUser(login);
            return userData != null ? oAuthResource.LoadOAuthInfo(userData.Id) : oAuthResource.GetOAuthDataForLogin(login).FirstOrDefault();
        }
		
		/// <summary>
		/// A null response gives an empty list. ToList runs the query inside the caller's try
		/// block, so errors are raised there and not later during enumeration.
		/// </summary>
		public List<CollectionBaseData> LoadCollectionsFromServer(string userId)
		{
			CollectionsResults collectionsResults = collectionsRestClient.GetCollections(userId);
			if (collectionsResults != null)
			{
				return collectionsResults.Collections.Where(c => !c.IsIntelligent).Cast<CollectionBaseData>().ToList();
			}
			return new List<CollectionBaseData>();
		}

		/// <summary>
		/// Order matters here. EnsureAllDataAvailable stores the tenant row before
		/// RenameTenantIfNeeded, which only acts on a stored row. Because a new row already holds
		/// the server name, it is never renamed on its first pass.
		/// </summary>
		public void UpdateTenantData(OAuthInfo oAuthInfo)
		{
			if (oAuthInfo == null)
			{
				return;
			}
            TenantResponse tenants = tenantsRestClient.GetTenants(oAuthInfo);
            // GetSyncableTenants returns null when the server gives no tenant list, and then
            // nothing is updated for this login.
            List<TenantData> syncableTenants = GetSyncableTenants(tenants.Tenants);
			if (syncableTenants == null)
			{
				return;
			}
			foreach (TenantData t in syncableTenants)
			{
				EnsureAllDataAvailable(t);
				RenameTenantIfNeeded(t.Id, t.Name);
			}
			// Runs after the loop so that users stored during the loop can be matched against
			// DefaultTenantId.
			UpdateDefaultUser(tenants.DefaultTenantId, oAuthInfo.Email);
		}

		public void SyncCollection(UserData user, string collectionId)
		{
			logger.DebugFormat("Syncing collection '{0}'.", collectionId);
			// Reads the collection's current backend state first, so the sync resource works from
			// fresh server data.
			Collection backendCollection = collectionRestClient.GetCollection(user.Id, collectionId);
			collectionSyncResource.SyncCollection(user, backendCollection);
		}

        public void SyncCollections(UserData user, IEnumerable<string> collectionIds)
        {
			// Ids are synced one after another with no catch, so an exception stops the ids that
			// follow.
			foreach (string id in collectionIds)
			{
				SyncCollection(user, id);
			}
        }

        public void SyncFolders(UserData user, IEnumerable<string> folderIds)
        {
			// An empty id list skips the call. Any failure is logged and not rethrown, so callers
			// get no sign of it.
			if (folderIds.Any())
			{
				try
				{
					folderSyncResource.SyncFolders(user, folderIds);
				}
				catch (Exception e)
				{
					logger.ErrorFormat("Cannot sync folders '{0}': {1}", folderIds.ToList(), e);
				}
			}
        }

		public void UnsyncFolders(IEnumerable<string> folderIds)
		{
			foreach (string id in folderIds)
			{
				// The first folder entry with this backend id is passed, or null when the registry
				// has none.
				folderSyncResource.UnsyncFolder(registryPersistence.LoadByBackendId(id, RegistryType.folder).FirstOrDefault());
			}
		}

        public void SyncTenant(RegistryEntry tenantEntry)
        {
			// The user is synced only when the status update reports at least one changed row.
			// With a result of 0, SyncUser is not called.
			int changed = registryPersistence.UpdateStatusById(tenantEntry.Id, RegistryStatus.normal, RegistryStatus.syncable);
			if (changed > 0)
			{
				userResource.SyncUser(tenantEntry.UserId);
			}
        }

		public void UnsyncTenant(RegistryEntry tenantEntry)
		{
			int changed = registryPersistence.UpdateStatusById(tenantEntry.Id, RegistryStatus.syncable, RegistryStatus.normal);
			if (changed > 0)
			{
				// The query runs after this tenant's status change, so this tenant no longer
				// counts. The user is unsynced only when no syncable tenant is left.
				bool anyOtherSyncableTenantsForTheUser = registryPersistence.LoadBackendIdsByUserIdAndStatus(tenantEntry.UserId, RegistryStatus.syncable).Any();
				if (!anyOtherSyncableTenantsForTheUser)
				{
					userResource.UnSyncUser(tenantEntry.UserId);
				}
			}
		}

		public void EnsureAllDataAvailable(TenantData tenantData)
		{
			// Tenants that are not syncable are ignored entirely.
			if (tenantData.IsSyncable())
			{
				// StoreTokenIfNeeded looks tokens up by email and tenant id, so TenantId must be
				// set before it runs. The token is stored outside the transaction.
				tenantData.User.TenantId = tenantData.Id;
				StoreTokenIfNeeded(tenantData.User);
				dbExecutor.ExecuteTransactional<UserPersistence, RegistryPersistence, TenantPersistence>((_userPersistence, _registryPersistence, _tenantPersistence) =>
				{
					// The registry entry is stored first because the cloud view step inside
					// StoreUserDataIfNeeded updates that entry's status by the tenant's backend
					// id.
					StoreRegistryEntryIfNeeded(_registryPersistence, tenantData);
					StoreUserDataIfNeeded(_userPersistence, _registryPersistence, tenantData.User);
					StoreTenantDataIfNeeded(_tenantPersistence, tenantData);
				});
			}
		}

		private void UpdateDefaultUser(string defaultTenantId, string email)
		{
			// The first user for this email whose TenantId matches becomes the default. When none
			// match, the default is left as it is.
			foreach (UserData user in userPersistence.LoadByEmail(email))
			{
				if (user.TenantId == defaultTenantId)
				{
					userPersistence.SetAsDefault(user.Id, user.Email);
					return;
				}
			}
		}

		private void StoreUserDataIfNeeded(UserPersistence _userPersistence, RegistryPersistence _registryPersistence, UserData userData)
		{
			if (_userPersistence.LoadUser(userData.Id) == null)
			{
				_userPersistence.StoreUser(userData);
				// Only users stored right now need a cloud view set up here. Existing users were
				// set up by ActivateCloudView.
				if(settingsResource.UseCloudView)
				{
					InitCloudViewForUser(_userPersistence, _registryPersistence, userData);
				}
			}
		}

		private void StoreTokenIfNeeded(UserData userData)
		{
			if (oAuthResource.LoadOAuthInfo(userData.Email, userData.TenantId) == null)
			{
				// The default login's OAuth info is the basis for the tenant-specific token.
				oAuthResource.EnsureTokenFor(userData, GetDefaultUserOAuthInfo(userData.Email));
			}
		}

		private void StoreTenantDataIfNeeded(TenantPersistence _tenantPersistence, TenantData tenantData)
		{
			// An existing tenant row is never updated here. Name changes go through
			// RenameTenantIfNeeded.
			if (_tenantPersistence.Load(tenantData.Id) == null)
			{
				var tenant = new Persistence.Tenant.Tenant
				{
					Name = tenantData.Name,
					Id = tenantData.Id,
					Expired = tenantData.Expired,
					Status = tenantData.Status,
				};
				_tenantPersistence.StoreTenant(tenant);
			}
		}

		private void StoreRegistryEntryIfNeeded(RegistryPersistence _registryPersistence, TenantData tenantData)
		{
			var tenantEntry = _registryPersistence.LoadByBackendId(tenantData.Id, RegistryType.tenant).FirstOrDefault();
			if (tenantEntry == null)
			{
				RegistryEntry newTenantEntry = CreateRegistryEntry(tenantData);
				// StoreWithUniqueName may adjust the name. The Explorer notification uses the
				// entry's FilePath after that call.
				_registryPersistence.StoreWithUniqueName(newTenantEntry);
				ExplorerUtils.NotifyDirectoryCreated(newTenantEntry.FilePath);
			}
			else if (tenantEntry != null && tenantEntry.UserId == null)
			{
				// An existing tenant entry with no owner is given to this tenant's user. An entry
				// that already has a user is left alone.
				tenantEntry.UserId = tenantData.User.Id;
				_registryPersistence.UpdateEntry(tenantEntry);
			}
		}

		private void RenameTenantIfNeeded(string tenantId, string newName)
		{
			try
			{
				// Both paths are captured outside the lambda so Explorer is told of the rename
				// only after the transaction returns. When nothing is renamed, both stay null,
				// they compare equal, and no notification is sent.
				string oldPath = null;
				string newPath = null;

				dbExecutor.ExecuteTransactional<RegistryPersistence, TenantPersistence>((_registryPersistence, _tenantPersistence) =>
				{
					var tenantToUpdate = _tenantPersistence.Load(tenantId);
					if (tenantToUpdate != null && tenantToUpdate.Name != newName)
					{
						var tenantRegistryEntry = _registryPersistence.LoadByBackendId(tenantId, RegistryType.tenant).FirstOrDefault();
						if (tenantRegistryEntry != null)
						{
							oldPath = tenantRegistryEntry.FilePath;

							tenantToUpdate.Name = newName;
							// Tenant directories sit directly under the root, so the parent path
							// is just the separator.
							tenantRegistryEntry.SetDirectoryNameAndPath(Path.DirectorySeparatorChar.ToString(), newName);
							newPath = tenantRegistryEntry.FilePath;

							_tenantPersistence.StoreTenant(tenantToUpdate);
							_registryPersistence.UpdateWithUniqueName(tenantRegistryEntry);
							// Moves the descendants' paths from the old prefix to the entry's path
							// as it stands after UpdateWithUniqueName.
							_registryPersistence.MoveChildren(oldPath, tenantRegistryEntry.FilePath);
						}
					}
				});

				if (oldPath != newPath)
					ExplorerUtils.NotifyDirectoryRenamed(oldPath, newPath);
			}
			catch (Exception e)
			{
				// Rename errors are logged and swallowed, so one failing tenant does not stop
				// UpdateTenantData for the rest.
				logger.ErrorFormat("Error occured when renaming tenant {0} to new name: {1}", tenantId, newName, e);
			}
		}

		public void UnsyncCollection(string collectionId)
        {
			logger.DebugFormat("Unsyncing collection '{0}'.", collectionId);
			RegistryEntry entry = registryPersistence.LoadCollectionById(collectionId);
			collectionSyncResource.UnsyncCollection(entry);
		}

		public void UnsyncCollections(IEnumerable<string> collectionIds)
		{
			foreach (string id in collectionIds)
			{
				UnsyncCollection(id);
			}
		}

		public void DeactivateCloudView()
		{
			// When cloud view is already off, nothing changes and no remount happens.
			if(!settingsResource.UseCloudView)
			{
				return;
			}
			
			logger.Debug("Deactivating cloud view");
			dbExecutor.Transactional(() =>
			{
				settingsResource.UseCloudView = false;

				// Shared roots that belong to cloud view are unsynced within the same transaction
				// that clears the flag. Paths with no matching entry are skipped.
				foreach (string cloudViewRootPath in registryPersistence.GetCloudViewSharedRootPaths())
				{
					RegistryEntry root = registryPersistence.LoadByFilePath(cloudViewRootPath);
					if(root != null)
					{
						SyncUtils.UnsyncBranch(registryPersistence, root, false);
					}
				}

				// Every tenant in cloud status goes back to normal, undoing InitCloudViewForUser.
				foreach (string tenantId in registryPersistence.LoadBackendIdsByTypeAndStatus(RegistryType.tenant, RegistryStatus.cloud))
				{
					registryPersistence.UpdateStatusByBackendId(tenantId, RegistryStatus.cloud, RegistryStatus.normal);
				}
			});

			mountResource.RemountVFS();
		}

        private RegistryEntry CreateRegistryEntry(TenantData tenantData)
        {
			// Only the sanitized name becomes the directory name and path. For example, a tenant
			// named N becomes the path separator followed by the sanitized N.
			string tenantDirectoryName = FileNameUtils.RemoveDirectoryIllegalCharacters(tenantData.Name);
            var registryEntry = new RegistryEntry
            {
				Id = Uuid.GenerateNew(),
                BackendId = tenantData.Id,
                FileName = tenantData.Name, // keep the original name here to make sure that the name can be compared with the server
                DisplayName = tenantDirectoryName,
                FileType = RegistryType.tenant,
                FilePath = Path.DirectorySeparatorChar + tenantDirectoryName,
                UserId = tenantData.User.Id,
                IconOverlayStatus = IconStatus.normalNotOpened,
                Version = 0,
                VersionDate = DateTime.Now,
                LastModified = DateTime.Now
			};
            return registryEntry;
        }

        private List<TenantData> GetSyncableTenants(IEnumerable<TenantData> tenants)
        {
            // Returning null, not an empty list, lets UpdateTenantData skip UpdateDefaultUser as
            // well.
            if (tenants == null)  // tenants can be null if API calls fail; only update registry if we have a list
            {
                return null;
            }
			// ToList runs the filter, and its per-tenant database check, exactly once.
			return tenants.Where(t => t.IsSyncable() && !HasDifferenUserForTenant(t)).ToList();
        }

		private bool HasDifferenUserForTenant(TenantData tenant)
		{
			return userPersistence.HasDifferentUserThanForTenant(tenant.User.Id, tenant.Id);
		}

	}
}
