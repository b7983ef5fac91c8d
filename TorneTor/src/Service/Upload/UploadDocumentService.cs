/*
 * Turns one local registry change on a document into server calls: delete, upload, move, rename,
 * or re-upload of edited content. SyncRegistryEntry picks one branch by testing the change flags
 * in a fixed order. It checks tenant permissions, then either performs the change through the REST
 * clients or puts the local file and registry row back to match the server. Uploads are only
 * queued with the transfer service, not sent here. Registry writes go through the DbExecutor, and
 * Explorer and notification calls follow them so the shell sees the final path.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Transfer;
using TorneTor.Utils;
using Ninject;
using System;
using System.IO;
using System.Linq;

namespace TorneTor.Service.Upload
{
    public class UploadDocumentService
    {
        const int INITIAL_DOCUMENT_VERSION = 1;

        private readonly FileTransferService fileTransferService;
        private readonly TenantSettingsResource tenantSettingsResource;
        private readonly IDocumentRestClient documentRestClient;
        private readonly IDocumentsRestClient documentsRestClient;
        private readonly ICollectionRestClient collectionRestClient;
        private readonly DbExecutor dbExecutor;
        private readonly VersionFilesResource versionFilesResource;
        private readonly SettingsResource settingsResource;
        private readonly IFolderRestClient folderRestClient;
        private readonly IFoldersRestClient foldersRestClient;
        private readonly FileSystemResource fileSystemResource;

        private log4net.ILog logger = log4net.LogManager.GetLogger(typeof(UploadService));

        [Inject]
        public UploadDocumentService(
            FileTransferService fileTransferService,
            TenantSettingsResource tenantSettingsResource,
            SettingsResource settingsResource,
            IDocumentRestClient documentRestClient,
            IDocumentsRestClient documentsRestClient,
            ICollectionRestClient collectionRestClient,
            DbExecutor dbExecutor,
            VersionFilesResource versionFilesResource,
            FileSystemResource fileSystemResource,
            IFolderRestClient folderRestClient,
            IFoldersRestClient foldersRestClient)
        {
            this.fileTransferService = fileTransferService;
            this.tenantSettingsResource = tenantSettingsResource;
            this.documentRestClient = documentRestClient;
            this.documentsRestClient = documentsRestClient;
            this.dbExecutor = dbExecutor;
            this.collectionRestClient = collectionRestClient;
            this.versionFilesResource = versionFilesResource;
            this.folderRestClient = folderRestClient;
            this.foldersRestClient = foldersRestClient;
            this.fileSystemResource = fileSystemResource;
            this.settingsResource = settingsResource;
        }

        /// <summary>
        /// Flags are tested in the order DELETED, NEW, missing backend id, MOVED, RENAMED, UPDATED,
        /// and only the first match runs. For example, an entry flagged MOVED|RENAMED is only moved
        /// in this call, and an entry flagged NEW|UPDATED is only queued for upload.
        /// </summary>
        public void SyncRegistryEntry(RegistryEntry entry)
        {
            // Deletion is tested first, so a deleted entry is never uploaded even if it is also
            // flagged NEW.
            if (entry.ChangeType.HasFlag(RegistryChangeType.DELETED))
            {
                if (tenantSettingsResource.CanUserDeleteEntry(entry))
                {
                    DeleteDocument(entry);
                }
                else
                {
                    RevertDocumentDelete(entry);
                }
            }
            else if (entry.ChangeType.HasFlag(RegistryChangeType.NEW))
            {
                UploadDocument(entry);
            }
            else if(entry.BackendId == null)
            {
                //while this should never happen, we need to catch this
                logger.ErrorFormat("Cannot handle changes '{0}' as entry '{1}' has no backend id." +
                    "Uploading the document as a new document to prevent data loss.", 
                    entry.ChangeType,
                    entry.EntityId);
                
                // Without a backend id, a move, rename or update has no server document to
                // address, so the whole file is queued as a new upload.
                UploadDocument(entry);
            }
            else if (entry.ChangeType.HasFlag(RegistryChangeType.MOVED))
            {
                if (tenantSettingsResource.CanUserMoveEntry(entry))
                {
                    MoveDocument(entry);
                }
                else
                {
                    RevertDocumentMove(entry);
                }
            }
            else if (entry.ChangeType.HasFlag(RegistryChangeType.RENAMED))
            {
                if (tenantSettingsResource.CanUserRenameEntry(entry))
                {
                    // Local settings may allow the rename while the server still refuses it; the
                    // ForbiddenException is passed on so the revert can tell the user why.
                    try
                    {
                        RenameDocument(entry);
                    }
                    catch (ForbiddenException forbiddenException)
                    {
                        RevertDocumentRename(entry, forbiddenException);
                    }
                }
                else
                {
                    RevertDocumentRename(entry);
                }
            }
            else if (entry.ChangeType.HasFlag(RegistryChangeType.UPDATED))
            {
                //dont upload changes for documents that are not downloaded
                if (entry.Status.HasFlag(RegistryStatus.KEPT) || settingsResource.AutoUploadChanges)
                {
                    if (tenantSettingsResource.CanUserChangeEntry(entry))
                    {
                        // Once new content is queued, the downloaded version files stored under
                        // this backend id are removed in a separate DbExecutor call.
                        UploadDocument(entry);
                        dbExecutor.Execute((RegistryPersistence p) =>
                        {
                            versionFilesResource.DeleteAllVersionFiles(p, entry.BackendId);
                        });
                    }
                    else
                    {
                        // Without change permission the content is not sent, and a KEPT entry has
                        // its KEPT status swapped for OK.
                        if (entry.Status.HasFlag(RegistryStatus.KEPT))
                        {
                            dbExecutor.Execute((RegistryPersistence p) =>
                            {
                                p.UpdateStatus(entry.EntityId, RegistryStatus.KEPT, RegistryStatus.OK);
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renames the local entry back to the name the server currently holds and keeps its
        /// directory. For example, local C:\A\new.pdf with server name old.pdf becomes C:\A\old.pdf
        /// before UpdateWithUniqueName stores it. With no exception passed, errorCode is null and
        /// no notification is shown.
        /// </summary>
        private void RevertDocumentRename(RegistryEntry entry, ForbiddenException forbiddenException = null)
        {
            int? errorCode = forbiddenException?.ErrorResponse?.Code;

            // The server name is fetched before any registry write, so a failing REST call leaves
            // the registry untouched.
            DocumentBasicMetadata documentMetadata = documentRestClient.GetDocumentMetadata<DocumentBasicMetadata>(entry.UserId, entry.BackendId);
            // Path and display name are captured before the lambda changes the entry, so the
            // Explorer notice and the messages use the names from before the revert.
            string oldPath = entry.FilePath;
            string oldFilename = entry.DisplayName;

            dbExecutor.Execute((RegistryPersistence p) =>
            {
                // Clearing RENAMED keeps this entry from being picked up for a rename again.
                entry.ChangeType &= ~RegistryChangeType.RENAMED;

                if (errorCode == (int)ErrorResponseCode.REQUIRE_LOCK)
                {
                    entry.Status |= RegistryStatus.LOCKED;
                }

                if (errorCode == (int)ErrorResponseCode.REQUIRE_ARCHIVED)
                {
                    entry.Status |= RegistryStatus.ARCHIVED;
                }

                entry.SetFileNameAndPath(Path.GetDirectoryName(entry.FilePath), documentMetadata.Filename);
                p.UpdateWithUniqueName(entry);
            });

            ExplorerUtils.NotifyFileMoved(oldPath, entry.FilePath);

            if (errorCode == (int)ErrorResponseCode.REQUIRE_LOCK)
            {
                Notifications.ShowNotificationWindow(
                    Messages.DocumentLockedTitle,
                    string.Format(Messages.DocumentLockedText, oldFilename));
            }
            else if (errorCode == (int)ErrorResponseCode.REQUIRE_ARCHIVED)
            {
                Notifications.ShowNotificationWindow(
                    Messages.DocumentArchivedTitle,
                    string.Format(Messages.DocumentArchivedText, oldFilename));
            }
            else if (errorCode == 323 ||
                (errorCode == (int)ErrorResponseCode.INVALID_UPLOAD_STATE &&
                forbiddenException != null &&
                forbiddenException.Message != null &&
                forbiddenException.Message.ToLower().Contains("datev")))
            {
                Notifications.ShowNotificationWindow(
                    Messages.DocumentInvalidUploadStateDatevTitle,
                    string.Format(Messages.DocumentInvalidUploadStateDatevText, oldFilename));
            }
            else if (errorCode == (int)ErrorResponseCode.INVALID_UPLOAD_STATE)
            {
                Notifications.ShowNotificationWindow(
                    Messages.DocumentInvalidUploadStateTitle,
                    string.Format(Messages.DocumentInvalidUploadStateText, oldFilename));
            }
        }

        /// <summary>
        /// Only queues the entry; FileTransferService sends it later at default priority.
        /// </summary>
        private void UploadDocument(RegistryEntry entry)
        {
            fileTransferService.QueueUpload(entry.EntityId, FileTransferService.Priority.DEFAULT);
        }

        /// <summary>
        /// How the document is removed on the server depends on its state: an ERASING entry is
        /// deleted outright, an entry in a collection is removed from that collection, and any
        /// other entry is removed from its parent folder. Entries without a backend id go straight
        /// to local deletion. NotFoundException counts as already gone, so local deletion still
        /// runs. A ForbiddenException or a reported failure reverts and returns before the local
        /// file is touched.
        /// </summary>
        private void DeleteDocument(RegistryEntry registry)
        {
            if (registry.BackendId != null)
            {
                try
                {
                    if (registry.Status.HasFlag(RegistryStatus.ERASING))
                    {
                        var response = documentRestClient.DeleteDocument(registry.UserId, registry.BackendId);
                        // If the response is null, the null-conditional makes null > 0 false, so a
                        // null response counts as success.
                        if (response?.FailedDocuments.Count > 0)
                        {
                            RevertDocumentDelete(registry);
                            return;
                        }
                    }
                    else if (registry.CollectionId != null)
                    {
                        var response = collectionRestClient.RemoveDocumentFromCollection(registry.UserId, registry.BackendId, registry.CollectionId);
                        if (response?.HasFailedDocuments == true)
                        {
                            RevertDocumentDelete(registry);
                            return;
                        }
                    }
                    else
                    {
                        RegistryEntry parent = dbExecutor.ExecuteWithResult((RegistryPersistence registryPersistence) =>
                        {
                            return registryPersistence.LoadById(registry.ParentId);
                        });

                        // The parent must be a folder with a backend id. If not, the problem is
                        // only logged and the local file is still deleted below.
                        if (parent != null && parent.FileType == RegistryType.FOLDER && parent.BackendId != null)
                        {
                            folderRestClient.RemoveDocument(registry.UserId, registry.BackendId, parent.BackendId, true);
                        }
                        else
                        {
                            logger.ErrorFormat("Cannot delete document '{0}' ('{1}') it cannot be removed from any parent.", Obfuscator.Path(registry.FileName), registry.BackendId);
                        }
                    }
                }
                catch (ForbiddenException ex)
                {
                    logger.DebugFormat("Cannot delete document '{0}' ('{1}') as it is forbidden.", Obfuscator.Path(registry.FileName), registry.BackendId);
                    RevertDocumentDelete(registry, ex.ErrorResponse?.Code);
                    return;
                }
                catch (NotFoundException)
                {
                    logger.DebugFormat("Cannot delete document '{0}' ('{1}') as it cannot be found.", Obfuscator.Path(registry.FileName), registry.BackendId);
                }
            }

            // Reached after a server success, after NotFoundException, or when no parent could be
            // used.
            fileSystemResource.DeleteFile(registry);
        }

        /// <summary>
        /// In one transaction, swaps the DELETED change type for OK and, based on the error code,
        /// adds ARCHIVED or LOCKED status. The user is then told, and Explorer is signalled that
        /// the file exists again.
        /// </summary>
        private void RevertDocumentDelete(RegistryEntry registry, int? errorCode = null)
        {
            dbExecutor.ExecuteTransactional((RegistryPersistence registryPersistence) =>
            {
                registryPersistence.UpdateChangeType(registry.EntityId, RegistryChangeType.DELETED, RegistryChangeType.OK);

                if (errorCode == (int)ErrorResponseCode.REQUIRE_ARCHIVED)
                {
                    registryPersistence.UpdateStatus(registry.EntityId, RegistryStatus.OK, RegistryStatus.ARCHIVED);
                }
                else if (errorCode == (int)ErrorResponseCode.REQUIRE_LOCK)
                {
                    registryPersistence.UpdateStatus(registry.EntityId, RegistryStatus.OK, RegistryStatus.LOCKED);
                }
            });

            Notifications.ShowErrorBalloonTip?.Invoke(string.Format(Messages.DocumentCouldNotBeDeleted, registry.DisplayName));
            ExplorerUtils.NotifyFileCreated(registry.FilePath);
        }

        /// <summary>
        /// The server rename returns a new version. In one transaction, MarkAsRenamed stores the
        /// name and that version, and each downloaded version file is renamed to match it; ToList
        /// loads every version row before any of them is renamed.
        /// </summary>
        private void RenameDocument(RegistryEntry entry)
        {
            try
            {
                NewVersionUploadResponse response = documentRestClient.RenameDocument(entry.UserId, entry.BackendId, entry.FileName);

                dbExecutor.ExecuteTransactional((RegistryPersistence registryPersistence) =>
                {
                    registryPersistence.MarkAsRenamed(entry.EntityId, entry.FileName, response.Version);
                    foreach (RegistryEntry downloadedVersion in registryPersistence.LoadVersionFiles(entry.BackendId).ToList())
                    {
                        versionFilesResource.RenameVersionFileAfterLocalRename(registryPersistence, downloadedVersion, response.Version);
                    }
                });
            }
            catch(NameUnchangedException ex)
            {
                logger.Debug("Document name was not changed.", ex);
                dbExecutor.ExecuteTransactional((RegistryPersistence registryPersistence) =>
                {
                    registryPersistence.UpdateChangeType(entry.EntityId, RegistryChangeType.RENAMED, RegistryChangeType.OK);
                });
            }
        }

        private void UpdateEntry(RegistryPersistence registryPersistence, RegistryEntry entry)
        {
            if (!registryPersistence.UpdateEntry(entry))
            {
                logger.ErrorFormat("Registry entry {0} could not be updated.", entry.Id);
            }
        }

        private void MoveDocument(RegistryEntry entry)
        {
            // Entries without a backend id skip the server call and are only marked as moved
            // locally.
            if (entry.BackendId != null)
            {
                MoveSameTenants(entry, GetDestinationFolderId(entry));
            }
            // The entry is also marked as moved when MoveSameTenants reverts the move. A failed
            // move call or the TemporaryException skips it, so the move is tried again.
            dbExecutor.Execute((RegistryPersistence p) =>
            {
                p.MarkAsMoved(entry.Id, entry.ParentId);
            });
        }

        /// <summary>
        /// Needs both a known source (previous collection or folder) and a known destination
        /// (collection or destination folder id); otherwise it throws TemporaryException.
        /// BadRequestException and ForbiddenException undo the local move and are not rethrown. Any
        /// other exception is logged and rethrown, which also skips MarkAsMoved in the caller.
        /// </summary>
        private void MoveSameTenants(RegistryEntry entry, string destinationFolderId)
        {
            if ((entry.PrevCollectionId != null || entry.PrevFolderId != null) &&
                (entry.CollectionId != null || destinationFolderId != null))
            {
                try
                {
                    documentsRestClient.MoveDocuments(
                        entry.UserId,
                        new[] { entry.BackendId },
                        entry.PrevCollectionId,
                        entry.PrevFolderId,
                        entry.CollectionId,
                        destinationFolderId);
                }
                catch (Exception ex) when (ex is BadRequestException || ex is ForbiddenException)
                {
                    logger.InfoFormat(
                        "Document '{0}' cannot be moved from '{1}/{2}' to '{3}/{4}': {5}",
                        entry.BackendId,
                        entry.PrevCollectionId,
                        entry.PrevFolderId,
                        entry.CollectionId,
                        destinationFolderId, ex.Message);

                    RevertDocumentMove(entry);
                }
                catch (Exception ex)
                {
                    logger.WarnFormat("Document '{0}' could not be removed from previous collection '{1}' or folder '{2}': {3}",
                        entry.BackendId,
                        entry.PrevCollectionId,
                        entry.PrevFolderId,
                        ex);
                    throw;
                }
            }
            else
            {
                logger.InfoFormat("Document '{0}' was moved to/from a location that is not yet known in backend. This action will be retried.", entry.BackendId);
                throw new TemporaryException("Source or destination not yet synced");
            }
        }

        private void RevertDocumentMove(RegistryEntry entry)
        {
            // The previous folder wins over the previous collection when both ids are set.
            RegistryEntry oldParent = dbExecutor.ExecuteWithResult((RegistryPersistence p) => entry.PrevFolderId != null ? p.LoadFolderById(entry.PrevFolderId) : p.LoadCollectionById(entry.PrevCollectionId));

            // If the old parent is no longer in the registry, there is nowhere to move the file
            // back to, so the local file is deleted instead.
            if (oldParent != null)
            {
                fileSystemResource.MoveFile(entry, oldParent.Id);
            }
            else
            {
                fileSystemResource.DeleteFile(entry, true);
            }
        }

        /// <summary>
        /// Returns the new parent's backend id only when that parent is a folder. It returns null
        /// when the parent is a collection or is not in the registry, and MoveSameTenants then
        /// relies on CollectionId. For example, a document dropped into a collection root yields
        /// null, and the move targets only the collection.
        /// </summary>
        private string GetDestinationFolderId(RegistryEntry entry)
        {
            string destinationFolderId = null;

            RegistryEntry newParent = dbExecutor.ExecuteWithResult((RegistryPersistence p) =>
            {
                return p.LoadById(entry.ParentId);
            });

            if (newParent != null && newParent.FileType.IsFolder())
            {
                destinationFolderId = newParent.BackendId;
            }

            return destinationFolderId;
        }
    }
}
