/*
 * Keeps the local registry in step when a collection is synced, shown as a cloud-only view,
 * unsynced or deleted. Each operation loads the collection's registry entry and changes entry
 * statuses and icon overlays through registry persistence, grouping related updates in DbExecutor
 * transactions. It then informs Explorer and the sync status resource. Syncing or creating a
 * collection also passes the tenant entry and collection id to the folder sync resource's
 * new-parent handling. Deletions cancel the collection's queued tasks first and unsync the user
 * once none of their entries is still PROCESSING.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Resource
{
    public class CollectionSyncResource
    {
        private readonly RegistryPersistence registryPersistence;
        private readonly FileSystemResource fileSystemResource;
        private readonly FolderSyncResource folderSyncResource;
        private readonly DbExecutor dbExecutor;
        private readonly UserResource userResource;
        private readonly SettingsResource settingsResource;
        private readonly ExplorerNotificationResource explorerNotificationResource;
        private readonly SyncStatusResource syncStatusResource;

        public CollectionSyncResource(UserResource userResource, SettingsResource settingsResource, RegistryPersistence registryPersistence, 
            FileSystemResource fileSystemResource, FolderSyncResource folderSyncResource,
            DbExecutor dbExecutor, ExplorerNotificationResource explorerNotificationResource, SyncStatusResource syncStatusResource)
        {
            this.userResource = userResource;
            this.settingsResource = settingsResource;
            this.registryPersistence = registryPersistence;
            this.fileSystemResource = fileSystemResource;
            this.folderSyncResource = folderSyncResource;
            this.dbExecutor = dbExecutor;
            this.explorerNotificationResource = explorerNotificationResource;
            this.syncStatusResource = syncStatusResource;
        }

        /// <summary>
        /// Deletes the collection with useLostFound set, after first handing its folders to the
        /// tenant. If the tenant is still PROCESSING or cloud view is on, updated shared folders
        /// are added to the tenant; otherwise the synced folders under the collection's path are
        /// moved to it. The folder step runs before the delete, so moved folders are no longer
        /// under the path being removed.
        /// </summary>
        public void DeleteCollectionWithLostFoundButKeepSharedFolders(string collectionId, string userId)
        {
            // Queued tasks for the collection are cancelled before anything is deleted, so they do
            // not keep working on entries that are about to go.
            TaskManagementUtil.CancelCollectionId(registryPersistence, collectionId);
            var collection = registryPersistence.LoadCollectionById(collectionId);
            if (collection != null)
            {
                var tenant = registryPersistence.LoadTenantForUser(userId);

                if (tenant.Status.HasFlag(RegistryStatus.PROCESSING) || settingsResource.UseCloudView)
                {
                    folderSyncResource.AddUpdatedSharedFoldersToTenant(tenant);
                }
                else
                {
                    folderSyncResource.MoveSyncedFoldersToTenant(collection.FilePath, collection.CollectionId, tenant);
                }
                
                fileSystemResource.DeleteCollection(collection, useLostFound: true);

                if (!IsStillSyncing(userId))
                {
                    userResource.UnSyncUser(userId);
                }
            }
        }

        /// <summary>
        /// Deletes the collection's files and entries except the given document and folder ids;
        /// null and empty skip sets behave the same. If anything was skipped, the collection is
        /// restored to a synced state and a balloon tip names it. The user is unsynced only when
        /// nothing was skipped and none of their entries is still PROCESSING.
        /// </summary>
        public void DeleteCollection(string collectionId, string userId, ISet<string> skipDocuments = null, ISet<string> skipFolders = null, bool useLostFound = false)
        {
            TaskManagementUtil.CancelCollectionId(registryPersistence, collectionId);
            var collection = registryPersistence.LoadCollectionById(collectionId);
            if (collection != null)
            {
                fileSystemResource.DeleteCollection(collection, skipDocuments, skipFolders, useLostFound);

                if ((skipDocuments != null && skipDocuments.Any()) || (skipFolders != null && skipFolders.Any()))
                {
                    ReSyncDeletedCollection(collection);
                    Notifications.ShowErrorBalloonTip?.Invoke(string.Format(Messages.PathCouldNotBeDeleted, collection.DisplayName));
                }
                else if (!IsStillSyncing(userId))
                {
                    userResource.UnSyncUser(userId);
                }
            }
        }

        /// <summary>
        /// Pairs MARK_DELETE with SYNCED and REMOTE_CONTENT_UPDATED with NONE on the collection's
        /// entity, in one transaction so neither update applies without the other.
        /// </summary>
        private void ReSyncDeletedCollection(RegistryEntry collection)
        {
            dbExecutor.Transactional(() =>
            {
                registryPersistence.UpdateStatus(collection.EntityId, RegistryStatus.MARK_DELETE, RegistryStatus.SYNCED);
                registryPersistence.UpdateChangeType(collection.EntityId, RegistryChangeType.REMOTE_CONTENT_UPDATED, RegistryChangeType.NONE);
            });
        }

        /// <summary>
        /// True while the user has at least one entry with PROCESSING status; a false result is
        /// what lets callers unsync the user.
        /// </summary>
        private bool IsStillSyncing(string userId)
        {
            return registryPersistence.LoadBackendIdsByUserIdAndStatus(userId, RegistryStatus.PROCESSING).Any();
        }

        /// <summary>
        /// Collections failing CanBeSynced are ignored. When PrepareCollection returns null because
        /// no tenant entry exists, neither Explorer nor the user's sync state is touched.
        /// </summary>
        public void SyncCollection(UserData user, Collection collection)
        {
            if (!collection.CanBeSynced())
            {
                return;
            }
            var collectionEntry = PrepareCollection(user.TenantId, collection);
            if (collectionEntry != null)
            {
                explorerNotificationResource.NotifyDirectorySynced(collectionEntry.FilePath);
                userResource.SyncUser(user.Id);
            }
        }

        /// <summary>
        /// Only COLLECTION entries are handled; a null entry or any other type is ignored. The
        /// branch is unsynced inside a transaction first, so the parent's sync status update and
        /// the Explorer notification that follow see the finished change.
        /// </summary>
        public void UnsyncCollection(RegistryEntry entry)
        {
            if (entry?.FileType == RegistryType.COLLECTION)
            {
                dbExecutor.Transactional(() =>
                {
                    SyncUtils.UnsyncBranch(registryPersistence, entry, settingsResource.UseCloudView);
                });
                syncStatusResource.UpdateSyncStatusByRegistryId(entry.ParentId);
                explorerNotificationResource.NotifyDirectoryUnsynced(entry.FilePath);
            }
        }

        /// <summary>
        /// Sets up the collection for cloud view. An existing entry gets its DOCUMENT,
        /// VIRTUAL_FOLDER and collection-level statuses updated, and every path under it gets the
        /// up-to-date-not-downloaded overlay. A missing entry is created under the tenant entry and
        /// stored with a unique name. If the tenant entry is missing too, nothing is created and
        /// Explorer is not notified.
        /// </summary>
        internal void CreateCloudCollection(UserData user, Collection collection)
        {
            if (!collection.CanBeSynced())
            {
                return;
            }

            // Assigned inside the transaction lambda so the Explorer notification after it can use
            // the loaded or created entry.
            RegistryEntry entry = null;
            dbExecutor.Transactional(() =>
            {
                entry = registryPersistence.LoadCollectionById(collection.Id);
                if (entry != null)
                {
                    registryPersistence.UpdateStatusByCollectionIdAndType(collection.Id, RegistryType.DOCUMENT, RegistryStatus.NONE, RegistryStatus.CLOUD);
                    registryPersistence.UpdateStatusByCollectionIdAndType(collection.Id, RegistryType.VIRTUAL_FOLDER, RegistryStatus.NONE, RegistryStatus.SYNCED);
                    registryPersistence.UpdateStatusByBackendIdAndCollectionId(collection.Id, collection.Id, RegistryStatus.PROCESSING, RegistryStatus.SYNCED);
                    registryPersistence.UpdateIconOverlayStatusByPrefix(entry.FilePath, IconStatus.FolderUpToDateNotDownloaded);
                }
                else
                {
                    var tenant = registryPersistence.LoadByBackendId(user.TenantId, RegistryType.TENANT).FirstOrDefault();
                    if (tenant != null)
                    {
                        entry = RegistryEntryUtils.CreateCloudCollectionEntry(tenant, collection);
                        registryPersistence.StoreWithUniqueName(entry);
                    }
                }
            });

            // Runs after the transaction.
            HandleNewParentAvailableForCloudView(user.TenantId, collection.Id);

            if (entry != null)
            {
                ExplorerUtils.NotifyDirectoryCreated(entry.FilePath);
            }
        }

        /// <summary>
        /// Returns the existing or newly created collection entry, or null when neither it nor the
        /// tenant entry exists. An existing entry gets the collection's sharing status and is reset
        /// through SyncCollection inside the same transaction. A new entry is created already
        /// synced.
        /// </summary>
        private RegistryEntry PrepareCollection(string tenantId, Collection collection)
        {
            RegistryEntry collectionEntry = null;
            dbExecutor.Transactional(() =>
            {
                collectionEntry = registryPersistence.LoadCollectionById(collection.Id);
                if (collectionEntry == null)
                {
                    // Tenant may be null here; no entry is created then.
                    var tenant = registryPersistence.LoadByBackendId(tenantId, RegistryType.TENANT).FirstOrDefault();
                    if (tenant != null)
                    {
                        collectionEntry = RegistryEntryUtils.CreateSyncedCollectionEntry(tenant, collection);
                        registryPersistence.StoreWithUniqueName(collectionEntry);
                    }
                }
                else
                {
                    registryPersistence.UpdateStatusById(collectionEntry.Id, RegistryStatus.NONE, collection.GetSharingStatus());
                    SyncCollection(collectionEntry);
                }
            });

            HandleNewParentAvailableForCloudView(tenantId, collection.Id);
            return collectionEntry;
        }

        /// <summary>
        /// Skipped when no entry exists for the tenant id.
        /// </summary>
        private void HandleNewParentAvailableForCloudView(string tenantId, string collectionId)
        {
            // Unlike the TENANT-typed lookups above, this call passes no registry type and takes
            // the first entry loaded for the backend id.
            var tenantEntry = registryPersistence.LoadByBackendId(tenantId).FirstOrDefault();
            if (tenantEntry != null)
            {
                folderSyncResource.HandleNewParentAvailableForCloudView(tenantEntry, collectionId);
            }
        }

        /// <summary>
        /// Resets a collection for an initial sync. Every entry in the collection is updated with
        /// CLOUD|UPDATE_CHECKSUM and NONE. The collection entry itself receives SYNCED, PROCESSING
        /// and PendingInitialSync, and every path under it gets the out-of-sync overlay before its
        /// sync status is refreshed. PrepareCollection calls this inside its own transaction.
        /// </summary>
        public void SyncCollection(RegistryEntry collectionEntry)
        {
            registryPersistence.UpdateStatusByCollectionId(collectionEntry.CollectionId, RegistryStatus.CLOUD | RegistryStatus.UPDATE_CHECKSUM, RegistryStatus.NONE);

            registryPersistence.UpdateStatusById(collectionEntry.Id, RegistryStatus.NONE, RegistryStatus.SYNCED | RegistryStatus.PROCESSING | RegistryStatus.PendingInitialSync);
            registryPersistence.UpdateIconOverlayStatusByPrefix(collectionEntry.FilePath, IconStatus.FolderOutOfSync);
            syncStatusResource.UpdateSyncStatusByEntityId(collectionEntry.EntityId);
        }
    }
}
