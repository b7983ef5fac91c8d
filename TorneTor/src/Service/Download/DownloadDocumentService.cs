/*
 * Applies backend timeline events about documents to the local registry and file system. These
 * cover additions to and removals from collections or folders, moves, renames, new versions, lock
 * changes, ownership changes, deletion and restore from trash. Every public Handle method reads
 * ids from the timeline entry's details and looks up matching registry entries; most then fetch
 * fresh metadata from the REST client to confirm the event still holds before creating, moving,
 * renaming, deleting or queueing downloads. New local documents go through
 * AddLocalDocumentIfNeeded, which stores the registry row in a transaction and then chooses
 * between a full download and a version-file download. After a change, the handlers refresh the
 * sync status of the affected entry or its parent and notify Explorer where a file appears or
 * changes.
 */
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Exceptions;
using TorneTor.Resource;
using TorneTor.Service.Transfer;
using TorneTor.Utils;
using log4net;
using Ninject;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorneTor.Service.Download
{
    /**
     * Handles downloading of information or complete documents from the backend
     */
    public class DownloadDocumentService
    {
        private ILog logger = LogManager.GetLogger(typeof(DownloadDocumentService));
        private readonly IDocumentRestClient documentRestClient;
        private readonly FileSystemResource fileSystemResource;
        private readonly RegistryPersistence registryPersistence;
        private readonly VersionFilesResource versionFilesResource;
        private readonly SyncStatusResource syncStatusResource;
        private readonly SettingsResource settingsResource;
        private readonly MoveTargetResource moveTargetResource;
        private readonly DbExecutor dbExecutor;
        private readonly FileUtils fileUtils;
        private readonly FileTransferService fileTransferService;

        /// <summary>
        /// Ninject supplies all ten collaborators here, and the constructor stores them without
        /// checks. The service keeps no other state, so handlers share only these injected
        /// resources.
        /// </summary>
        [Inject]
        public DownloadDocumentService(
                IDocumentRestClient documentRestClient,
                FileTransferService fileTransferService,
                DbExecutor dbExecutor,
                FileSystemResource fileSystemResource,
                RegistryPersistence registryPersistence,
                VersionFilesResource versionFilesResource,
                SyncStatusResource syncStatusResource,
                SettingsResource settingsResource,
                MoveTargetResource moveTargetResource,
                FileUtils fileUtils
            ) {
            this.documentRestClient = documentRestClient;
            this.fileSystemResource = fileSystemResource;
            this.dbExecutor = dbExecutor;
            this.registryPersistence = registryPersistence;
            this.versionFilesResource = versionFilesResource;
            this.syncStatusResource = syncStatusResource;
            this.settingsResource = settingsResource;
            this.moveTargetResource = moveTargetResource;
            this.fileTransferService = fileTransferService;
            this.fileUtils = fileUtils;
        }

        /// <summary>
        /// Cheap local checks run first, so no metadata is fetched when the document already sits
        /// in this collection or the collection has no local entry. After fetching, the document is
        /// added only if the backend still lists the collection as visible. It goes under its
        /// matching local folder if one exists; otherwise it goes at the collection root, but only
        /// for a SYNC_COLLECTION. In any other case nothing is added.
        /// </summary>
        public void HandleDocumentAddedToCollection(TimelineEntry entry, String userId)
        {
            String documentId = entry.GetStringDetail("document-id");
            String collectionId = entry.GetStringDetail("collection");

            // The same backend id already registered in this collection makes the event a
            // duplicate, so it returns before any REST call.
            if(registryPersistence.LoadByBackendIdAndCollectionId(documentId, collectionId) != null)
            {
                return;
            }

            RegistryEntry collectionEntry = registryPersistence.LoadCollectionById(collectionId);

            if(collectionEntry == null)
            {
                logger.DebugFormat("Not adding document '{0}' to collection '{1}' as collection does not exist locally.", documentId, collectionId);
                return;
            }

            var documentMetadata = documentRestClient.GetDocumentMetadata(userId, documentId);
            // folderEntry ends up null when no local parent is found for the document's folder in
            // this collection; the branches below handle that case.
            RegistryEntry folderEntry = RegistryEntryUtils.GetParentRegistryEntry(registryPersistence, GetFolderIdInCollection(documentMetadata, collectionId), collectionId);
            // The metadata may show the document has left the collection since the event was
            // produced, and then nothing is created.
            if(IsDocumentInCollection(collectionId, documentMetadata))
            {
                if(folderEntry != null)
                {
                    AddLocalDocumentIfNeeded(folderEntry.Id, documentMetadata);
                } else if(collectionEntry.Status.HasFlag(RegistryStatus.SYNC_COLLECTION))
                {
                    logger.DebugFormat("Adding document '{0}' to collection '{1}' as folder entry was not found.", documentId, collectionId);
                    AddLocalDocumentIfNeeded(collectionEntry.Id, documentMetadata);
                } else
                {
                    logger.DebugFormat("Not adding document '{0}' to collection '{1}' as parent entry was not found.", documentId, collectionId);
                }
            }
        }

        /// <summary>
        /// Returns null when the document is in no folder, whether Folders is null or an empty
        /// list; otherwise the registry picks which of those folders belongs to the given
        /// collection.
        /// </summary>
        private string GetFolderIdInCollection(DocumentFullMetadata documentMetadata, string collectionId) {
            if(documentMetadata.Folders != null && documentMetadata.Folders.Any()) {
                return registryPersistence.GetFolderIdToCollection(documentMetadata.Folders, collectionId);
            }
            return null;
        }

        /// <summary>
        /// Only events where the current user is either the new or the previous owner change
        /// anything. Only the first registry entry found for the document is updated, with DRAFT
        /// and NONE swapped between the two branches.
        /// </summary>
        public void HandleDocumentOwnershipChanged(TimelineEntry entry, String userId)
        {
            String documentId = entry.GetStringDetail("document-id");
            String newOwner = entry.GetStringDetail("new-owner");
            String previousOwner = null;

            // The previous owner can arrive under either of two keys. Without both, the event is
            // logged as an error and dropped, since the branches below need it to tell whether the
            // user lost ownership.
            if (entry.Details.ContainsKey("previous-owner")){
                previousOwner = entry.GetStringDetail("previous-owner");
            } else if (entry.Details.ContainsKey("previous-owner-id")){
                previousOwner = entry.GetStringDetail("previous-owner-id");
            }
            else {
                logger.ErrorFormat("Timeline event '{0}' does not contain any previous owner information", entry.Id);
                return;
            }

            if(userId != newOwner && userId != previousOwner)
            {
                return;
            }

            // FirstOrDefault over the projected ids yields null when the document has no registry
            // entry, which ends the handler.
            String entityId = registryPersistence.LoadByBackendId(documentId).Select(a => a.EntityId).FirstOrDefault();

            if(entityId == null)
            {
                return;
            }

            // If the user is both the new and the previous owner, this first branch wins.
            if(newOwner == userId)
            {
                registryPersistence.UpdateStatus(entityId, RegistryStatus.NONE, RegistryStatus.DRAFT);
            } else if(previousOwner == userId)
            {
                registryPersistence.UpdateStatus(entityId, RegistryStatus.DRAFT, RegistryStatus.NONE);
            }
        }

        /// <summary>
        /// Re-adds a restored document under every local folder it belongs to, then at the root of
        /// each visible collection not already covered by one of those folders. Example: a document
        /// in folder F of collection C, plus collection D, is added under F and at D's root, but
        /// not again at C's root. A null document-id does nothing.
        /// </summary>
        public void HandleDocumentRestoredFromTrash(TimelineEntry entry, string userId)
        {
            String documentId = entry.GetStringDetail("document-id");
            if (documentId != null)
            {
                var handledCollections = new HashSet<string>();
                var documentMetadata = documentRestClient.GetDocumentMetadata<DocumentFullMetadata>(userId, documentId);
                if (documentMetadata.Folders != null)
                {
                    foreach (string folderId in documentMetadata.Folders) {
                        RegistryEntry folderEntry = registryPersistence.LoadFolderById(folderId);
                        if (folderEntry != null)
                        {
                            AddLocalDocumentIfNeeded(folderEntry.Id, documentMetadata);
                            // A folder entry with no CollectionId is still used as a parent but
                            // marks no collection as handled.
                            if (folderEntry.CollectionId != null){
                                handledCollections.Add(folderEntry.CollectionId);
                            }
                        }
                    }
                }

                if (documentMetadata.Collections != null)
                {
                    // The filter uses the collections gathered in the folder loop above, so that
                    // loop must run first.
                    foreach (string collectionId in documentMetadata.Collections.Visible.Where(c => !handledCollections.Contains(c)))
                    {
                        RegistryEntry collectionEntry = registryPersistence.LoadCollectionById(collectionId);
                        if (collectionEntry != null)
                        {
                            AddLocalDocumentIfNeeded(collectionEntry.Id, documentMetadata);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Null-tolerant: missing Collections or a null Visible list count as not in the
        /// collection.
        /// </summary>
        private bool IsDocumentInCollection(String collectionId, IDocumentSharingMetadata documentMetadata)
        {
            List<string> collections = documentMetadata.Collections?.Visible;
            return collections != null && collections.Contains(collectionId);
        }

        /// <summary>
        /// CreateDocumentEntry returns null when an entry already exists under this parent, when
        /// the parent is unknown, or when the parent is outside a synced path while cloud view is
        /// off; then nothing else happens. Otherwise Explorer is notified and the sync status
        /// refreshed before any transfer. After that it queues a full download if the synced store
        /// asked for one, or else fetches the latest version file when the document has a conflict.
        /// </summary>
        public void AddLocalDocumentIfNeeded<T>(string parentId, T documentMetadata) where T : IDocumentBasicMetadata, IDocumentLockMetadata
        {
            bool needsDownload;
            RegistryEntry registryEntry = CreateDocumentEntry(parentId, documentMetadata, out needsDownload);

            if (registryEntry == null) 
            {
                return;
            }

            ExplorerUtils.NotifyFileCreated(registryEntry.FilePath);
            syncStatusResource.UpdateSyncStatusByEntityId(registryEntry.EntityId);

            if (needsDownload)
            {
                DownloadDocumentFromServer(registryEntry, documentMetadata);
            } else if (registryPersistence.HasConflict(documentMetadata.Id))
            {
                DownloadLatestVersionFile(documentMetadata, registryEntry);
            }

        }

        /// <summary>
        /// The resource decides which latest version file applies and whether it still needs
        /// fetching; only then is the returned value queued with the transfer service.
        /// </summary>
        private void DownloadLatestVersionFile<T>(T documentMetadata, RegistryEntry registryEntry) where T : IDocumentBasicMetadata
        {
            bool needsDownload;
            string latestVersionFile = versionFilesResource.DownloadLatestVersionFile(registryPersistence, documentMetadata, registryEntry, out needsDownload);
            if (needsDownload)
            {
                fileTransferService.QueueDownload(latestVersionFile);
            }
        }

        /// <summary>
        /// The existence check and the insert run in one transaction so they are not split by other
        /// writes. The out parameter goes through a local because C# lambdas cannot capture out
        /// parameters.
        /// </summary>
        private RegistryEntry CreateDocumentEntry<T>(string parentId, T documentMetadata, out bool needsDownload) where T : IDocumentBasicMetadata, IDocumentLockMetadata
        {
            RegistryEntry entry = null;
            bool _needsDownload = false;
            dbExecutor.Transactional(() =>
            {
                // Duplicates are judged per parent, so the same document may have entries under
                // several folders or collections.
                RegistryEntry existingEntry = registryPersistence.LoadByBackendIdAndParentId(documentMetadata.Id, parentId);
                if (existingEntry != null)
                {
                    logger.DebugFormat("Document '{0}' already exists at target location.", documentMetadata.Id);
                    return;
                }

                RegistryEntry parentEntry = registryPersistence.LoadById(parentId);
                if (parentEntry != null)
                {
                    // A synced parent gets a synced entry that may need a download; otherwise,
                    // with cloud view on, a cloud entry is stored, which never requests a
                    // download. With neither, entry stays null.
                    if (RegistryEntryUtils.IsSyncedPath(registryPersistence, parentEntry.FilePath))
                    {
                        entry = RegistryEntryUtils.StoreNewSyncedDocumentEntry(registryPersistence, parentEntry, documentMetadata, out _needsDownload);
                    }
                    else if (settingsResource.UseCloudView)
                    {
                        entry = RegistryEntryUtils.StoreNewCloudDocumentEntry(registryPersistence, parentEntry, documentMetadata);
                    }
                }
            });
            // Copied only after the transaction has completed, so the caller sees the value the
            // store produced.
            needsDownload = _needsDownload;
            return entry;
        }

        /// <summary>
        /// Avoids a download when another entry of the same document already holds this version
        /// with a checksum. For example, if version 5 is already fetched in collection A, the entry
        /// in collection B copies its version, checksum and name. The entry being updated is
        /// excluded by Id. Collaboration entries only get metadata; the rest queue a download. Sync
        /// status is refreshed in every case.
        /// </summary>
        public void DownloadUpdatedDocument(RegistryEntry documentRegistry, IDocumentBasicMetadata documentMetadata)
        {
            RegistryEntry existingEntry = registryPersistence.LoadByBackendId(documentMetadata.Id)
                .FirstOrDefault(e => e.Version == documentMetadata.Version && e.Checksum != null && e.Id != documentRegistry.Id);
            if (existingEntry != null)
            {
                documentRegistry.Version = existingEntry.Version;
                documentRegistry.Checksum = existingEntry.Checksum;
                // The file name is aligned with the entry whose version was copied before the row
                // is saved.
                if (documentRegistry.FileName != existingEntry.FileName)
                {
                    documentRegistry.Rename(existingEntry.FileName);
                }
                registryPersistence.UpdateWithUniqueName(documentRegistry);
            }
            else if (documentRegistry.Status.HasFlag(RegistryStatus.HAS_COLLABORATION))
            {
                fileSystemResource.UpdateMetadata(documentMetadata, documentRegistry);
            }
            else if (!documentRegistry.Status.HasFlag(RegistryStatus.HAS_COLLABORATION))
            {
                DownloadDocumentFromServer(documentRegistry, documentMetadata);
            }
            syncStatusResource.UpdateSyncStatusByEntityId(documentRegistry.EntityId);
        }

        /// <summary>
        /// Metadata is written to the entry before the download is queued by EntityId. The returned
        /// task completes with the transfer result, though callers in this class ignore it.
        /// </summary>
        public Task<string> DownloadDocumentFromServer(RegistryEntry entry, IDocumentBasicMetadata documentMetadata)
        {
            fileSystemResource.UpdateMetadata(documentMetadata, entry);
            return fileTransferService.QueueDownload(entry.EntityId);
        }

        /// <summary>
        /// Only "create-new-version" locks are handled, and only the first registry entry of the
        /// document is flagged. LOCKED_BY_SELF is added when the event's creator is the current
        /// user, giving either the single flag or both flags combined.
        /// </summary>
        public void HandleDocumentLocked(TimelineEntry entry, String userId)
        {
            var documentId = entry.GetStringDetail("document-id");
            if(entry.GetStringDetail("lock") == "create-new-version")
            {
                var documentEntry = registryPersistence.LoadByBackendId(documentId).FirstOrDefault();
                if(documentEntry != null)
                {
                    var newStatus = RegistryStatus.LOCKED_NEW_VERSION_REQUIRED;
                    if(entry.Creator == userId)
                    {
                        newStatus |= RegistryStatus.LOCKED_BY_SELF;
                    }
                    registryPersistence.UpdateStatus(documentEntry.EntityId, RegistryStatus.NONE, newStatus);
                    ExplorerUtils.NotifyItemUpdated(documentEntry.FilePath);
                }
            }
        }

        /// <summary>
        /// Mirrors HandleDocumentLocked with the combined flags as the second argument, so one call
        /// covers both forms of the lock, whoever unlocks. Other lock kinds are ignored.
        /// </summary>
        public void HandleDocumentUnlocked(TimelineEntry entry, String userId)
        {
            var documentId = entry.GetStringDetail("document-id");
            if(entry.GetStringDetail("lock") == "create-new-version")
            {
                var documentEntry = registryPersistence.LoadByBackendId(documentId).FirstOrDefault();
                if(documentEntry != null)
                {
                    registryPersistence.UpdateStatus(documentEntry.EntityId, 
                        RegistryStatus.LOCKED_NEW_VERSION_REQUIRED | RegistryStatus.LOCKED_BY_SELF, 
                        RegistryStatus.NONE);
                    ExplorerUtils.NotifyItemUpdated(documentEntry.FilePath);
                }
            }
        }

        /// <summary>
        /// Returns before any REST call when the document has no local entries. Each entry is then
        /// checked on its own: entries with an upload in progress or the same version are skipped.
        /// If the entry has local changes or its file is locked, the new version is kept as a
        /// separate version file. Otherwise the document file itself is updated.
        /// </summary>
        public void HandleDocumentVersionChanged(TimelineEntry entry, String userId)
        {
            String documentId = entry.GetStringDetail("document-id");
            var registryEntries = registryPersistence.LoadByBackendId(documentId).ToList();
            if (!registryEntries.Any())
            {
                return;
            }

            var documentMetadata = documentRestClient.GetDocumentMetadata<DocumentBasicMetadata>(userId, documentId);
            foreach (var registryEntry in registryEntries)
            {
                // Any version difference counts, not just a higher one: local version 4 and remote
                // version 3 still update.
                if(!fileTransferService.IsTransfering(registryEntry.EntityId, TorneTor.Persistence.FileTransfer.FileTransferDirection.UP)
                    && ShouldDownloadNewVersion(registryEntry, documentMetadata))
                {

                    // The lock check uses the document's data path built from the entry's user and
                    // entity ids, not its display path.
                    string documentFilePath = DataPathUtils.GetDocumentFilePath(registryEntry.UserId, registryEntry.EntityId);
                    if (registryEntry.IsLocalChange() || fileUtils.isDocumentLocked(documentFilePath))
                    {
                        DownloadLatestVersionFile(documentMetadata, registryEntry);
                    }
                    else
                    {
                        logger.DebugFormat("Downloading new version {0} for document {1} in collection {2}", documentMetadata.Version, documentId, registryEntry.CollectionId);
                        DownloadUpdatedDocument(registryEntry, documentMetadata);
                    }
                }
            }
        }

        /// <summary>
        /// Renames each local entry whose remote version is newer and whose file name differs.
        /// Entries with local changes get a version file renamed or created, with a download queued
        /// when needed. Clean entries take the new metadata directly.
        /// </summary>
        public void HandleDocumentRenamed(TimelineEntry entry, String userId)
        {
            String documentId = entry.GetStringDetail("document-id");
            var registryEntries = registryPersistence.LoadByBackendId(documentId).ToList();
            if (!registryEntries.Any())
            {
                return;
            }

            var documentMetadata = documentRestClient.GetDocumentMetadata<DocumentBasicMetadata>(userId, documentId);
            foreach (var registryEntry in registryEntries)
            {
                if (ShouldRename(registryEntry, documentMetadata))
                {
                    if (registryEntry.IsLocalChange())
                    {
                        bool needsDownload;
                        string versionFile = versionFilesResource.RenameOrCreateVersionFile(registryPersistence, documentMetadata, registryEntry, out needsDownload);
                        if (needsDownload)
                        {
                            fileTransferService.QueueDownload(versionFile);
                        }
                    }
                    else
                    {
                        fileSystemResource.UpdateMetadata(documentMetadata, registryEntry);
                    }
                }
            }
        }

        /// <summary>
        /// Example: local v3 "a.docx" and remote v4 "b.docx" gives true; remote v3 "b.docx" gives
        /// false, so a name change without a version bump is ignored here.
        /// </summary>
        private bool ShouldRename(RegistryEntry localDocument, DocumentBasicMetadata remoteMetadata)
        {
            return remoteMetadata.Version > localDocument.Version 
                && remoteMetadata.Filename != localDocument.FileName;
        }

        private bool ShouldDownloadNewVersion(RegistryEntry localDocument, DocumentBasicMetadata documentMetadata)
        {
            return !(documentMetadata.Version == localDocument.Version);
        }

        /// <summary>
        /// Only the entry in the named collection is considered. The backend is asked whether the
        /// document is still visible there; if so, nothing changes. A NotFoundException means the
        /// document is no longer accessible and leads to deletion. Any other exception propagates
        /// and leaves the entry in place. The parent's sync status is refreshed after the delete.
        /// </summary>
        public void HandleDocumentRemovedFromCollection(TimelineEntry entry, String userId)
        {
            String collectionId = entry.GetStringDetail("collection");
            String documentId = entry.GetStringDetail("document-id");

            var documentEntry = registryPersistence.LoadByBackendIdAndCollectionId(documentId, collectionId);
            if (documentEntry != null)
            {
                try
                {
                    var documentMetadata = documentRestClient.GetDocumentMetadata<DocumentSharingMetadata>(userId, documentId);
                    if (IsDocumentInCollection(collectionId, documentMetadata))
                    {
                        logger.DebugFormat("Document '{0}' is still in collection '{1}', skipping.", documentId, collectionId);
                        return;
                    }
                } catch(NotFoundException)
                {
                    logger.DebugFormat("Document '{0}' is no longer accessible, removing.", documentId);
                }
                fileSystemResource.DeleteFile(documentEntry, true);
                syncStatusResource.UpdateSyncStatusByRegistryId(documentEntry.ParentId);
            }
        }

        public void HandleDocumentDeleted(TimelineEntry entry, String userId)
        {
            String documentId = entry.GetStringDetail("document-id");
            // Read at once: a reader left open while the entries are deleted pins its snapshot, so a
            // write committed meanwhile on another connection (an icon overlay refresh) fails the delete.
            IEnumerable<RegistryEntry> registry = registryPersistence.LoadByBackendId(documentId).ToList();
            if (registry.Any()){
                // A missing trash key, or a value that is not a bool, counts as a regular delete.
                // Only a true flag triggers the check for a restore.
                if (entry.Details.ContainsKey("trash") && (entry.Details["trash"] as bool?) == true)
                {
                    try
                    {
                        documentRestClient.GetDocumentMetadata<DocumentBasicMetadata>(userId, documentId);
                        //document was restored, don't delete
                    }
                    catch (NotFoundException)
                    {
                        //document was deleted
                        DeleteDocuments(registry);
                    }
                } else
                {
                    //regular delete
                    DeleteDocuments(registry);
                }
            }
        }

        /// <summary>
        /// ParentId is read before DeleteFile and used afterwards to refresh the former parent's
        /// sync status, once per deleted entry.
        /// </summary>
        private void DeleteDocuments(IEnumerable<RegistryEntry> entries)
        {
            foreach (var documentEntry in entries)
            {
                string parentId = documentEntry.ParentId;
                fileSystemResource.DeleteFile(documentEntry, true);
                logger.DebugFormat("Deleted file '{0}' ('{1}').", Obfuscator.Path(documentEntry.FilePath), documentEntry.Id);
                syncStatusResource.UpdateSyncStatusByRegistryId(parentId);
            }
        }


        /// <summary>
        /// The local entry is looked up in the collection named by the event and may be absent.
        /// When present and already under the target folder, nothing happens. Otherwise the backend
        /// must still list the folder: a new document is added, and an existing one is moved unless
        /// it carries DOCUMENT_MOVED_LOCALLY. In that case the local move is left as is.
        /// </summary>
        public void HandleDocumentAddedToFolder(TimelineEntry entry, String userId)
        {

            String documentId = entry.GetStringDetail("document-id");
            String folderId = entry.GetStringDetail("folder");

            RegistryEntry documentEntry = registryPersistence.LoadByBackendIdAndCollectionId(documentId, entry.GetStringDetail("collection"));
            // documentEntry may be null

            RegistryEntry folderEntry = GetTargetFolder(userId, folderId, documentEntry);

            if (folderEntry != null)
            {
                if (documentEntry != null && documentEntry.ParentId == folderEntry.Id)
                {
                    logger.DebugFormat("Document '{0}' is already in folder '{1}'.", documentId, folderEntry.BackendId);
                    return;
                }

                var documentMetadata = documentRestClient.GetDocumentMetadata<DocumentFullMetadata>(userId, documentId);
                if (IsDocumentInFolder(folderId, documentMetadata.Folders))
                {
                    if (documentEntry == null)
                    {
                        AddLocalDocumentIfNeeded(folderEntry.Id, documentMetadata);
                        return;
                    }
                    if (!documentEntry.ChangeType.HasFlag(RegistryChangeType.DOCUMENT_MOVED_LOCALLY))
                    {
                        fileSystemResource.MoveFile(documentEntry, folderEntry.Id);
                        return;
                    }
                }
                else
                {
                    logger.DebugFormat("Document '{0}' is no longer in folder '{1}'.", documentId, folderEntry.BackendId);
                }
            }
        }


        /// <summary>
        /// The document is searched in the root branch of the source folder's path. A document
        /// moved locally is left alone with a warning. If a target folder is resolved and the
        /// document is not already there, the move is confirmed against the backend folder list;
        /// the entry is moved, or the document added if no entry exists. If no target folder is
        /// resolved, an existing entry not deleted locally is removed.
        /// </summary>
        public void HandleDocumentMovedToFolder(TimelineEntry entry, String userId)
        {
            String targetFolderId = entry.GetStringDetail("target-folder");
            String documentId = entry.GetStringDetail("document-id");

            RegistryEntry sourceFolderEntry = registryPersistence.LoadFolderById(entry.GetStringDetail("source-folder"));
            RegistryEntry documentEntry = sourceFolderEntry != null ? RegistryEntryUtils.FindEntryInRootBranchOf(registryPersistence, documentId, sourceFolderEntry.FilePath) : null;

            if(documentEntry != null && documentEntry.ChangeType.HasFlag(RegistryChangeType.DOCUMENT_MOVED_LOCALLY))
            {
                logger.WarnFormat("Skipping document '{0}' move to folder '{1}', as it has been moved locally.", documentEntry.Id, targetFolderId);
                return;
            }

            RegistryEntry folderEntry = GetTargetFolder(userId, targetFolderId, documentEntry);

            if (folderEntry != null)
            {
                if (documentEntry == null || documentEntry.ParentId != folderEntry.Id)
                {
                    var documentMetadata = documentRestClient.GetDocumentMetadata<DocumentFullMetadata>(userId, documentId);
                    if (IsDocumentInFolder(targetFolderId, documentMetadata.Folders))
                    {
                        // When the source folder is not local, an entry in the target folder's
                        // collection is used instead, so the document is moved rather than added a
                        // second time.
                        RegistryEntry existingEntry = documentEntry ?? registryPersistence.LoadByBackendIdAndCollectionId(documentId, folderEntry.CollectionId);
                        if (existingEntry != null){
                          MoveDocumentEntry(existingEntry, folderEntry);
                          return;
                        }
                        AddLocalDocumentIfNeeded(folderEntry.Id, documentMetadata);
                    }
                    else
                    {
                        logger.DebugFormat("Document '{0}' is no longer in folder '{1}'.", documentId, folderEntry.BackendId);
                    }
                }
            } else if (folderEntry == null && documentEntry != null && !documentEntry.ChangeType.HasFlag(RegistryChangeType.DOCUMENT_DELETED_LOCALLY))
            {
                fileSystemResource.DeleteFile(documentEntry, true);
            }
        }

        /// <summary>
        /// The source parent id is captured before MoveFile, then both ends are refreshed: the old
        /// parent by registry id and the target by entity id.
        /// </summary>
        private void MoveDocumentEntry(RegistryEntry documentEntry, RegistryEntry targetFolder)
        {
            string sourceParentId = documentEntry.ParentId;
            fileSystemResource.MoveFile(documentEntry, targetFolder.Id);
            syncStatusResource.UpdateSyncStatusByRegistryId(sourceParentId);
            syncStatusResource.UpdateSyncStatusByEntityId(targetFolder.EntityId);

        }

        /// <summary>
        /// For a document with no local entry, only an existing folder that passes
        /// IsValidMoveTarget under the current cloud view setting is returned, and otherwise null.
        /// This way an unknown document never causes folders to be created. For a known document,
        /// the target folder may be created.
        /// </summary>
        private RegistryEntry GetTargetFolder(
            string userId,
            string targetFolderId,
            RegistryEntry documentEntry
        ){
            if(documentEntry == null){
                var candidate = registryPersistence.LoadFolderById(targetFolderId);
                if(moveTargetResource.IsValidMoveTarget(settingsResource.UseCloudView, candidate)){
                    return candidate;
                }
                return null;
            }
            return moveTargetResource.GetOrCreateTargetFolderForMove(userId, targetFolderId);
        }

        /// <summary>
        /// A null folder list means the document is in no folder and yields false.
        /// </summary>
        private bool IsDocumentInFolder(string folderId, List<string> folders)
        {
            return folders != null && folders.Contains(folderId);
        }

        /// <summary>
        /// Requires the folder to exist locally, and finds the document in the root branch of the
        /// folder's path; an entry without a ParentId is treated as absent. If the backend still
        /// lists the folder, nothing changes. Otherwise the document moves to the collection root
        /// when the collection is a sync collection or cloud view is on, and is deleted in any
        /// other case. A NotFoundException also deletes it.
        /// </summary>
        public void HandleDocumentRemovedFromFolder(TimelineEntry entry, String userId)
        {

            String documentId = entry.GetStringDetail("document-id");
            String folderId = entry.GetStringDetail("folder");
            
            RegistryEntry folderEntry = registryPersistence.LoadFolderById(folderId);
            if(folderEntry == null)
            {
                logger.DebugFormat("Document cannot be removed from folder as folder does not exist locally.");
                return;
            }
            var documentEntry = RegistryEntryUtils.FindEntryInRootBranchOf(registryPersistence, documentId, folderEntry.FilePath);
            
            if (documentEntry != null && documentEntry.ParentId != null)
            {
                try
                {
                    var documentMetadata = documentRestClient.GetDocumentMetadata<DocumentFolderMetadata>(userId, documentId);
                    if (!IsDocumentInFolder(folderId, documentMetadata.Folders))
                    {
                        // A folder with no CollectionId, or whose collection has no local entry,
                        // falls through to the delete below.
                        RegistryEntry collectionEntry = folderEntry.CollectionId != null ? registryPersistence.LoadCollectionById(folderEntry.CollectionId) : null;
                        if(collectionEntry != null) {
                            if(collectionEntry.Status.HasFlag(RegistryStatus.SYNC_COLLECTION) || settingsResource.UseCloudView) {
                                // if this is a sync folder or the cloud view is active, move to collection folder
                                fileSystemResource.MoveFile(documentEntry, collectionEntry.Id);
                                // The collection's status is refreshed by backend id as a FOLDER,
                                // and the folder the document left by its entity id, before
                                // returning so the delete is skipped.
                                syncStatusResource.UpdateSyncStatusByBackendId(collectionEntry.CollectionId, RegistryType.FOLDER);
                                syncStatusResource.UpdateSyncStatusByEntityId(folderEntry.EntityId);
                                return;
                            }
                        } 
                        fileSystemResource.DeleteFile(documentEntry, true);
                        syncStatusResource.UpdateSyncStatusByRegistryId(documentEntry.ParentId);

                    }
                    else
                    {
                        logger.DebugFormat("Document '{0}' is stil in folder, skipping.", documentId);
                    }
                }
                catch (NotFoundException)
                {
                    // The document can no longer be read with this user's access, so its local
                    // copy is removed and the parent's status refreshed, as in the branch above.
                    logger.DebugFormat("Document '{0}' is no longer accessible, delting.", documentId);
                    fileSystemResource.DeleteFile(documentEntry, true);
                    syncStatusResource.UpdateSyncStatusByRegistryId(documentEntry.ParentId);
                }
            } else
            {
                logger.DebugFormat("Document '{0}' could not be removed from folder '{1}' as it does not exist.", documentId, folderId);
            }
        }
    }
}
