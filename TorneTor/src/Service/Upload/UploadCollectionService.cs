/*
 * Sends collection changes recorded in the local registry to the server and writes the results
 * back into the registry. SyncRegistryEntry checks the change flags in a fixed order (deleted,
 * added, renamed, moved) and runs only the first one that matches, so an entry with several flags
 * is handled for one of them per call. Each handler calls the collection REST clients and then
 * updates the registry, mostly inside a DbExecutor transaction, clearing the change flag it
 * handled. When the server or tenant settings refuse a delete or rename, the local entry is put
 * back the way it was and Explorer is told to refresh the path. Folder creation helpers and the
 * shared registryPersistence come from UploadDirectoryService.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Service.Upload
{
    public class UploadCollectionService : UploadDirectoryService
    {
        private readonly DbExecutor dbExecutor;
        private readonly CollectionSyncResource collectionSyncResource;

        private readonly ICollectionRestClient collectionRestClient;
        private readonly ICollectionsRestClient collectionsRestClient;
        private readonly TenantSettingsResource tenantSettingsResource;
        private readonly UserResource userResource;

        private ILog logger = LogManager.GetLogger(typeof(UploadDirectoryService));

        /// <summary>
        /// The same DbExecutor goes both to the base class and to the field here, so both layers
        /// open transactions through one executor.
        /// </summary>
        public UploadCollectionService(ICollectionRestClient collectionRestClient, ICollectionsRestClient collectionsRestClient, TenantSettingsResource tenantSettingsResource, DbExecutor dbExecutor, CollectionSyncResource collectionSyncResource, RegistryPersistence registryPersistence, IFoldersRestClient foldersRestClient, FileSystemResource fileSystemResource, UserResource userResource) : base(foldersRestClient, registryPersistence, fileSystemResource, dbExecutor)
        {
            this.collectionRestClient = collectionRestClient;
            this.collectionsRestClient = collectionsRestClient;
            this.tenantSettingsResource = tenantSettingsResource;
            this.dbExecutor = dbExecutor;
            this.userResource = userResource;
            this.collectionSyncResource = collectionSyncResource;
        }

        /// <summary>
        /// Handles one registry entry per call, and each branch returns after its handler. The
        /// order of the checks sets the priority: a DELETED flag wins over ADDED, RENAMED and
        /// MOVED, and an entry with none of these flags is left unchanged.
        /// </summary>
        public void SyncRegistryEntry(RegistryEntry entry)
        {
            if (entry.ChangeType.HasFlag(RegistryChangeType.DELETED))
            {
                DeleteCollection(entry);
                return;
            }

            if (entry.ChangeType.HasFlag(RegistryChangeType.ADDED))
            {
                CreateCollection(entry);
                return;
            }

            if (entry.ChangeType.HasFlag(RegistryChangeType.RENAMED))
            {
                RenameCollection(entry);
                return;
            }

            // Moves are never sent to the server. The MOVED flag is cleared so that the entry is
            // not picked up again. The local folder stays where the user put it.
            if (entry.ChangeType.HasFlag(RegistryChangeType.MOVED))
            {
                logger.Warn("Moving a new collection is not supported");
                this.registryPersistence.UpdateChangeType(entry.Id, RegistryChangeType.MOVED, RegistryChangeType.NONE);
                return;
            }
        }

        /// <summary>
        /// Checks permission locally first and reverts at once if the user may not delete. The
        /// server is contacted only when the entry has a CollectionId. Mountpoint entries are
        /// erased, and the response can list documents and folders that stayed in the collection.
        /// Other entries are deleted by BackendId and both sets stay null. In either case the local
        /// collection data is then removed, with the remaining sets passed along so that those
        /// items can be treated differently.
        /// </summary>
        private void DeleteCollection(RegistryEntry entry)
        {
            System.Collections.Generic.HashSet<string> foldersRemained = null;
            System.Collections.Generic.HashSet<string> documentsRemained = null;

            if (!tenantSettingsResource.CanUserDeleteEntry(entry))
            {
                RevertCollectionDeletion(entry);
                return;
            }

            if (entry.CollectionId != null)
            {
                try
                {
                    if (entry.Status.HasFlag(RegistryStatus.IsMountpoint))
                    {
                        var response = this.collectionRestClient.EraseCollection(entry.UserId, entry.CollectionId, true);
                        if (response != null && response.DocumentsRemainedInCollection != null)
                        {
                            documentsRemained = new System.Collections.Generic.HashSet<string>(response.DocumentsRemainedInCollection);
                        }
                        if (response != null && response.FoldersRemainedCollection != null)
                        {
                            foldersRemained = new System.Collections.Generic.HashSet<string>(response.FoldersRemainedCollection);
                        }
                    }
                    else
                    {
                        this.collectionRestClient.DeleteCollection(entry.UserId, entry.BackendId);
                    }

                    collectionSyncResource.DeleteCollection(entry.CollectionId, entry.UserId, documentsRemained, foldersRemained);
                }
                catch (ForbiddenException f)
                {
                    // The server's error code is passed on so that the revert can record why the
                    // delete failed.
                    RevertCollectionDeletion(entry,f.ErrorResponse?.Code);
                }
                catch (NotFoundException )
                {
                    logger.DebugFormat("Cannot delete collection '{0}' ('{1}') as it cannot be found.",Obfuscator.Path(entry.FileName), entry.BackendId);
                    collectionSyncResource.DeleteCollection(entry.CollectionId, entry.UserId, documentsRemained, foldersRemained);
                }
            }
        }

        /// <summary>
        /// Undoes a local delete that the server or tenant settings refused. Both registry updates
        /// run in one transaction, so the DELETED flag and the status change are stored together or
        /// not at all. After that, Explorer is told the directory exists again.
        /// </summary>
        private void RevertCollectionDeletion(RegistryEntry entry, int? code = null)
        {
            logger.InfoFormat("User '{0}' is not allowed to erase collection '{1}'.",entry.UserId,entry.BackendId);

            // Only server code 309 gives ErrorCollectionMustBeEmpty. A missing code, as when the
            // local permission check refused, or any other code gives OK.
            RegistryStatus statusToAdd = (code != null && code==309) ? RegistryStatus.ErrorCollectionMustBeEmpty : RegistryStatus.OK;

            dbExecutor.ExecuteTransactional<RegistryPersistence>(p =>
            {
                p.UpdateChangeType(entry.EntityId, RegistryChangeType.DELETED, RegistryChangeType.NONE);
                p.UpdateStatus(entry.EntityId, RegistryStatus.IsMountpoint, statusToAdd);
            });

            ExplorerUtils.NotifyDirectoryCreated(entry.FilePath);
        }

        /// <summary>
        /// Renames the collection on the server and records the new name locally. If the tenant
        /// settings forbid the rename, or the server answers Forbidden, the local name is reverted
        /// to the server's name instead. Other exceptions propagate to the caller.
        /// </summary>
        private void RenameCollection(RegistryEntry entry)
        {
            if (tenantSettingsResource.CanUserRenameEntry(entry))
            {
                try
                {
                    this.collectionRestClient.RenameCollection(entry.UserId, entry.BackendId, entry.FileName);
                    registryPersistence.MarkAsRenamed(entry.EntityId, entry.FileName, 0);
                }
                catch (ForbiddenException)
                {
                    logger.ErrorFormat("User has insufficient privileges to rename given collection {0}", entry.CollectionId);
                    RevertCollectionName(entry);
                }
            }
            else
            {
                RevertCollectionName(entry);
            }
        }

        /// <summary>
        /// Brings the local entry back in line with the collection's name on the server. For
        /// example, if local "Q3" was renamed from "Reports" and the server still says "Reports",
        /// the entry's path becomes the same parent directory plus "Reports". Child entries under
        /// the old path are moved and get the collection id. If the names already match, only the
        /// RENAMED flag is cleared. The error balloon and Explorer notice are shown in both cases.
        /// </summary>
        private void RevertCollectionName(RegistryEntry entry)
        {
            // The name and path are captured first because SetDirectoryNameAndPath changes them on
            // the entry.
            var failedName = entry.FileName;
            var failedPath = entry.FilePath;

            try
            {
                var collectionName = this.collectionRestClient.GetCollection(entry.UserId, entry.CollectionId).Name;
                dbExecutor.Transactional(() =>
                {
                    if (failedName != collectionName)
                    {
                        entry.ChangeType &= ~RegistryChangeType.RENAMED;
                        entry.SetDirectoryNameAndPath(System.IO.Path.GetDirectoryName(failedPath), collectionName);
                        this.registryPersistence.UpdateWithUniqueName(entry);
                        this.registryPersistence.MoveChildrenAndUpdateCollectionId(failedPath, entry.FilePath, entry.CollectionId);
                    }
                    else
                    {
                        this.registryPersistence.UpdateChangeType(entry.EntityId, RegistryChangeType.RENAMED, RegistryChangeType.NONE);
                    }
                });

                Notifications.ShowErrorBalloonTip?.Invoke(string.Format(Messages.CollectionRenameForbiddenRevert, failedName, collectionName));

                ExplorerUtils.NotifyDirectoryRenamed(failedPath, entry.FilePath);
            }
            catch (NotFoundException)
            {
                // If the collection no longer exists on the server, nothing is reverted locally
                // and the RENAMED flag stays set.
                logger.DebugFormat("Cannot revert collection name for collection '{0}' as it no longer exists on server.", entry.CollectionId);
            }
        }

        /// <summary>
        /// Creates a server collection named after the folder. The returned id becomes both the
        /// entry's BackendId and its CollectionId, and is copied to every child under the folder's
        /// path. Clearing the change type in the same transaction marks the entry as done. The REST
        /// call is not guarded, so a failure propagates before anything local changes.
        /// </summary>
        private void CreateCollection(RegistryEntry entry)
        {
            var result = this.collectionsRestClient.CreateCollection(entry.UserId, entry.FileName);

            this.userResource.SyncUser(entry.UserId);
            dbExecutor.Transactional(() =>
            {
                entry.BackendId = result.Id;
                entry.CollectionId = result.Id;
                entry.ChangeType = RegistryChangeType.NONE;
                this.registryPersistence.UpdateEntry(entry);
                this.registryPersistence.AddCollectionIdToChildren(entry.FilePath, result.Id);
            });
        }
    }
}
