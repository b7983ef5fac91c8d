/*
 * Adds an existing document to another remote collection or folder and mirrors that in the
 * registry and on disk. Each Add method calls the REST client first. Only then, if the new parent
 * is known locally, is the document's entry moved, deleted or copied, with a download queued when
 * the local copy needs one. Local failures are logged and left to be done later. It also reports
 * which collections and folder paths hold a document, taken from its full remote metadata.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Service.Download;
using TorneTor.Service.Transfer;
using TorneTor.Utils;
using log4net;
using Ninject;
using System;
using System.Collections.Generic;
using System.Linq;
using static TorneTor.Service.Transfer.FileTransferService;

namespace TorneTor.Resource
{
    public class DocumentResource
    {
        private ILog logger = LogManager.GetLogger(typeof(DocumentResource));
        private readonly DownloadDocumentService downloadDocumentService;
        private readonly IDocumentRestClient documentRestClient;
        private readonly ICollectionRestClient collectionRestClient;
        private readonly IFolderRestClient folderRestClient;
        private readonly IFoldersRestClient foldersRestClient;
        private readonly SyncStatusResource syncStatusResource;
        private readonly SettingsResource settingsResource;
        private readonly FileSystemResource fileSystemResource;
        private readonly FileTransferService fileTransferService;
        private readonly RegistryPersistence registryPersistence;
        private readonly DbExecutor dbExecutor;

        [Inject]
        public DocumentResource(DownloadDocumentService downloadDocumentService, IDocumentRestClient documentRestClient, ICollectionRestClient collectionRestClient, 
            IFolderRestClient folderRestClient, IFoldersRestClient foldersRestClient, SyncStatusResource syncStatusResource, SettingsResource settingsResource, 
            FileSystemResource fileSystemResource, FileTransferService fileTransferService, RegistryPersistence registryPersistence,
            DbExecutor dbExecutor)
        {
            this.downloadDocumentService = downloadDocumentService;
            this.documentRestClient = documentRestClient;
            this.collectionRestClient = collectionRestClient;
            this.folderRestClient = folderRestClient;
            this.foldersRestClient = foldersRestClient;
            this.syncStatusResource = syncStatusResource;
            this.settingsResource = settingsResource;
            this.fileSystemResource = fileSystemResource;
            this.fileTransferService = fileTransferService;
            this.registryPersistence = registryPersistence;
            this.dbExecutor = dbExecutor;
        }

        /// <summary>
        /// Returns false when the server reports failed documents or any exception is thrown; a
        /// null response counts as success. A true result only means the remote call worked, since
        /// the local entry step swallows its own errors.
        /// </summary>
        public bool AddDocumentToCollection(RegistryEntry document, string collection)
        {
            try
            {
                var response = collectionRestClient.AddDocumentToCollection(document.UserId, document.BackendId, collection);
                var hasFailedDocuments = response?.HasFailedDocuments ?? false;
                if (hasFailedDocuments)
                {
                    return false;
                }

                var newParent = registryPersistence.LoadCollectionById(collection);
                if (newParent != null)
                {
                    TryCreateLocalRegistryEntry(document, newParent);
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Registry entry for document '{0}' could not be added to collection '{1}': {2}", document.BackendId, collection, ex);
                return false;
            }
        }

        /// <summary>
        /// No response is inspected here: the remote call finishing without an exception is taken
        /// as success.
        /// </summary>
        public bool AddDocumentToFolder(RegistryEntry document, string folder)
        {
            try
            {
                folderRestClient.AddDocument(document.UserId, document.BackendId, folder);
                var newParent = registryPersistence.LoadFolderById(folder);
                if (newParent != null)
                {
                    TryCreateLocalRegistryEntry(document, newParent);
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Registry entry for document '{0}' could not be added to folder '{1}': {2}", document.BackendId, folder, ex);
                return false;
            }
        }

        /// <summary>
        /// Local registry errors are logged at debug level and swallowed, so a remote add that
        /// already succeeded is still reported as true.
        /// </summary>
        private void TryCreateLocalRegistryEntry(RegistryEntry document, RegistryEntry newParent)
        {
            try
            {
                CreateLocalRegistryEntry(document, newParent);
            }
            catch (Exception ex)
            {
                logger.DebugFormat("Registry entry for document '{0}' could not be created. Will be done with timeline event. {1}", document.BackendId, ex);
            }
        }

        /// <summary>
        /// If the document already has an entry in the root branch of the new parent's path, no
        /// copy is made. The file is moved under the new parent when that path is synced or cloud
        /// view is on, and deleted otherwise. Else a cloned entry is stored under the new parent,
        /// but only for a synced path or under cloud view; other parents get no entry.
        /// </summary>
        private void CreateLocalRegistryEntry(RegistryEntry document, RegistryEntry newParent)
        {
            var fileEntry = RegistryEntryUtils.FindEntryInRootBranchOf(registryPersistence, document.BackendId, newParent.FilePath);
            if (fileEntry != null)
            {
                if (RegistryEntryUtils.IsSyncedPath(registryPersistence, newParent.FilePath) || settingsResource.UseCloudView)
                {
                    fileSystemResource.MoveFile(document, newParent.Id);
                }
                else
                {
                    fileSystemResource.DeleteFile(document, true);
                }
                return;
            }

            var newEntry = CreateRegistryEntry(document, newParent);

            // Set inside the transaction so the sync-status update and Explorer notification run
            // only after a store, once the transaction has finished.
            var stored = false;
            dbExecutor.Transactional(() =>
            {
                if (RegistryEntryUtils.IsSyncedPath(registryPersistence, newParent.FilePath))
                {
                    // Only a synced path queues a download; under cloud view the entry is stored
                    // without one.
                    DownloadIfNeccessary(document);
                    registryPersistence.StoreWithUniqueName(newEntry);
                    stored = true;
                }
                else if (settingsResource.UseCloudView)
                {
                    registryPersistence.StoreWithUniqueName(newEntry);
                    stored = true;
                }
            });

            if (stored)
            {
                syncStatusResource.UpdateSyncStatusByRegistryId(newEntry.ParentId);
                ExplorerUtils.NotifyFileCreated(newEntry.FilePath);
            }
        }

        /// <summary>
        /// Queues a download only when the entry has no checksum or carries UPDATE_CHECKSUM; an
        /// entry with a checksum and no such flag is left as is.
        /// </summary>
        private void DownloadIfNeccessary(RegistryEntry document)
        {
            if (document.Checksum == null || document.Status.HasFlag(RegistryStatus.UPDATE_CHECKSUM))
            {
                fileTransferService.QueueDownload(document.EntityId, Priority.DEFAULT);
            }
        }

        /// <summary>
        /// Unlike DownloadIfNeccessary, queues the download without checking the checksum or
        /// status.
        /// </summary>
        public void ReDownloadDocument(RegistryEntry document)
        {
            fileTransferService.QueueDownload(document.EntityId, Priority.DEFAULT);
        }

        /// <summary>
        /// Copies the document entry and reparents it. Id is cleared so the copy is not tied to the
        /// source entry's id. Collection and parent come from the new parent, and the path is built
        /// from the parent's path and the original file name.
        /// </summary>
        private static RegistryEntry CreateRegistryEntry(RegistryEntry document, RegistryEntry newParent)
        {
            var newEntry = document.Clone();
            newEntry.Id = null;
            newEntry.CollectionId = newParent.CollectionId;
            newEntry.ParentId = newParent.Id;

            newEntry.SetFileNameAndPath(newParent.FilePath, document.FileName);
            return newEntry;
        }
        
        /// <summary>
        /// Returns the visible collection ids as Item1 and the path elements of every folder
        /// holding the document as Item2. Both come from a fresh metadata request, not from the
        /// local registry.
        /// </summary>
        public Tuple<IEnumerable<String>, IEnumerable<String>>  GetRestrictedPlacesForDocument(RegistryEntry document)
        {
            var metadata = documentRestClient.GetDocumentMetadata<DocumentFullMetadata>(document.UserId, document.BackendId);
            return Tuple.Create(GetRestrictedCollectionIds(metadata), GetRestrictedFolderIds(document, metadata.Folders));
        }

        private static IEnumerable<String> GetRestrictedCollectionIds(DocumentFullMetadata metadata)
        {
            // A missing collection block or visible list gives an empty array, never null.
            IEnumerable<String> visible = metadata.Collections?.Visible;
            return visible ?? new string[] {};
        }

        /// <summary>
        /// A null or empty folder list returns an empty array without a REST call. Otherwise each
        /// folder's Path is flattened in order with duplicates kept: folders with paths [R, A] and
        /// [R, B] give R, A, R, B. A null response or folder list gives null rather than an empty
        /// sequence.
        /// </summary>
        private IEnumerable<String> GetRestrictedFolderIds(RegistryEntry document, IEnumerable<String> folders)
        {
            if (folders == null || !folders.Any())
            {
                return new string[] {};
            }

            var folderFields = FolderFields.GetDefaultWith();
            var response = foldersRestClient.GetFolders(document.UserId, null, null, null, null, folders, folderFields);
            return response?.Folders?.SelectMany(f => f.Path);
        }
    }
}
