/*
 * Runs the initial synchronization of the registry entries returned by LoadEntryIdsForInitialSync,
 * one entry at a time. A document entry is refreshed from a single remote lookup. A collection or
 * folder entry has its remote subfolders and documents listed and reconciled with the registry, in
 * batches of 100, each inside its own dbExecutor.Transactional call. Known items get their status
 * refreshed, their parent corrected and their data file re-downloaded if missing; unknown items
 * are created through DownloadService; items flagged as deleted locally are skipped. A failing
 * item is logged and rethrown, which ends work on that entry; the outer loop logs it and goes on
 * to the next id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using TorneTor.Model;
using TorneTor.Model.Registry;
using TorneTor.Service;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.FileSystem.Util;
using TorneTor.Resource;
using TorneTor.Utils;
using Ninject;

namespace TorneTor.Service.Download
{
    /// <summary>
    /// Service component whose DoWork performs one initial-sync pass over all pending registry
    /// entries.
    /// </summary>
    public class InitialSyncService : IServiceComponent
    {
        /// <summary>
        /// Number of remote folders or documents stored per database transaction; a listing of 250
        /// documents gives three transactions of 100, 100 and 50.
        /// </summary>
        private const int DB_INSERTION_BATCH_SIZE = 100;

        private ILog logger = LogManager.GetLogger(typeof(InitialSyncService));

        private readonly IFoldersRestClient foldersRestClient;
        private readonly IDocumentsRestClient documentsRestClient;
        private readonly FileSystemResource fileSystemResource;
        private readonly DownloadService downloadService;
        private readonly SyncStatusResource syncStatusResource;
        private readonly RegistryPersistence registryPersistence;
        private readonly DbExecutor dbExecutor;
        private readonly FileUtils fileUtils;

        [Inject]
        public InitialSyncService(SyncStatusResource syncStatusResource, DownloadService downloadService,
            RegistryPersistence registryPersistence, FileUtils fileUtils, DbExecutor dbExecutor,
            IFoldersRestClient foldersRestClient, IDocumentsRestClient documentsRestClient, FileSystemResource fileSystemResource)
        {
            this.foldersRestClient = foldersRestClient;
            this.documentsRestClient = documentsRestClient;
            this.fileSystemResource = fileSystemResource;
            this.syncStatusResource = syncStatusResource;
            this.downloadService = downloadService;
            this.registryPersistence = registryPersistence;
            this.fileUtils = fileUtils;
            this.dbExecutor = dbExecutor;
        }

        public void DoWork()
        {
            IntiallySyncEntries();
        }

        private void IntiallySyncEntries()
        {
            // ToList takes a full snapshot of the ids before any entry is processed, so the loop
            // does not read the id query while the processing below changes registry statuses.
            SyncDirectoryEntries(registryPersistence.LoadEntryIdsForInitialSync().ToList());
        }

        /// <summary>
        /// Declared outside the try so the exception filter and the catch blocks can read the entry
        /// being processed; each id is reloaded with LoadById because the entry may have changed or
        /// vanished since the ids were listed.
        /// </summary>
        private void SyncDirectoryEntries(IEnumerable<string> entryIds)
        {
            RegistryEntry entryToSync = null;
            foreach (var entryId in entryIds)
            {
                try
                {
                    entryToSync = registryPersistence.LoadById(entryId);
                    if (entryToSync != null)
                    {
                        // Only documents take the single-item path; every other file type is
                        // treated as a container whose children are listed.
                        if (entryToSync.FileType == RegistryType.Document)
                        {
                            logger.DebugFormat("Syncing document '{0}'", entryToSync.BackendId);
                            SyncDocument(entryToSync);
                        }
                        else // Includes collection and folder (and shared collection, though this would only lead to a redundant sync)
                        {
                            logger.DebugFormat("Syncing content of {0} '{1}'", entryToSync.FileType, entryToSync.BackendId);
                            SyncContent(entryToSync);
                        }

                        // Mark registry entry as valid
                        syncStatusResource.UpdateSyncStatusByEntityId(entryToSync.EntityId);
                    }
                    else
                    {
                        // A missing entry is only logged and is not marked valid.
                        logger.WarnFormat("Entry '{0}' can no longer be found.", entryId);
                    }
                }
                catch (FolderParentNotFoundException) when (entryToSync?.FileType == RegistryType.Folder)
                {
                    // The filter limits this branch to folder entries; a folder whose remote
                    // parent no longer exists is removed locally through DeleteFolder, and any
                    // other entry type with this exception falls through to the general catch.
                    logger.ErrorFormat("Folder parent '{0}' cannot be found.", entryToSync.BackendId);
                    fileSystemResource.DeleteFolder(entryToSync, null, null, true);
                }
                catch (Exception e)
                {
                    // Catches everything else, including errors rethrown from StoreFolders and
                    // StoreDocuments, so one bad entry never stops the remaining ids.
                    logger.ErrorFormat("Error while initially syncing '{0}' '{1}': {2}", entryToSync?.FileType, entryToSync?.BackendId, e);
                }
            }
        }

        /// <summary>
        /// Fetches the one remote document with this entry's backend id; if the response has no
        /// documents, remoteDocument is null and is still passed on to GetDocumentStatus and
        /// ReDownloadIfNeeded.
        /// </summary>
        private void SyncDocument(RegistryEntry entry)
        {
            var remoteDocument = documentsRestClient.Get<DocumentSyncMetadata>(entry.UserId, null,
                new[] { entry.BackendId }, null, 0, 1).Documents?.FirstOrDefault();
            registryPersistence.SetStatus(entry.EntityId, entry.UserId.GetDocumentStatus(remoteDocument));
            ReDownloadIfNeeded(remoteDocument, entry);
        }

        /// <summary>
        /// Folders are synced before documents, and the status update at the end runs only if both
        /// succeed; an exception from either skips it, so the PendingInitialSync flag stays on the
        /// entry.
        /// </summary>
        private void SyncContent(RegistryEntry entry)
        {
            var folderId = GetFolderId(entry);
            SyncFolders(entry, folderId);
            SyncDocuments(entry, folderId);

            // Mark folder entry's content as synced
            registryPersistence.UpdateStatusById(entry.Id,
                RegistryStatus.PendingInitialSync,
                RegistryStatus.None);
        }

        /// <summary>
        /// Returns the text "none" for collections and other non-folder entries, and GetFolders and
        /// GetDocuments read it as "query the collection root". A folder entry instead yields its
        /// backend id, and its children are queried by folder with no collection.
        /// </summary>
        private static string GetFolderId(RegistryEntry entry)
        {
            if (entry.FileType != RegistryType.Folder)
            {
                return "none";
            }
            return entry.BackendId;
        }

        /// <summary>
        /// GetFolders returns the whole remote list at once, which is then stored 100 per
        /// transaction. Afterwards the not-deleted folder entries under the parent that have a
        /// backend id get a status update with ContentSynced and PendingInitialSync.
        /// </summary>
        private void SyncFolders(RegistryEntry parentEntry, string folderId)
        {
            foreach (var folders in GetFolders(parentEntry.UserId, parentEntry.CollectionId, folderId).Batch(DB_INSERTION_BATCH_SIZE))
            {
                dbExecutor.Transactional(() =>
                {
                    StoreFolders(parentEntry, folderId, folders);
                });
            }

            registryPersistence.UpdateStatusForNotDeletedEntriesWithBackendId(parentEntry.Id, RegistryType.Folder,
                RegistryStatus.ContentSynced,
                RegistryStatus.PendingInitialSync);
        }

        /// <summary>
        /// Rethrowing makes the failure leave the transactional block and the batch loop, so later
        /// folders of this parent are not stored. The logged id is the parent's folderId, not the
        /// failing folder's.
        /// </summary>
        private void StoreFolders(RegistryEntry parentEntry, string folderId, IEnumerable<Folder> folders)
        {
            foreach (var folder in folders)
            {
                try
                {
                    CreateFolder(folder, parentEntry.Id);
                }
                catch (Exception e)
                {
                    logger.ErrorFormat("Could not sync folder id '{0}' in collection '{1}': {2}", folderId, parentEntry.CollectionId, e);
                    throw;
                }
            }
        }

        /// <summary>
        /// GetDocuments is a lazy iterator, so its REST pages of 500 are requested only as the
        /// batches are consumed here.
        /// </summary>
        private void SyncDocuments(RegistryEntry parentEntry, string folderId)
        {
            foreach (var documents in GetDocuments(parentEntry.UserId, parentEntry.CollectionId, folderId).Batch(DB_INSERTION_BATCH_SIZE))
            {
                dbExecutor.Transactional(() =>
                {
                    StoreDocuments(parentEntry, documents);
                });
            }
        }

        /// <summary>
        /// Same rethrow rule as StoreFolders: the first failing document ends the document sync of
        /// this parent.
        /// </summary>
        private void StoreDocuments(RegistryEntry parentEntry, IEnumerable<DocumentSyncMetadata> documents)
        {
            foreach (var document in documents)
            {
                try
                {
                    DownloadDocument(parentEntry, document);
                }
                catch (Exception e)
                {
                    logger.ErrorFormat("Could not sync document id '{0}' in collection '{1}': {2}", document.Id, parentEntry.CollectionId, e);
                    throw;
                }
            }
        }

        /// <summary>
        /// An existing entry with the same backend id (the first one returned) is reused; only when
        /// none exists is the folder created or connected. A null result is logged and skipped
        /// without throwing, so the rest of the batch carries on.
        /// </summary>
        private void CreateFolder(Folder folder, string parentId)
        {
            var folderEntry = registryPersistence.LoadByBackendId(folder.Id).FirstOrDefault()
                          ?? downloadService.CreateOrConnectFolder(folder, parentId);

            if (folderEntry == null)
            {
                logger.ErrorFormat("Folder '{0}' could not be created.", folder.Id);
                return;
            }

            if (folderEntry.ChangeType.HasFlag(RegistryChangeType.DELETE))
            {
                logger.DebugFormat("Folder '{0}' has been deleted locally and does not need be initially synced.", folder.Id);
                // A locally deleted folder is neither re-parented nor marked valid.
                return; // Do not create subdirectories now, because they are deleted locally anyway and would just lead to temporary REST requests.
            }

            FixEntryParentIfNeeded(folderEntry, parentId);

            syncStatusResource.UpdateSyncStatusByEntityId(folderEntry.EntityId);
        }

        /// <summary>
        /// Without a collection id, the document is searched in the root branch under the parent's
        /// file path; otherwise it is matched by backend id plus collection id. An existing match
        /// is updated in place, and no match leads to a fresh download that creates the entry.
        /// </summary>
        private void DownloadDocument(RegistryEntry parentEntry, DocumentSyncMetadata document)
        {
            var registryEntry = parentEntry.CollectionId == null
                ? RegistryEntryUtils.FindEntryInRootBranchOf(registryPersistence, document.Id, parentEntry.FilePath)
                : registryPersistence.LoadByBackendIdAndCollectionId(document.Id, parentEntry.CollectionId);
            if (registryEntry != null)
            {
                if (registryEntry.ChangeType.HasFlag(RegistryChangeType.DELETE))
                {
                    logger.DebugFormat("Document '{0}' has been deleted locally and does not need be initially synced.", registryEntry.Id);
                    // The local delete is left in place and no status or parent change is written
                    // for this document.
                    return; // Will be recognized and deleted as part of "normal" sync procedure
                }

                // Status is recomputed from the remote metadata before the parent fix and the
                // re-download check, which read the entry afterwards.
                registryPersistence.UpdateStatusById(registryEntry.Id,
                    RegistryStatus.HasBeenSynced,
                    parentEntry.UserId.GetDocumentStatus(document));

                FixEntryParentIfNeeded(registryEntry, parentEntry.Id);
                ReDownloadIfNeeded(document, registryEntry);

                // Mark registry entry as valid
                syncStatusResource.UpdateSyncStatusByEntityId(registryEntry.EntityId);
            }
            else
            {
                // Download document and create registry entry for it
                downloadService.DownloadNewDocument(document, parentEntry.Id);
            }
        }

        /// <summary>
        /// Re-downloads only when no download is already pending and the data is unusable. For
        /// example, Checksum set but data file missing with no DownloadPending gives a re-download;
        /// DownloadPending set gives none, whatever the file state.
        /// </summary>
        private void ReDownloadIfNeeded(DocumentSyncMetadata document, RegistryEntry documentRegistryEntry)
        {
            if (!documentRegistryEntry.Status.HasFlag(RegistryStatus.DownloadPending) &&
                (documentRegistryEntry.Checksum == null || !fileUtils.Exists(documentRegistryEntry.GetDataFilePath())))
            {
                logger.DebugFormat("Document '{0}' entry already existed but data file needs to be re-downloaded.",
                    documentRegistryEntry.Id);
                downloadService.ReDownloadDocument(document, documentRegistryEntry);
            }
        }

        /// <summary>
        /// Re-parents an entry only if the parent entry exists, differs from the current ParentId,
        /// and the entry carries no local MOVE flag, so a local move is never undone here.
        /// </summary>
        private void FixEntryParentIfNeeded(RegistryEntry entry, string parentId)
        {
            var parentEntry = registryPersistence.LoadById(parentId);
            if (parentEntry != null && entry.ParentId != parentEntry.Id && !entry.ChangeType.HasFlag(RegistryChangeType.MOVE))
            {
                // The old path must be captured before SetFileNameAndPath overwrites it, because
                // the children of a directory entry are moved by replacing this old path prefix.
                var oldEntrypath = entry.FilePath;

                entry.ParentId = parentEntry.Id;
                entry.CollectionId = parentEntry.CollectionId; // Collection might not have been known in some cases.
                entry.SetFileNameAndPath(parentEntry.FilePath, entry.FileName); // Force path update in case external parent got moved.

                // Saved through UpdateWithUniqueName before the children are moved, so the
                // children follow the path the parent actually ends up with.
                registryPersistence.UpdateWithUniqueName(entry);

                if (entry.FileType.IsDirectoryRepresentation())
                {
                    registryPersistence.MoveChildrenAndUpdateCollectionId(oldEntrypath, entry.FilePath, entry.CollectionId);
                }
            }
        }

        /// <summary>
        /// Pages through the remote documents 500 at a time and yields each one, keyed on
        /// lastChangeTo and offset. The loop ends once a page holds fewer than 500 documents or the
        /// response has no document list.
        /// </summary>
        private IEnumerable<DocumentSyncMetadata> GetDocuments(string userId, string collectionId, string folderId)
        {
            DateTime? lastChangeTo = null;
            var offset = 0;

            var fetchedDocuments = default(List<DocumentSyncMetadata>);
            do
            {
                // The collection id is sent only for the "none" folder id, meaning the collection
                // root; a folder query sends a null collection.
                var collection = folderId == "none"
                    ? collectionId
                    : null;
                fetchedDocuments = documentsRestClient.Get<DocumentSyncMetadata>(userId, collection, null, folderId, lastChangeTo, offset, 500).Documents;
                if (fetchedDocuments?.Any() == true)
                {
                    foreach (var doc in fetchedDocuments)
                    {
                        yield return doc;
                    }

                    // After a full page, the next request starts from the second-to-last distinct
                    // version date, with offset 0. If every document in the page has the same
                    // date, there is no such date, so the same date is kept and offset moves on by
                    // 500.
                    var secondLastVersionDate = GetSecondLastVersionDate(fetchedDocuments);
                    if (secondLastVersionDate == null)
                    {
                        // We may have more than 500 versions with the same version time.
                        offset += 500;
                    }
                    else
                    {
                        lastChangeTo = secondLastVersionDate;
                        offset = 0;
                    }
                }
            }
            while (fetchedDocuments?.Count >= 500);
        }

        /// <summary>
        /// Example: version dates in page order t1, t2, t3, t3 are reversed and made distinct as
        /// t3, t2, t1; skipping one gives t2. A page where every date is t3 gives null.
        /// </summary>
        private static DateTime? GetSecondLastVersionDate(List<DocumentSyncMetadata> fetchedDocuments)
        {
            return fetchedDocuments.Select(a => (DateTime?)a.VersionDate).Reverse().Distinct().Skip(1).FirstOrDefault();
        }

        /// <summary>
        /// A real folder id lists that folder's children with no collection; null or "none" lists
        /// the collection's root folders. A missing folder list becomes an empty list, so callers
        /// never get null.
        /// </summary>
        private List<Folder> GetFolders(string userId, string collectionId, string folderId)
        {
            if (folderId != null && folderId != "none")
            {
                return foldersRestClient.GetFolders(userId, null, fields: FolderFields.GetDefaultWith(FolderOptionalFields.ParentFolderId),
                        folderId: folderId).Folders
                    ?? new List<Folder>();
            }
            return foldersRestClient.GetFolders(userId, collectionId,
                fields: FolderFields.GetDefaultWith(FolderOptionalFields.ParentFolderId),
                folderId: "none").Folders
                                        ?? new List<Folder>();
        }
    }
}
