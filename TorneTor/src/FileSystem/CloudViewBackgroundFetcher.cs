/*
 * Queues requests to load one registry entry's cloud content and fills the local registry from the
 * server on a single background task. Requests are keyed by the parent's backend id, and the loop
 * always serves the most recently requested one. A tenant loads collections and shared folders.
 * Any other parent loads its subfolders and then its documents, page by page. Data is stored in
 * transactions of up to 100 items, the entry's status is updated, and its CompletionSource is
 * completed. When the queue is empty, cloud view data is pruned. A request for another parent
 * cancels the current fetch or the pruning through the shared token source; the cancelled context
 * stays queued and resumes later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Clients;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;
using Ninject;
using TorneTor.Rest.Clients.Documents.Metadata;

namespace TorneTor.FileSystem
{
    public class CloudViewBackgroundFetcher : IDisposable
    {
        /// <summary>
        /// Paging in LoadDocuments stops once LastDocumentIndex reaches this value. The index
        /// returns to 0 whenever a page yields a second distinct version date, so the cap limits
        /// only runs of pages without one.
        /// </summary>
        private const int MAX_CLOUD_DOCUMENTS = 5000;
        /// <summary>
        /// Each batch of this size is written in its own dbExecutor transaction.
        /// </summary>
        private const int DB_INSERTION_BATCH_SIZE = 100;

        private readonly CollectionsRestClient collectionsRestClient;
        private readonly DocumentsRestClient documentsRestClient;
        private readonly FoldersRestClient foldersRestClient;
        private readonly SyncStatusResource syncStatusResource;

        /// <summary>
        /// Replaced for every fetch and every prune. Other threads cancel it through
        /// FetchContentInBackground.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        private ILog logger = LogManager.GetLogger(typeof(CloudViewBackgroundFetcher));
        /// <summary>
        /// Keyed by parent backend id, so repeated requests for one folder share one context. An
        /// entry is removed only after its fetch ends; a cancelled fetch leaves it here to be
        /// resumed.
        /// </summary>
        private readonly ConcurrentDictionary<string, BackgroundFetchContext> queuedFetches = new ConcurrentDictionary<string, BackgroundFetchContext>();
        private System.Threading.Tasks.Task backgroundFetcher;
        /// <summary>
        /// Null while pruning. A new request then compares against null and therefore cancels the
        /// prune.
        /// </summary>
        private BackgroundFetchContext currentFetchingContext;
        private readonly RegistryPersistence registryPersistence;
        private readonly DbExecutor dbExecutor;
        private readonly CloudViewDataPruner cloudViewDataPruner;
        private readonly SettingsResource settingsResource;
        private readonly FileSystemResource fileSystemResource;

        [Inject]
        public CloudViewBackgroundFetcher(DocumentsRestClient documentsRestClient, FoldersRestClient foldersRestClient, CollectionsRestClient collectionsRestClient,
            SyncStatusResource syncStatusResource, RegistryPersistence registryPersistence, DbExecutor dbExecutor,
            CloudViewDataPruner cloudViewDataPruner, SettingsResource settingsResource, FileSystemResource fileSystemResource)
        {
            this.documentsRestClient = documentsRestClient;
            this.foldersRestClient = foldersRestClient;
            this.collectionsRestClient = collectionsRestClient;
            this.syncStatusResource = syncStatusResource;
            this.registryPersistence = registryPersistence;
            this.dbExecutor = dbExecutor;
            this.cloudViewDataPruner = cloudViewDataPruner;
            this.settingsResource = settingsResource;
            this.fileSystemResource = fileSystemResource;
        }

        /// <summary>
        /// Adds a new context or refreshes the request time of the queued one. On a refresh, the
        /// old context, its Parent and its completion source are kept. Callers can await
        /// CompletionSource.Task on the returned context.
        /// </summary>
        public BackgroundFetchContext FetchContentInBackground(RegistryEntry parentEntry)
        {
            var queuedTask = queuedFetches.AddOrUpdate(parentEntry.BackendId,
                new BackgroundFetchContext {
                    Parent = parentEntry,
                    RequestTime = DateTime.Now,
                    CompletionSource = new System.Threading.Tasks.TaskCompletionSource<object>()
                },
                (k, old) => {
                    old.RequestTime = DateTime.Now;
                    return old;
                });
            return FetchContentInBackground(queuedTask);
        }

        private BackgroundFetchContext FetchContentInBackground(BackgroundFetchContext context)
        {
            // Asking again for the folder being fetched does not interrupt it. Any other folder
            // cancels the running fetch or prune.
            if (currentFetchingContext?.Parent.BackendId != context.Parent.BackendId)
            {
                cancellationTokenSource?.Cancel();
            }

            // The lock makes sure at most one loop task runs. A second caller sees the running
            // task and starts none.
            lock (this)
            {
                if (backgroundFetcher == null || backgroundFetcher.IsCompleted)
                {
                    backgroundFetcher = System.Threading.Tasks.Task.Run(() => FetchQueuedContentInBackground());
                }
            }

            return context;
        }

        private void FetchQueuedContentInBackground()
        {
            // The loop ends when the queue is empty or cloud view is switched off. In the second
            // case, queued contexts stay in the dictionary.
            while (queuedFetches.Any() && settingsResource.UseCloudView)
            {
                var context = GetContextWithHighestPriority();
                if (context != null)
                {
                    // Set before the new token source, and read by FetchContentInBackground on
                    // caller threads to decide whether to cancel.
                    currentFetchingContext = context;
                    // A fresh source is needed because the previous one may already be cancelled.
                    cancellationTokenSource = new CancellationTokenSource();
                    FetchContentFromServer(context);
                }
            }

            // Pruning runs each time the loop drains the queue, before the task is marked
            // finished.
            PruneCloudViewData();

            // A request queued while this loop pruned found it still running and started none, so
            // the loop is started again for it; otherwise it is marked finished under the same lock.
            lock (this)
            {
                backgroundFetcher = queuedFetches.Any() && settingsResource.UseCloudView
                    ? System.Threading.Tasks.Task.Run(() => FetchQueuedContentInBackground()) : null;
            }
        }

        private void PruneCloudViewData()
        {
            DateTime startTimestamp = DateTime.Now;
            // Clearing this lets the next request cancel the prune.
            currentFetchingContext = null;

            cancellationTokenSource = new CancellationTokenSource();
            try
            {
                cloudViewDataPruner.Prune(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                logger.Debug("DB pruning got interrupted by new content fetching request.");
            }
            catch (AuthorizationException)
            {
                logger.Debug("Unable to fetch background content as user is no longer logged in.");
            }
            catch (Exception e)
            {
                logger.Error("Error while pruning cloud view data.", e);
            }
            finally
            {
                PerformanceLogUtils.LogDurationIfNeeded(cloudViewDataPruner.GetType(), startTimestamp);
            }
        }

        private BackgroundFetchContext GetContextWithHighestPriority()
        {
            // The newest request wins. Example: A was requested at 10:00 and B at 10:01, so B is
            // served first. If B's request cancelled A mid-fetch, A is picked again afterwards and
            // resumes with its progress flags.
            return queuedFetches.Values.OrderByDescending(e => e.RequestTime).FirstOrDefault();
        }

        private void FetchContentFromServer(BackgroundFetchContext context)
        {
            DateTime startTimestamp = DateTime.Now;

            try
            {
                LoadContentFromServer(context);
            }
            catch (FolderParentNotFoundException e) when (context.Parent.FileType == RegistryType.FOLDER)
            {
                logger.ErrorFormat("Folder parent '{0}' cannot be found.", context.Parent.BackendId);
                context.CompletionSource.TrySetException(e);
                fileSystemResource.DeleteFolder(context.Parent, useLostFound: true);
            }
            catch (OperationCanceledException)
            {
                // The method returns before TryRemove, so the context stays queued. Its completion
                // source stays pending, and its FoldersFetched, DocumentsFetched and paging
                // position keep the work already done.
                return;
            }
            catch (Exception e)
            {
                // The context is still removed after logging, so the fetch is not retried unless
                // the folder is requested again; its waiters get the failure.
                logger.ErrorFormat("Error while fetching folder content for '{0}' ('{1}'): {2}", context.Parent.BackendId, Obfuscator.Path(context.Parent.FilePath), e);
                context.CompletionSource.TrySetException(e);
            }
            finally
            {
                PerformanceLogUtils.LogDurationIfNeeded(this.GetType(), startTimestamp);
            }

            // Reached after success or a handled failure. The context is dropped even if it was
            // re-requested during the fetch.
            queuedFetches.TryRemove(context.Parent.BackendId, out _);
        }

        private void LoadContentFromServer(BackgroundFetchContext context)
        {
            logger.DebugFormat("Fetching content of '{0}'...", Obfuscator.Path(context.Parent.FilePath));

            // A tenant parent lists collections and shared folders. Every other type lists
            // subfolders and documents.
            if (context.Parent.FileType == RegistryType.TENANT)
            {
                LoadCollectionsAndSharedFolders(context);
            }
            else
            {
                LoadFoldersAndDocuments(context);
            }

            // Non-collection parents always get the loaded status. A collection gets it only when
            // its stored status is known and lacks SHARED_COLLECTION_MARKED_AS_DELETED; a null
            // status gives true through ?? and skips the update.
            if (context.Parent.FileType != RegistryType.COLLECTION || !(registryPersistence.GetCollectionStatus(context.Parent.BackendId)?.HasFlag(RegistryStatus.SHARED_COLLECTION_MARKED_AS_DELETED) ?? true))
            {
                registryPersistence.UpdateStatusById(context.Id, RegistryStatus.RECENT_FOLDER_CONTENT_LOADED, 0);
            }

            // Waiters are released before Explorer is notified.
            context.CompletionSource.TrySetResult(null);
            if (context.NotifyExplorer)
            {
                ExplorerUtils.NotifyDirectoryContentUpdated(context.Parent.FilePath);
            }
        }

        private void LoadCollectionsAndSharedFolders(BackgroundFetchContext context)
        {
            // A null response is treated as an empty list.
            var collections = collectionsRestClient.GetCollections(context.UserId)?.Collections ?? new List<global::TorneTor.Rest.Clients.Collections.Collection>();

            foreach (var collectionBatch in collections.Batch(DB_INSERTION_BATCH_SIZE))
            {
                StoreCollections(context.Id, collectionBatch.ToList());
            }

            // Folders belonging to a returned collection are skipped. Only folders with no
            // collection, or with a collection outside the returned list, are stored under the
            // tenant.
            ISet<string> collectionIds = new HashSet<string>(collections.Select(c => c.Id));
            var folders = foldersRestClient.GetFolders(context.UserId, null, null, null, null, null, true, true, FolderFields.GetDefaultWith(FolderOptionalFields.CLOUD_VIEW))?.Folders ?? new List<Folder>();
            foreach (var folderBatch in folders.Where(f => f.Collection == null || !collectionIds.Contains(f.Collection)).Batch(DB_INSERTION_BATCH_SIZE))
            {
                // For a tenant, FolderId is "none", so LoadEntry resolves the parent from
                // CollectionId and UserId.
                StoreFolders(context.UserId, context.CollectionId, context.FolderId, folderBatch);
            }

            // Runs after all batches are stored, so new folder entries already exist when their
            // status is changed.
            registryPersistence.UpdateStatusForNotDeletedNotSyncedEntriesWithBackendId(context.Id, RegistryType.FOLDER, RegistryStatus.FOLDER_CONTENT_NOT_LOADED, RegistryStatus.RECENT_FOLDER_CONTENT_LOADED);
        }

        private void StoreCollections(string tenantId, List<Collection> collections)
        {
            // The tenant is reloaded inside the transaction. If it no longer exists, the whole
            // batch is skipped.
            dbExecutor.Transactional(() =>
            {
                RegistryEntry tenant = registryPersistence.LoadById(tenantId);
                if (tenant != null)
                {
                    foreach (Collection c in collections)
                    {
                        EnsureCollectionExists(registryPersistence, tenant, c);
                    }
                }
            });
        }

        private void LoadFoldersAndDocuments(BackgroundFetchContext context)
        {
            // The flags let a fetch that was cancelled during documents resume without listing the
            // folders again.
            if (!context.FoldersFetched)
            {
                LoadFolders(context);
                context.FoldersFetched = true;
            }
            if (!context.DocumentsFetched)
            {
                LoadDocuments(context);
                context.DocumentsFetched = true;
            }
        }

        private void LoadDocuments(BackgroundFetchContext context)
        {
            // Cancellation is checked before the first page and after every stored batch. The
            // paging position moves on only once the whole page is stored, so a cancelled page is
            // fetched again.
            cancellationTokenSource.Token.ThrowIfCancellationRequested();
            // Server pages hold 500 documents. A full page means more may follow.
            List<DocumentSyncMetadata> lastDocumentsBatch;
            do
            {
                // The page is addressed by LastChangeTo plus the LastDocumentIndex offset.
                // UpdateContext moves both after each stored page.
                lastDocumentsBatch = documentsRestClient.Get<DocumentSyncMetadata>(context.UserId, context.CollectionId, null, context.FolderId,
                    context.LastChangeTo, context.LastDocumentIndex, 500).Documents;
                foreach (var documentBatch in lastDocumentsBatch.Batch(DB_INSERTION_BATCH_SIZE))
                {
                    StoreDocuments(context.UserId, context.CollectionId, context.FolderId, documentBatch.ToList());
                    cancellationTokenSource.Token.ThrowIfCancellationRequested();
                }
                // Example: a full page whose last two distinct dates are d2 then d3 sets
                // LastChangeTo to d2 and resets the index to 0. A page with one date only adds 500
                // to the index.
                UpdateContext(context, lastDocumentsBatch.Count, GetSecondLastVersionDate(lastDocumentsBatch));
            }
            while (lastDocumentsBatch.Count == 500 && context.LastDocumentIndex < MAX_CLOUD_DOCUMENTS);
        }

        private static DateTime? GetSecondLastVersionDate<T>(List<T> fetchedDocuments) where T : IDocumentBasicMetadata
        {
            // Finds the second distinct date counting from the end. Example: [d1, d2, d3, d3]
            // reverses to [d3, d3, d2, d1], becomes [d3, d2, d1] after Distinct, and gives d2. An
            // empty list or a single date gives null.
            return fetchedDocuments.Select(a => (DateTime?)a.VersionDate).Reverse().Distinct().Skip(1).FirstOrDefault();
        }

        private void StoreDocuments(string userId, string collectionId, string folderId, List<DocumentSyncMetadata> documents)
        {
            dbExecutor.Transactional(() =>
            {
                RegistryEntry parent = LoadEntry(registryPersistence, userId, collectionId, folderId);
                if (parent != null)
                {
                    // Ids already under this parent are loaded once per batch. Documents repeated
                    // by the date-based paging are skipped here.
                    ISet<string> existingDocuments = new HashSet<string>(registryPersistence.GetBackendIdsForParent(parent.Id, RegistryType.DOCUMENT));
                    foreach (DocumentSyncMetadata d in documents.Where(d => !existingDocuments.Contains(d.Id)))
                    {
                        EnsureDocumentExists(registryPersistence, parent, d);
                    }
                }
            });
        }

        /// <summary>
        /// With no second date the offset grows by the page count. Otherwise the next request
        /// restarts at that date with offset 0.
        /// </summary>
        private static void UpdateContext(BackgroundFetchContext context, int count, DateTime? secondLastVersionDate)
        {
            if (secondLastVersionDate == null)
            {
                context.LastDocumentIndex += count;
            }
            else
            {
                context.LastChangeTo = secondLastVersionDate;
                context.LastDocumentIndex = 0;
            }
        }

        private void LoadFolders(BackgroundFetchContext context)
        {
            // Cancellation is checked only before the listing; stored batches are not interrupted.
            cancellationTokenSource.Token.ThrowIfCancellationRequested();

            // GetFolders returns an empty list on access or parent errors. The status update below
            // still runs.
            foreach (var folderBatch in GetFolders(context.UserId, context.CollectionId, context.FolderId).Batch(DB_INSERTION_BATCH_SIZE))
            {
                StoreFolders(context.UserId, context.CollectionId, context.FolderId, folderBatch.ToList());
            }

            registryPersistence.UpdateStatusForNotDeletedNotSyncedEntriesWithBackendId(context.Id, RegistryType.FOLDER, RegistryStatus.FOLDER_CONTENT_NOT_LOADED, RegistryStatus.RECENT_FOLDER_CONTENT_LOADED);
        }

        private void StoreFolders(string userId, string collectionId, string folderId, IEnumerable<Folder> folders)
        {
            dbExecutor.Transactional(() =>
            {
                RegistryEntry parent = LoadEntry(registryPersistence, userId, collectionId, folderId);
                if (parent != null)
                {
                    foreach (Folder folder in folders)
                    {
                        EnsureFolderExists(registryPersistence, parent, folder);
                    }
                }
            });
        }

        private static RegistryEntry LoadEntry(RegistryPersistence _registryPersistence, string userId, string collectionId, string folderId)
        {
            // "none" is the FolderId of BackgroundFetchContext for parents that are not folders. A
            // null collection id then means the tenant.
            if (folderId == null || folderId == "none")
            {
                if (collectionId == null)
                {
                    return _registryPersistence.LoadTenantForUser(userId);
                }
                return _registryPersistence.LoadCollectionById(collectionId);
            }
            return _registryPersistence.LoadFolderById(folderId);
        }

        private void EnsureDocumentExists(RegistryPersistence _registryPersistence, RegistryEntry parent, DocumentSyncMetadata document)
        {
            // In a collection, the document is matched by backend id within that collection.
            // Otherwise it is searched for in the root branch of the parent's path.
            RegistryEntry existingRegistryEntry = parent.CollectionId != null
                ? _registryPersistence.LoadByBackendIdAndCollectionId(document.Id, parent.CollectionId)
                : RegistryEntryUtils.FindEntryInRootBranchOf(_registryPersistence, document.Id, parent.FilePath);

            if (existingRegistryEntry == null)
            {
                CreateDocumentEntry(_registryPersistence, parent, document);
            }
            else if (existingRegistryEntry.ParentId != parent.Id && !existingRegistryEntry.ChangeType.HasFlag(RegistryChangeType.UPDATE))
            {
                // Only entries found under another parent are moved. Entries whose ChangeType
                // carries UPDATE stay where they are.
                MoveBelowParent(_registryPersistence, existingRegistryEntry, parent, document);
            }
        }

        private void EnsureFolderExists(RegistryPersistence _registryPersistence, RegistryEntry parent, Folder folder)
        {
            // A folder is matched by backend id across the whole registry; the first hit is used.
            RegistryEntry existingRegistryEntry = _registryPersistence.LoadByBackendId(folder.Id).FirstOrDefault();

            if (existingRegistryEntry == null)
            {
                CreateFolderEntry(_registryPersistence, parent, folder);
            }
            else if (existingRegistryEntry.ParentId != parent.Id && !existingRegistryEntry.ChangeType.HasFlag(RegistryChangeType.UPDATE))
            {
                MoveBelowParent(_registryPersistence, existingRegistryEntry, parent, folder);
            }
        }

        private void EnsureCollectionExists(RegistryPersistence _registryPersistence, RegistryEntry parent, Collection collection)
        {
            RegistryEntry existingCollection = _registryPersistence.LoadCollectionById(collection.Id);
            if (existingCollection == null)
            {
                CreateCollectionEntry(_registryPersistence, parent, collection);
            }
            else if (!existingCollection.Status.HasFlag(RegistryStatus.SHARED_COLLECTION_MARKED_AS_DELETED) &&
                     !existingCollection.Status.HasFlag(RegistryStatus.RECENT_FOLDER_CONTENT_LOADED) &&
                     !existingCollection.ChangeType.HasFlag(RegistryChangeType.DELETE))
            {
                // Reached only for collections not marked deleted, not already loaded and without
                // a DELETE change.
                _registryPersistence.UpdateStatusById(existingCollection.Id, RegistryStatus.NORMAL, RegistryStatus.RECENT_FOLDER_CONTENT_LOADED);
            }
        }

        private void MoveBelowParent(RegistryPersistence _registryPersistence, RegistryEntry existingEntry, RegistryEntry parent, DocumentSyncMetadata document)
        {
            logger.DebugFormat("Moving Document '{0}' to up to date location.", document.Id);
            // A document keeps its parent's collection id, while a folder takes the collection
            // named by the server.
            RegistryEntryUtils.MoveBelowParent(_registryPersistence, existingEntry, parent, document.Filename, parent.CollectionId);
        }

        private void MoveBelowParent(RegistryPersistence _registryPersistence, RegistryEntry existingEntry, RegistryEntry parent, Folder folder)
        {
            logger.DebugFormat("Moving folder '{0}' to up to date location.", folder.Id);
            RegistryEntryUtils.MoveBelowParent(_registryPersistence, existingEntry, parent, folder.Name, folder.Collection);
        }

        /// <summary>
        /// Forbidden and missing-parent errors are logged and yield no folders, so the listing
        /// never fails the fetch for these two cases.
        /// </summary>
        private List<Folder> GetFolders(string userId, string collectionId, string folderId)
        {
            try
            {
                return foldersRestClient.GetFolders(userId, collectionId, folderId, fields: FolderFields.GetDefaultWith(FolderOptionalFields.CLOUD_VIEW)).Folders ?? new List<Folder>();
            }
            catch (ForbiddenException)
            {
                logger.WarnFormat("Cannot access folder '{0}'.", folderId);
            }
            catch (FolderParentNotFoundException)
            {
                logger.WarnFormat("Cannot find folder parent '{0}'.", folderId);
            }
            return new List<Folder>();
        }

        internal RegistryEntry CreateDocumentEntry(RegistryPersistence _registryPersistence, RegistryEntry parent, DocumentSyncMetadata document)
        {
            RegistryEntry entry = RegistryEntryUtils.StoreNewCloudDocumentEntry(_registryPersistence, parent, document);
            // The parent's sync status is refreshed unless the entry both shows the cloud-offline
            // overlay and has icons disabled.
            if (entry.IconOverlayStatus != TorneTor.Model.Registry.IconStatus.OVERLAY_CLOUD_OFFLINE || !entry.Status.HasFlag(RegistryStatus.FILE_SYSTEM_ICONS_DISABLED))
            {
                syncStatusResource.UpdateSyncStatusByRegistryId(entry.ParentId);
            }

            return entry;
        }

        internal RegistryEntry CreateFolderEntry(RegistryPersistence _registryPersistence, RegistryEntry parentEntry, Folder folder)
        {
            return RegistryEntryUtils.StoreNewFolderRegistryEntry(_registryPersistence, folder, parentEntry);
        }

        internal RegistryEntry CreateCollectionEntry(RegistryPersistence _registryPersistence, RegistryEntry parent, Collection collection)
        {
            RegistryEntry entry = RegistryEntryUtils.CreateCloudCollectionEntry(parent, collection);
            // Unlike documents and folders, the collection entry is built first and then stored
            // through StoreWithUniqueName.
            _registryPersistence.StoreWithUniqueName(entry);
            return entry;
        }

        #region Actual Dispose Logic

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the current token source is disposed. The background task is neither awaited nor
        /// cancelled here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.cancellationTokenSource?.Dispose();
            }
        }
        #endregion
    }

    /// <summary>
    /// Shared between the requesting caller and the background loop. Its flags and paging fields
    /// carry progress across cancellations.
    /// </summary>
    public class BackgroundFetchContext
    {
        public DateTime RequestTime { get; set; }
        public RegistryEntry Parent { get; set; }
        public string Id => Parent.Id;
        /// <summary>
        /// "none" is read by LoadEntry to load a collection or tenant parent instead of a folder.
        /// </summary>
        public string FolderId => Parent.FileType == RegistryType.FOLDER ? Parent.BackendId : "none";
        public string UserId => Parent.UserId;
        public string CollectionId => Parent.CollectionId;
        public System.Threading.Tasks.TaskCompletionSource<object> CompletionSource { get; set; }
        public bool FoldersFetched { get; set; }
        public bool DocumentsFetched { get; set; }
        /// <summary>
        /// When set, Explorer is told that the parent's content changed after a successful load.
        /// </summary>
        public bool NotifyExplorer { get; set; }
        /// <summary>
        /// Offset within pages that share LastChangeTo, advanced by UpdateContext.
        /// </summary>
        public int LastDocumentIndex { get; set; }
        public DateTime? LastChangeTo { get; set; }
    }
}
