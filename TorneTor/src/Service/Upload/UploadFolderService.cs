/*
 * Applies one local folder change to the server: deletion or erasure, creation, rename, or move.
 * SyncRegistryEntry picks the first flag that matches among DELETED, NEW, RENAMED and MOVED.
 * Delete, rename and move check tenant permission themselves. On refusal they restore the local
 * folder and registry to the server state, which is read through folderRestClient.GetFolder for
 * rename and move, and then notify Explorer. Some registry writes go directly through the
 * inherited registryPersistence, while the deletion and move reverts run in DbExecutor
 * transactions.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using Ninject;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorneTor.Service.Upload
{
    public class UploadFolderService : UploadDirectoryService
    {
        private readonly IFolderRestClient folderRestClient;
        private readonly TenantSettingsResource tenantSettingsResource;
        private DbExecutor dbExecutor;

        private log4net.ILog logger = log4net.LogManager.GetLogger(typeof(UploadFolderService));

        [Inject]
        public UploadFolderService(
            IFoldersRestClient foldersRestClient,
            IFolderRestClient folderRestClient,
            RegistryPersistence registryPersistence,
            TenantSettingsResource tenantSettingsResource,
            FileSystemResource fileSystemResource,
            DbExecutor dbExecutor) : base(
                foldersRestClient,
                registryPersistence,
                fileSystemResource,
                dbExecutor
            )
        {
            this.folderRestClient = folderRestClient;
            this.tenantSettingsResource = tenantSettingsResource;
            this.dbExecutor = dbExecutor;
        }

        /// <summary>
        /// RENAMED is tested before MOVED here, and only one branch runs per call.
        /// </summary>
        public void SyncRegistryEntry(RegistryEntry entry)
        {
            if (entry.ChangeType.HasFlag(RegistryChangeType.DELETED))
            {
                DeleteFolder(entry);
            }
            else if (entry.ChangeType.HasFlag(RegistryChangeType.NEW))
            {
                UploadFolder(entry);
            }
            else if (entry.ChangeType.HasFlag(RegistryChangeType.RENAMED))
            {
                RenameFolder(entry);
            }
            else if (entry.ChangeType.HasFlag(RegistryChangeType.MOVED))
            {
                MoveFolder(entry);
            }
        }

        /// <summary>
        /// An ERASING folder is erased, and the server may report documents and folders that
        /// stayed. Those id sets are passed to local deletion. If any items remain, the folder's
        /// ERASING and DELETED markers are reset to OK and the user is warned. Folders without a
        /// backend id are deleted only locally, and NotFoundException counts as already deleted.
        /// </summary>
        private void DeleteFolder(RegistryEntry entry)
        {
            HashSet<string> undeletableDocuments = null;
            HashSet<string> undeletableFolders = null;

            if (entry.BackendId != null)
            {
                if (!tenantSettingsResource.CanUserDeleteEntry(entry))
                {
                    RevertFolderDeletion(entry);
                    return;
                }
                else
                {
                    try
                    {
                        if (entry.Status.HasFlag(RegistryStatus.ERASING))
                        {
                            FolderEraseResponse eraseResponse = folderRestClient.EraseFolder(entry.UserId, entry.BackendId, true);
                            // A null response leaves both sets null, which counts as everything
                            // having been erased.
                            if (eraseResponse?.DocumentsRemainedInCollection != null)
                            {
                                undeletableDocuments = new HashSet<string>(eraseResponse.DocumentsRemainedInCollection);
                            }
                            if (eraseResponse?.FoldersRemainedCollection != null)
                            {
                                undeletableFolders = new HashSet<string>(eraseResponse.FoldersRemainedCollection);
                            }
                        }
                        else
                        {
                            folderRestClient.DeleteFolder(entry.UserId, entry.BackendId);
                        }
                    }
                    catch (NotFoundException)
                    {
                        logger.DebugFormat("Folder '{0}' has already been deleted.", entry.BackendId);
                    }
                    catch (ForbiddenException exception)
                    {
                        RevertFolderDeletion(entry, exception.ErrorResponse?.Code);
                        return;
                    }
                }
            }

            fileSystemResource.DeleteFolder(entry, undeletableDocuments, undeletableFolders);

            // For example, one remaining document gives a set of size one, so the folder row is
            // restored while its other contents are gone.
            if ((undeletableDocuments != null && undeletableDocuments.Any()) || (undeletableFolders != null && undeletableFolders.Any()))
            {
                registryPersistence.UpdateStatus(entry.EntityId, RegistryStatus.ERASING, RegistryStatus.OK);
                registryPersistence.UpdateChangeType(entry.EntityId, RegistryChangeType.DELETED, RegistryChangeType.OK);

                Notifications.ShowErrorBalloonTip?.Invoke(string.Format(Messages.PathCouldNotBeDeleted, entry.DisplayName));
            }
        }

        /// <summary>
        /// In one transaction, swaps DELETED and ERASING for OK. When the code is 309 and the
        /// folder is in a collection, the entry whose backend id and collection id both equal that
        /// collection id is marked ARCHIVED, which is the collection's own entry as
        /// RevertFolderMove looks it up.
        /// </summary>
        private void RevertFolderDeletion(RegistryEntry entry, int? returnCode = null)
        {
            logger.DebugFormat("Folder '{0}' cannot be deleted as the user lacks the required permissions.", entry.BackendId);

            dbExecutor.ExecuteTransactional(
                (RegistryPersistence p) =>
                {
                    p.UpdateChangeType(entry.EntityId, RegistryChangeType.DELETED, RegistryChangeType.OK);

                    p.UpdateStatusByEntityId(entry.EntityId, RegistryStatus.ERASING, RegistryStatus.OK);

                    if (returnCode == 309 && entry.CollectionId != null)
                    {
                        p.UpdateStatusByBackendIdAndCollectionId(entry.CollectionId, entry.CollectionId, RegistryStatus.OK, RegistryStatus.ARCHIVED);
                    }
                }
            );

            ExplorerUtils.NotifyDirectoryCreated(entry.FilePath);
            Notifications.ShowErrorBalloonTip?.Invoke(string.Format(Messages.PathCouldNotBeDeleted, entry.DisplayName));
        }

        /// <summary>
        /// Passes 0 as the version when recording a successful rename. Permission refusals, name
        /// clashes and invalid names are reverted. A ForbiddenException that is not permission
        /// related propagates to the caller.
        /// </summary>
        private void RenameFolder(RegistryEntry entry)
        {
            if (tenantSettingsResource.CanUserRenameEntry(entry))
            {
                try
                {
                    folderRestClient.RenameFolder(entry.UserId, entry.BackendId, entry.FileName);
                    registryPersistence.MarkAsRenamed(entry.EntityId, entry.FileName, 0L);
                }
                catch (ForbiddenException exception) when (exception.IsPermissionRelated())
                {
                    logger.ErrorFormat("Unable to rename folder {0} to {1}. Current user lacks the required permissions!", entry.Id, Obfuscator.Path(entry.FileName));
                    RevertFolderRename(entry);
                }
                catch (FolderAlreadyExistsException)
                {
                    logger.ErrorFormat("Unable to update folder {0} to {1}, folder with given name already exists!", entry.Id, Obfuscator.Path(entry.FileName));
                    RevertFolderRename(entry);
                }
                catch (InvalidFolderNameException)
                {
                    logger.ErrorFormat("Invalid folder name '{0}'.", Obfuscator.Path(entry.FileName));
                    RevertFolderRename(entry);
                }
            }
            else
            {
                RevertFolderRename(entry);
            }
        }

        /// <summary>
        /// Replaces the local directory name with the server's name and keeps the parent directory.
        /// The old path is captured first so Explorer gets both paths.
        /// </summary>
        private void RevertFolderRename(RegistryEntry entry)
        {
            string oldPath = entry.FilePath;
            Folder backendFolder = folderRestClient.GetFolder(entry.UserId, entry.BackendId);

            entry.ChangeType &= ~RegistryChangeType.RENAMED;
            entry.SetDirectoryNameAndPath(Path.GetDirectoryName(entry.FilePath), backendFolder.Name);
            registryPersistence.UpdateEntry(entry);

            ExplorerUtils.NotifyDirectoryRenamed(oldPath, entry.FilePath);
        }

        /// <summary>
        /// A ForbiddenException with code 309 reverts and marks the folder archived, and a
        /// permission-related one reverts without that. Any other ForbiddenException looks for a
        /// matching folder in the destination: if none is found or its id differs, the exception is
        /// rethrown; if the ids match, the move counts as already done. MarkAsMoved runs after
        /// every path that does not throw, including after a revert.
        /// </summary>
        private void MoveFolder(RegistryEntry entry)
        {
            if (tenantSettingsResource.CanUserMoveEntry(entry))
            {
                RegistryEntry destinationFolder = registryPersistence.LoadById(entry.ParentId);
                try
                {
                    folderRestClient.MoveFolder(entry.UserId, entry.BackendId, GetParentFolderId(destinationFolder), entry.CollectionId);
                }
                catch (ForbiddenException exception)
                {
                    if (exception.ErrorResponse?.Code == 309)
                    {
                        RevertFolderMove(entry, true);
                    }
                    else if (exception.IsPermissionRelated())
                    {
                        RevertFolderMove(entry, false);
                    }
                    else
                    {
                        //folder has been created in destination in the meantime, change id to sync correctly
                        Folder existingFolder = GetExistingFolder(entry, destinationFolder);
                        if (existingFolder == null)
                        {
                            logger.WarnFormat("User is not allowed to move folder '{0}' below '{1}'.", entry.BackendId, destinationFolder.BackendId);
                            throw;
                        }
                        if (existingFolder.Id != entry.BackendId)
                        {
                            //user lacks permissions to create ANOTHER folder with the same name in destination
                            logger.ErrorFormat("Cannot move folder '{0}' below '{1}' as target exists.", entry.BackendId, destinationFolder.BackendId);
                            throw;
                        }

                        //everything fine, folder has already been moved to target as folder with same id has been found
                        logger.DebugFormat("Skipping move of folder '{0}' as it already is located below '{1}'.", entry.BackendId, destinationFolder.BackendId);
                    }
                }

                //mark as moved for both pseudo code paths
                registryPersistence.MarkAsMoved(entry.Id, entry.ParentId);
            }
            else
            {
                // Refusal by tenant settings reverts with wasArchived set to true.
                RevertFolderMove(entry, true);
            }
        }

        /// <summary>
        /// Folders without a backend id are left unchanged. The entry is otherwise moved back under
        /// the local entry for the server's current parent: its path, parent, collection and MOVED
        /// flag are rewritten, and its children are moved along. If no such parent entry exists,
        /// the local folder is deleted.
        /// </summary>
        private void RevertFolderMove(RegistryEntry entry, bool wasArchived)
        {
            if (entry.BackendId == null)
            {
                return;
            }

            string oldPath = entry.FilePath;
            Folder folder = folderRestClient.GetFolder(entry.UserId, entry.BackendId);
            bool reverted = false;

            //if the folder has been moved into another collection, this move needs some more love
            dbExecutor.ExecuteTransactional((RegistryPersistence _registryPersistence) =>
            {
                // For a root folder the collection's own entry is the parent. Otherwise the entry
                // matching the server parent's id inside that collection is used.
                RegistryEntry collection = folder.IsRootFolder()
                    ? _registryPersistence.LoadByBackendIdAndCollectionId(folder.Collection, folder.Collection)
                    : _registryPersistence.LoadByBackendIdAndCollectionId(folder.Parent, folder.Collection);

                if (collection != null)
                {
                    logger.DebugFormat("Folder '{0}' has been moved but the user is not allowed to move. Reverting.", entry.BackendId);

                    entry.SetDirectoryNameAndPath(collection.FilePath, entry.FileName);
                    entry.ParentId = collection.Id;
                    entry.CollectionId = folder.Collection;
                    entry.ChangeType &= ~RegistryChangeType.MOVED;

                    if (wasArchived)
                    {
                        entry.Status |= RegistryStatus.ARCHIVED;
                    }

                    entry.PrevCollectionId = null;

                    _registryPersistence.UpdateEntry(entry);

                    // Child rows under the old path are given the new path and the server's
                    // collection id in the same transaction as the folder row.
                    _registryPersistence.MoveChildrenAndUpdateCollectionId(oldPath, entry.FilePath, folder.Collection);

                    reverted = true;
                }
            });

            // Explorer is notified only after the transaction, using the path captured before the
            // entry was rewritten.
            if (reverted)
            {
                ExplorerUtils.NotifyFileMoved(oldPath, entry.FilePath);
            }
            else
            {
                logger.ErrorFormat("Folder '{0}' has been moved, but cannot revert as source collection doesn't exist anymore", entry.BackendId);
                fileSystemResource.DeleteFolder(entry);
            }
        }
    }
}
