/*
 * Sends a locally stored file to the backend, either as a new version of a known document or as a
 * new document, and writes the resulting backend id, checksum, version and metadata back to the
 * registry entries. UploadDocument runs everything inside one database executor call with a
 * cancellation context for the UP direction. The presence of a backend id selects the branch.
 * Cancellation during hashing or upload, in its various forms, is mapped to
 * FileTransferCancelledException. A new document may also raise a constraint conflict and partial
 * folder failures, which are repaired afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;
using Ninject;
using SQLiteException = System.Data.SQLite.SQLiteException;

namespace TorneTor.Service.Transfer
{
    public class FileUploader
    {
        /// <summary>
        /// Version recorded for a document that was just created on the backend.
        /// </summary>
        private const int INITIAL_DOCUMENT_VERSION = 1;

        private readonly DbExecutor dbExecutor;
        private readonly IDocumentsRestClient documentsRestClient;
        private readonly IDocumentRestClient documentRestClient;
        private readonly FileUtils fileUtils;

        private ILog logger = LogManager.GetLogger(typeof(FileUploader));

        [Inject]
        public FileUploader(DbExecutor dbExecutor, IDocumentRestClient documentRestClient, IDocumentsRestClient documentsRestClient, FileUtils fileUtils)
        {
            this.dbExecutor = dbExecutor;
            this.documentsRestClient = documentsRestClient;
            this.documentRestClient = documentRestClient;
            this.fileUtils = fileUtils;
        }
        internal void UploadDocument(FileTransferContext context)
        {
            dbExecutor.Execute<RegistryPersistence>(registryPersistence =>
            {
                using (var cancellationContext = TaskManagementUtil.CreateCancellationContext(context.RegistryIds, FileTransferDirection.UP))
                {
                    // A known backend id means the document exists remotely and gets a new
                    // version; a null one, such as after DisconnectDocumentFromBackend, creates a
                    // document instead.
                    if (context.BackendId != null)
                    {
                        UploadNewVersion(registryPersistence, context, cancellationContext);
                    }
                    else
                    {
                        UploadNewDocument(registryPersistence, context, cancellationContext);
                    }
                }
            });
        }

        private void UploadNewVersion(RegistryPersistence registryPersistence, FileTransferContext context, TaskManagementUtil.SyncCancellationContext cancellationContext)
        {
            string path = context.InternalFilePath;
            var checksum = GetChecksum(path, cancellationContext.Token);
            // The stored checksum is compared case-insensitively with the fresh hash; equal values
            // mean nothing changed since the last sync, so only the LOCAL flag is reset.
            if (!string.Equals(checksum, context.Checksum, StringComparison.OrdinalIgnoreCase))
            {
                try 
                {
                    var result = UploadNewVersionInCancellationContext(context, cancellationContext, path);
                    // The backend returns the new version number, which is stored together with
                    // the checksum computed before the upload.
                    UpdateRegistryEntries(registryPersistence, context, checksum, context.BackendId, result.Version);
                }
                catch (NotFoundException)
                {
                    logger.WarnFormat("Cannot upload new version for document '{0}' as it cannot be found. Will re-try as new document.", context.BackendId);
                    // Clearing the backend id, checksum and version sends the next attempt down
                    // the new-document path; the exception is rethrown so this attempt still
                    // fails.
                    DisconnectDocumentFromBackend(registryPersistence, context);
                    throw;
                }
            }
            else
            {
                logger.InfoFormat("Not uploading document '{0}' ('{1}') again as it has no local changes.", Obfuscator.Path(context.FileName), context.EntityId);
                registryPersistence.UpdateChangeType(context.EntityId, RegistryChangeType.LOCAL, RegistryChangeType.NONE);
            }

        }

        private string GetChecksum(string path, CancellationToken token)
        {
            try
            {
                return fileUtils.CalculateSha1Hash(path, token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation while hashing surfaces as the same transfer-specific exception that
                // the upload steps use.
                throw new FileTransferCancelledException();
            }
        }

        private NewVersionUploadResponse UploadNewVersionInCancellationContext(FileTransferContext context, TaskManagementUtil.SyncCancellationContext cancellationContext, string path)
        {
            try
            {
                return documentRestClient.UploadNewVersion(context.UserId, context.BackendId, context.FileName, path, cancellationContext.Token);
            }
            catch (WebException webException) when (webException.Message?.Contains("canceled") ?? false)
            {
                throw new FileTransferCancelledException();
            }
            catch (RestClientException) when (cancellationContext.Token.IsCancellationRequested)
            {
                throw new FileTransferCancelledException();
            }
        }

        private void UploadNewDocument(RegistryPersistence registryPersistence, FileTransferContext context, TaskManagementUtil.SyncCancellationContext cancellationContext)
        {
            string path = context.InternalFilePath;
            var checksum = GetChecksum(path, cancellationContext.Token);
            List<string> localCollectionIds = context.Collections.ToList();
            List<string> folders = GetFolders(registryPersistence, context);
            IEnumerable<string> collections = registryPersistence.GetCollectionIdsForFolderIds(folders);
            // Collections already reached through the target folders are dropped, e.g. local
            // collections A and B with folders linked to B send only A explicitly.
            List<string> remainingCollectionIds = localCollectionIds.Except(collections).ToList();

            // The upload happens before any registry write, so a failure here leaves the entries
            // unchanged.
            var uploadDocumentResponse = UploadNewDocumentInCancellationContext(context, cancellationContext, path, remainingCollectionIds, folders);

            try
            {

                UpdateRegistryEntries(registryPersistence, context, checksum, uploadDocumentResponse.Id, INITIAL_DOCUMENT_VERSION);
            }
            catch (SQLiteException sqlException) when (sqlException.ErrorCode == 19)
            {
                if (RemoveOtherEntityAddedByTimeline(registryPersistence, uploadDocumentResponse))
                {
                    UpdateRegistryEntries(registryPersistence, context, checksum, uploadDocumentResponse.Id, INITIAL_DOCUMENT_VERSION);
                }
            }
            // Folder placement failures reported by the server are handled once the registry write
            // has been attempted.
            HandleAddToFolderErrors(registryPersistence, uploadDocumentResponse);
        }

        private static bool RemoveOtherEntityAddedByTimeline(RegistryPersistence registryPersistence, UploadDocumentResponse response)
        {
            // Only FILE entities are searched; the method returns false when none holds that
            // backend id.
            var otherEntityId = registryPersistence.GetEntityIdForBackendId(response.Id, new RegistryType[] { RegistryType.FILE });

            if (otherEntityId != null)
            {
                registryPersistence.ScheduleDocumentsForDeletionByEntityId(otherEntityId);
                registryPersistence.DeleteByEntityId(otherEntityId);
                return true;
            }

            return false;
        }

        private List<string> GetFolders(RegistryPersistence registryPersistence, FileTransferContext context)
        {
            // Parent ids that are missing from the registry, or that are not folders, map to null
            // and are dropped; duplicate folder ids are removed.
            return context.Parents.Select(e => GetFolderId(registryPersistence, e)).Where(e => e != null).Distinct().ToList();
        }

        private UploadDocumentResponse UploadNewDocumentInCancellationContext(FileTransferContext context, TorneTor.Utils.TaskManagementUtil.SyncCancellationContext cancellationContext, string path, List<string> collections, List<string> folders)
        {
            try
            {
                return documentsRestClient.UploadDocument(context.UserId, context.FileName, path, context.VersionDate, collections, folders, true, cancellationContext.Token);
            }
            catch (WebException webException) when (webException.Message?.Contains("canceled") ?? false)
            {
                throw new FileTransferCancelledException();
            }
            catch (RestClientException) when (cancellationContext.Token.IsCancellationRequested)
            {
                throw new FileTransferCancelledException();
            }
        }

        private void HandleAddToFolderErrors(RegistryPersistence registryPersistence, UploadDocumentResponse response)
        {
            if (response.HasFailedFolders)
            {
                // Under each folder the server could not add the document to, that document's
                // entry gets the MOVED flag on top of its other flags; unknown folder ids and
                // missing entries are skipped.
                MarkFailedEntriesAsMoved(registryPersistence, response.Id, response.UploadActions.AddToFolder.Failed);
            }
        }

        private static void MarkFailedEntriesAsMoved(RegistryPersistence registryPersistence, string backendId, List<string> failedFolderIds)
        {
            foreach (var folderId in failedFolderIds)
            {
                var folderEntry = registryPersistence.LoadByBackendId(folderId, RegistryType.FOLDER).FirstOrDefault();
                if (folderEntry != null)
                {
                    var fileEntry = registryPersistence.LoadByBackendIdAndParentId(backendId, folderEntry.Id);
                    if (fileEntry != null)
                    {
                        fileEntry.ChangeType |= RegistryChangeType.MOVED;
                        registryPersistence.UpdateEntry(fileEntry);
                    }
                }

            }
        }

        private void UpdateRegistryEntries(RegistryPersistence registryPersistence, FileTransferContext context, string checksum, string backendId, long version)
        {
            registryPersistence.UpdateEntriesByEntityId(context.EntityId, backendId, checksum, version);
            var changeType = RegistryChangeType.CREATED | RegistryChangeType.VERSIONED;
            // The file is hashed again after the upload, and LOCAL is among the flags passed to
            // UpdateChangeType only when the file on disk still has the checksum that was
            // uploaded.
            if (checksum == fileUtils.CalculateSha1Hash(context.InternalFilePath))
            {
                changeType |= RegistryChangeType.LOCAL;
            }
            registryPersistence.UpdateChangeType(context.EntityId, changeType, RegistryChangeType.NONE);

            var metadata = documentRestClient.GetDocumentMetadata<DocumentBasicMetadata>(context.UserId, backendId);

            // The document date falls back to the version date when the backend has none; these
            // dates are stored and also applied to the local file's timestamps.
            var documentDate = metadata.DocumentDate ?? metadata.VersionDate;


            registryPersistence.UpdateMetadata(context.EntityId, documentDate, metadata.UploadDate, metadata.Size);
            fileUtils.SetFiletime(context.InternalFilePath, metadata.UploadDate, documentDate);
        }

        private void DisconnectDocumentFromBackend(RegistryPersistence registryPersistence, FileTransferContext context)
        {
            // A null backend id and checksum with version 0 make the entity look as if it was
            // never uploaded.
            registryPersistence.UpdateEntriesByEntityId(context.EntityId, null, null, 0);
        }
        private string GetFolderId(RegistryPersistence registryPersistence, string parentId)
        {
            var parentRegistryEntry = registryPersistence.LoadById(parentId);
            // Returns the parent's backend id only for a folder entry; a missing parent or a
            // non-folder yields null, which GetFolders filters out.
            return parentRegistryEntry != null && parentRegistryEntry.FileType.IsFolder() ? parentRegistryEntry.BackendId : null;
        }
    }
}
