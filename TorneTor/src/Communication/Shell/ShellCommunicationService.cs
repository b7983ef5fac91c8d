/*
 * Backs the Explorer shell integration: it answers overlay-icon queries, builds context menus and
 * runs the chosen menu actions for absolute file-system paths. Every public entry point first maps
 * each path to a registry entry through GetRegistryEntryForPath, which resolves the internal
 * relative path and keeps hits for 200 ms in a shared MemoryCache. Actions then change registry
 * flags through RegistryPersistence, hand work to the injected resources, and tell Explorer to
 * refresh through ExplorerUtils. Dialogs and slow operations are started with Task.Run and
 * continued on the thread pool, so those calls return to the shell before the work is done.
 */
using TorneTor.CommunicationService.Model;
using TorneTor.CommunicationService.Service;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;
using Ninject;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.ServiceModel;
using System.Threading.Tasks;

namespace TorneTor.Communication.Shell
{
    /// <summary>
    /// A single instance serves every WCF call, so the cache and injected resources are shared by
    /// all concurrent shell requests.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ShellCommunicationService : ShellServiceInterface, IDisposable
    {
        /// <summary>
        /// Short-lived lookup cache keyed by internal relative path; it holds only non-null
        /// entries, each expiring 200 ms after it was added.
        /// </summary>
        private readonly MemoryCache entryCache = new MemoryCache("ShellCommunicationService");
        private ILog logger = LogManager.GetLogger(typeof(ShellCommunicationService));
        private readonly VersionFilesResource versionFilesResource;
        private readonly RegistryPersistence registryPersistence;
        private readonly SyncStatusResource syncStatusResource;
        private readonly LocalDeleteResource localDeleteResource;
        private readonly CollectionSyncResource collectionSyncResource;
        private readonly FolderSyncResource folderSyncResource;
        private readonly DbExecutor dbExecutor;
        private readonly DocumentResource documentResource;
        private readonly ContextMenuResource contextMenuResource;

        /// <summary>
        /// Ninject supplies every dependency; none is created here, and only the cache is disposed
        /// by this class.
        /// </summary>
        [Inject]
        public ShellCommunicationService(LocalDeleteResource localDeleteResource, VersionFilesResource versionFilesResource, RegistryPersistence registryPersistence, SyncStatusResource syncStatusResource, CollectionSyncResource collectionSyncResource, FolderSyncResource folderSyncResource, DbExecutor dbExecutor, DocumentResource documentResource, ContextMenuResource contextMenuResource)
        {
            this.localDeleteResource = localDeleteResource;
            this.versionFilesResource = versionFilesResource;
            this.registryPersistence = registryPersistence;
            this.syncStatusResource = syncStatusResource;
            this.collectionSyncResource = collectionSyncResource;
            this.folderSyncResource = folderSyncResource;
            this.dbExecutor = dbExecutor;
            this.documentResource = documentResource;
            this.contextMenuResource = contextMenuResource;
        }

        public void OpenSettingsWindow()
        {
            Notifications.ShowSettingsWindow?.Invoke();
        }

        /// <summary>
        /// Each document is swapped for the entry loaded by its ParentId, and only collection,
        /// folder or tenant entries survive; null lookups or missing parents drop out because "is
        /// RegistryEntry" is false for null. The first survivor, or null when none is left, is
        /// passed to the search window.
        /// </summary>
        public void OpenSearchWindow(IEnumerable<string> paths)
        {
            var entries = paths.Select(GetRegistryEntryForPath).Where(e => e != null)
                .Select(e => e.FileType == RegistryType.DOCUMENT ? registryPersistence.LoadById(e.ParentId) : e)
                .Where(e => e is RegistryEntry &&
                    (e.FileType == RegistryType.COLLECTION ||
                                e.FileType == RegistryType.FOLDER ||
                                e.FileType == RegistryType.TENANT));

            var entryForSearch = entries.FirstOrDefault();

            Notifications.ShowSearchWindow?.Invoke(entryForSearch);
        }

        /// <summary>
        /// Each collection path gets its own background confirmation dialog, so several selected
        /// collections open several dialogs that may be answered in any order.
        /// </summary>
        public void UnsyncCollectionInteractively(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                var collectionEntry = GetRegistryEntryForPath(path);

                if (collectionEntry is RegistryEntry && collectionEntry.FileType == RegistryType.COLLECTION)
                {
                    Task.Run(() => Notifications.ShowUnsyncCollectionQuestionDialog?.Invoke(collectionEntry.FileName))
                        .ContinueWith(t =>
                        {
                            // The comparison with true also covers the null that the
                            // null-conditional Invoke yields when no handler is registered, so
                            // without a dialog nothing is unsynced.
                            if (t.Result == true)
                            {
                                collectionSyncResource.UnsyncCollection(collectionEntry);
                            }
                        }, TaskContinuationOptions.NotOnFaulted);
                }
            }
        }

        /// <summary>
        /// Same flow as UnsyncCollectionInteractively, but only folder entries qualify and
        /// folderSyncResource does the unsync.
        /// </summary>
        public void UnsyncFolderInteractively(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                var folderEntry = GetRegistryEntryForPath(path);

                if (folderEntry is RegistryEntry && folderEntry.FileType == RegistryType.FOLDER)
                {
                    Task.Run(() => Notifications.ShowUnsyncFolderQuestionDialog?.Invoke(folderEntry.FileName))
                        .ContinueWith(t =>
                        {
                            if (t.Result == true)
                            {
                                folderSyncResource.UnsyncFolder(folderEntry);
                            }
                        }, TaskContinuationOptions.NotOnFaulted);
                }
            }
        }

        /// <summary>
        /// Returns null for paths outside the synced data area (GetInternalRelativePath gives null)
        /// or with no registry row. The cache returns the same entry object to every caller within
        /// its 200 ms window, so a change made to that object is seen by later cache hits.
        /// </summary>
        private RegistryEntry GetRegistryEntryForPath(string path)
        {
            var relative = DataPathUtils.GetInternalRelativePath(path);
            if (relative == null)
            {
                return null;
            }

            if (entryCache.Get(relative) is RegistryEntry cachedEntry)
            {
                return cachedEntry;
            }

            var entry = registryPersistence.LoadByFilePath(relative);
            // Misses are not cached, so a path that is not yet registered is looked up again on
            // every query.
            if (entry != null)
            {
                entryCache.Add(
                    new CacheItem(relative, entry),
                    new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(200) }
                );
            }

            return entry;
        }

        /// <summary>
        /// Pairs each path with its entry and drops unregistered paths before the resource decides
        /// which actions to offer.
        /// </summary>
        public IEnumerable<ContextMenuAction> GetAvailableContextMenuActions(IEnumerable<string> paths)
        {
            var pathRegistries = paths.Select(p => Tuple.Create(p, GetRegistryEntryForPath(p))).Where(p => p.Item2 is RegistryEntry);
            return contextMenuResource.GetAvailableContextMenuActions(pathRegistries);
        }

        /// <summary>
        /// The shell sends the action as a raw int; Enum.IsDefined rejects numbers with no
        /// ContextMenuActionType member before the cast, and the default branch logs defined
        /// members that have no handler here.
        /// </summary>
        public void PerformContextMenuAction(int type, IEnumerable<string> paths)
        {
            if (Enum.IsDefined(typeof(ContextMenuActionType), type))
            {
                switch ((ContextMenuActionType)Enum.ToObject(typeof(ContextMenuActionType), type))
                {
                    case ContextMenuActionType.SHOW_CMD_LINKS:
                        OpenWebApp(paths);
                        break;

                    case ContextMenuActionType.CREATE_LINK_DIALOG:
                        OpenLinkDialog(paths);
                        break;

                    case ContextMenuActionType.DELETE:
                        InteractivelyDeleteLocallyAndOnServer(paths);
                        break;

                    case ContextMenuActionType.SET_SYNCHRONIZED:
                        TryUpSyncFolder(paths);
                        break;

                    case ContextMenuActionType.REVERT_CHANGES:
                        RevertChanges(paths);
                        break;

                    case ContextMenuActionType.CONFIRM_CHANGE:
                        ConfirmUploadChanges(paths);
                        break;

                    case ContextMenuActionType.UNSYNC_COLLECTION:
                        UnsyncCollectionInteractively(paths);
                        break;

                    case ContextMenuActionType.REMOVE_FROM_COLLECTION:
                        RemoveFromCollection(paths);
                        break;

                    case ContextMenuActionType.UNLOCK_DOCUMENT:
                        UnlockDocuments(paths);
                        break;

                    case ContextMenuActionType.LOCK_DOCUMENT:
                        LockDocuments(paths);
                        break;

                    case ContextMenuActionType.LOCK_AND_OPEN:
                        LockAndOpen(paths);
                        break;

                    case ContextMenuActionType.REMOVE_LOCAL_COPY:
                        RemoveLocalCopy(paths);
                        break;

                    case ContextMenuActionType.MAKE_AVAILABLE_OFFLINE:
                        MakeDocumentOfflineAvailable(paths);
                        break;

                    case ContextMenuActionType.SYNC_COLLECTION:
                        SyncCollection(paths);
                        break;

                    case ContextMenuActionType.OPEN_SETTINGS:
                        OpenSettingsWindow();
                        break;

                    case ContextMenuActionType.SYNC_FOLDER:
                        SyncFolder(paths);
                        break;

                    case ContextMenuActionType.UNSYNC_FOLDER:
                        UnsyncFolderInteractively(paths);
                        break;

                    case ContextMenuActionType.REPAIR:
                        Repair(paths);
                        break;

                    case ContextMenuActionType.EMPTY_LOST_FOUND:
                        EmptyLostFound(paths);
                        break;

                    case ContextMenuActionType.OPEN_SEARCH:
                        OpenSearchWindow(paths);
                        break;

                    case ContextMenuActionType.ADD_TO_COLLECTION_OR_FOLDER:
                        AddToCollection(paths);
                        break;

                    case ContextMenuActionType.OPEN:
                        Open(paths);
                        break;
                    case ContextMenuActionType.REPAIR_FOLDERNAMES:
                        RepairFoldernames(paths);
                        break;
                    default:
                        logger.ErrorFormat("Got unsupported context menu action '{0}'", type);
                        break;
                }
            }
            else
            {
                logger.ErrorFormat("'{0}' is not a valid enum value", type);
            }
        }

        private void Open(IEnumerable<string> paths)
        {
            // Picks the first downloadable document: it must have a BackendId and not be
            // IN_PROCESS. The download runs in the background and this method returns at once.
            var document = paths.Select(GetRegistryEntryForPath).FirstOrDefault(r => r != null && r.FileType == RegistryType.DOCUMENT
                    && r.BackendId != null && !r.Status.HasFlag(RegistryStatus.IN_PROCESS));

            if (document != null)
            {
                Task.Run(() => contextMenuResource.DownloadAndOpen(document));
            }
        }

        private void AddToCollection(IEnumerable<string> paths)
        {
            // Only the first document with a BackendId is used; other selected items are ignored.
            var document = paths.Select(GetRegistryEntryForPath).FirstOrDefault(r => r != null && r.FileType == RegistryType.DOCUMENT
                    && r.BackendId != null);

            if (document is RegistryEntry)
            {
                try
                {
                    // This lookup runs synchronously inside the try, so a NotConnectedException or
                    // other failure here becomes an error balloon. The continuation below runs
                    // later on another thread, outside this try.
                    var restrictedPlacesResponse = documentResource.GetRestrictedPlacesForDocument(document);

                    Task.Run(() => Notifications.ShowFolderBrowser?.Invoke(document.UserId, restrictedPlacesResponse.Item1.ToList(), restrictedPlacesResponse.Item2.ToList()))
                        .ContinueWith(t =>
                        {
                            // A null result from the folder browser means nothing was chosen, so
                            // nothing is added. Item2 (a folder) wins over Item1 (a collection);
                            // if both are null, success stays false and the error balloon is
                            // shown.
                            if (t.Result != null)
                            {
                                bool success = false;
                                if (t.Result.Item2 != null)
                                {
                                    success = documentResource.AddDocumentToFolder(document, t.Result.Item2);
                                }
                                else if (t.Result.Item1 != null)
                                {
                                    success = documentResource.AddDocumentToCollection(document, t.Result.Item1);
                                }

                                if (!success)
                                {
                                    Notifications.ShowErrorBalloonTip?.Invoke(string.Format(Messages.DocumentCouldNotBeAdddedToCollectionOrFolder, document.DisplayName));
                                }
                            }
                        }, TaskContinuationOptions.NotOnFaulted);
                }
                catch (Exception e)
                {
                    if (e is NotConnectedException)
                    {
                        Notifications.ShowErrorBalloonTip?.Invoke(Messages.InternetConnectionRequired);
                    }
                    else
                    {
                        Notifications.ShowErrorBalloonTip?.Invoke(Messages.UnexpectedError);
                    }
                }
            }
        }

        private void LockAndOpen(IEnumerable<string> paths)
        {
            // Only the first document among the paths is locked and opened, and the call runs on
            // the caller's thread.
            RegistryEntry entry = paths.Select(GetRegistryEntryForPath).FirstOrDefault(r => r != null && r.FileType == RegistryType.DOCUMENT);

            if (entry is RegistryEntry)
            {
                contextMenuResource.LockAndOpen(entry);
            }
        }

        private void EmptyLostFound(IEnumerable<string> paths)
        {
            // Only lost-and-found entries for local copies are emptied; other selected types are
            // skipped.
            var lostFoundFolders = paths.Select(GetRegistryEntryForPath)
                .Where(e => e != null && e.FileType == RegistryType.LOSTANDFOUNDFORLOCALCOPIES);

            foreach (var lostFoundFolder in lostFoundFolders)
            {
                // Scheduling the documents for deletion comes before deleting the rows, since both
                // calls find the children by this parent id. The transaction keeps a half-emptied
                // folder from being committed.
                dbExecutor.Transactional(() =>
                {
                    registryPersistence.ScheduleDocumentsForDeletionByParentId(lostFoundFolder.Id);
                    registryPersistence.DeleteByParentId(lostFoundFolder.Id);
                });

                // Explorer is notified after the transaction, once per emptied folder.
                ExplorerUtils.NotifyDirectoryContentUpdated(lostFoundFolder.FilePath);
            }
        }

        /// <summary>
        /// The repair itself is delegated with the raw paths; only start and finish are logged
        /// here.
        /// </summary>
        private void RepairFoldernames(IEnumerable<string> paths)
        {
            logger.Info("Start of RepairFoldernames.");
            contextMenuResource.RepairFoldernames(paths);
            logger.Info("Finished RepairFoldernames.");
        }

        /// <summary>
        /// A tenant is not repaired itself: each child that is a collection or folder is repaired
        /// instead. Collections, folders and documents given directly go to RepairContainerEntry;
        /// other types are skipped.
        /// </summary>
        private void Repair(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                var registry = GetRegistryEntryForPath(path);
                if (registry != null)
                {
                    if (registry.FileType == RegistryType.COLLECTION ||
                        registry.FileType == RegistryType.TENANT ||
                        registry.FileType == RegistryType.FOLDER ||
                        registry.FileType == RegistryType.DOCUMENT)
                    {
                        if (registry.FileType == RegistryType.TENANT)
                        {
                            var collections = registryPersistence.LoadByParentId(registry.Id);
                            foreach (var collection in collections)
                            {
                                if (registry.FileType == RegistryType.DOCUMENT)
                                {
                                    registryPersistence.UpdateStatusById(registry.Id, RegistryStatus.NONE, RegistryStatus.SYNC_INVESTIGATED);
                                    registryPersistence.UpdateIconOverlayStatus(registry.Id, IconStatus.SYNCING);
                                }

                                if (collection.FileType == RegistryType.COLLECTION || collection.FileType == RegistryType.FOLDER)
                                {
                                    RepairContainerEntry(collection);
                                }
                            }
                        }
                        else
                        {
                            RepairContainerEntry(registry);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Entries already carrying SYNC_INVESTIGATED are left alone, which keeps a second repair
        /// from running while the first investigation is pending.
        /// </summary>
        private void RepairContainerEntry(RegistryEntry entry)
        {
            if (entry.Status.HasFlag(RegistryStatus.SYNC_INVESTIGATED) == false)
            {
                logger.DebugFormat("Repairing entry '{0}' ('{1}').", entry.Id, entry.BackendId);

                // A collection uses its own status; any other entry uses its collection's status,
                // which may be null. With null, the first check below goes to the else branch
                // (overlay set to SYNCING) and the second check does nothing.
                var collectionStatus = entry.FileType == RegistryType.COLLECTION ? (RegistryStatus?)entry.Status : registryPersistence.GetCollectionStatus(entry.CollectionId);
                // remove files in cloudView that are not downloaded in collection and folder
                // because the local knowledge about these files may not be correct
                if (collectionStatus.HasValue && !collectionStatus.Value.HasFlag(RegistryStatus.CLOUD_VIEW_INITIALIZED))
                {
                    registryPersistence.RemoveNotDownloadedCloudViewDocumentsByPrefix(entry.FilePath);
                }
                else
                {
                    registryPersistence.UpdateIconOverlayStatus(entry.Id, IconStatus.SYNCING);
                }

                // The same call with the two flags swapped is used by SetTenantSynced and
                // SetTenantUnsynced to set and clear a flag; here it marks the entry as
                // SYNC_INVESTIGATED, which makes later repairs skip it.
                registryPersistence.UpdateStatusById(entry.Id, RegistryStatus.NONE, RegistryStatus.SYNC_INVESTIGATED);

                if (collectionStatus.HasValue && collectionStatus.Value.HasFlag(RegistryStatus.CLOUD_VIEW_INITIALIZED))
                {
                    // setting to syncing forces whole update routine until cloud sync and dav polling is done, which will set the status to synced
                    registryPersistence.UpdateIconOverlayStatus(entry.Id, IconStatus.SYNCING);
                }

                // Explorer reloads the directory so removed cloud-view items and the new overlay
                // appear.
                ExplorerUtils.NotifyDirectoryContentUpdated(entry.FilePath);
            }
            else
            {
                logger.DebugFormat("Cannot repair entry '{0}' ('{1}') which is still in initial sync.", entry.Id, entry.BackendId);
            }
        }

        /// <summary>
        /// Only collections not yet CLOUD_VIEW_INITIALIZED are synced; NotifyItemUpdated then asks
        /// Explorer to refresh that item.
        /// </summary>
        private void SyncCollection(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                var entry = GetRegistryEntryForPath(path);
                if (entry != null
                    && entry.FileType == RegistryType.COLLECTION
                    && !entry.Status.HasFlag(RegistryStatus.CLOUD_VIEW_INITIALIZED))
                {
                    collectionSyncResource.SyncCollection(entry);
                    ExplorerUtils.NotifyItemUpdated(entry.FilePath);
                }
            }
        }

        /// <summary>
        /// Same guard as SyncCollection, but for folders; the persistence object is passed along to
        /// the folder sync.
        /// </summary>
        private void SyncFolder(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                var entry = GetRegistryEntryForPath(path);
                if (entry != null
                    && entry.FileType == RegistryType.FOLDER
                    && !entry.Status.HasFlag(RegistryStatus.CLOUD_VIEW_INITIALIZED))
                {
                    folderSyncResource.SyncFolder(registryPersistence, entry);
                    ExplorerUtils.NotifyItemUpdated(entry.FilePath);
                }
            }
        }

        private void MakeDocumentOfflineAvailable(IEnumerable<string> paths)
        {
            // The sequence is lazy and may contain nulls for unregistered paths; lookups happen
            // only when the resource enumerates it.
            var entries = paths.Select(GetRegistryEntryForPath);
            contextMenuResource.MakeDocumentOfflineAvailable(entries);
        }

        private void RemoveLocalCopy(IEnumerable<string> paths)
        {
            // The lookups and the possibly interactive removal all run in one background task, one
            // path after another.
            Task.Run(() =>
            {
                foreach (var path in paths)
                {
                    var entry = GetRegistryEntryForPath(path);
                    if (entry != null)
                    {
                        contextMenuResource.InteractivelyRemoveLocalCopies(entry);
                    }
                }
            });
        }

        private void LockDocuments(IEnumerable<string> paths)
        {
            // The lazy Select is enumerated inside the background task, so registry lookups happen
            // there; nulls for unregistered paths are passed through.
            Task.Run(() => contextMenuResource.LockDocuments(paths.Select(GetRegistryEntryForPath)));
        }

        private void UnlockDocuments(IEnumerable<string> paths)
        {
            // Same as LockDocuments, but the entries go to UnlockDocuments.
            Task.Run(() => contextMenuResource.UnlockDocuments(paths.Select(GetRegistryEntryForPath)));
        }

        /// <summary>
        /// Marks each entry ADMIN_DELETED and saves it, then tells Explorer the item is gone;
        /// IsLocallyAvailable returns false for such entries from then on.
        /// </summary>
        private void RemoveFromCollection(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                var entry = GetRegistryEntryForPath(path);
                if (entry != null)
                {
                    // The path is read before the entry is saved and used for the Explorer
                    // notification.
                    var filePath = entry.FilePath;
                    // OR keeps every other change flag already on the entry.
                    entry.ChangeType |= RegistryChangeType.ADMIN_DELETED;
                    registryPersistence.UpdateEntry(entry);
                    RemoveEntryInExplorer(entry, filePath);
                }
            }
        }

        public void OpenWebApp(IEnumerable<string> paths)
        {
            // Only the first path is used; an empty sequence makes First throw, and an
            // unregistered path passes null to the resource.
            contextMenuResource.OpenWebApp(GetRegistryEntryForPath(paths.First()));
        }

        /// <summary>
        /// Uses only the first path and opens the link dialog that matches its type; other types
        /// get no dialog. The absolute path, not the relative one, is handed to the dialog.
        /// </summary>
        public void OpenLinkDialog(IEnumerable<string> paths)
        {
            var path = paths.First();
            var entry = GetRegistryEntryForPath(path);
            if (entry != null)
            {
                if (entry.FileType == RegistryType.DOCUMENT)
                {
                    Notifications.ShowDocumentLinkDialogAsync?.Invoke(entry.UserId, entry.BackendId, entry.FileName, path);
                }
                else if (entry.FileType == RegistryType.COLLECTION)
                {
                    Notifications.ShowCollectionLinkDialogAsync?.Invoke(entry.UserId, entry.BackendId, entry.FileName, path);
                }
                else if (entry.FileType == RegistryType.FOLDER)
                {
                    Notifications.ShowFolderLinkDialogAsync?.Invoke(entry.UserId, entry.BackendId, entry.FileName, path);
                }
            }
        }

        /// <summary>
        /// Each path is reverted separately; unregistered paths produce a null that the overload
        /// ignores.
        /// </summary>
        public void RevertChanges(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                var registry = GetRegistryEntryForPath(path);
                RevertChanges(registry);
            }
        }

        /// <summary>
        /// Reverting runs in the background: local changes are undone, the document is downloaded
        /// again only when the revert reports it was downloaded, then the sync status is recomputed
        /// and POSSIBLE_CONFLICT is cleared. Any exception stops the remaining steps and is logged
        /// and shown as a balloon.
        /// </summary>
        public void RevertChanges(RegistryEntry registry)
        {
            if (registry != null)
            {
                Task.Run(() =>
                {
                    try
                    {
                        bool documentWasDownloaded;
                        versionFilesResource.RevertLocalChanges(registryPersistence, registry, out documentWasDownloaded);

                        if (documentWasDownloaded)
                        {
                            documentResource.ReDownloadDocument(registry);
                        }

                        syncStatusResource.UpdateSyncStatusByEntityId(registry.EntityId);
                        registryPersistence.UpdateStatus(registry.EntityId, RegistryStatus.POSSIBLE_CONFLICT, RegistryStatus.NONE);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error while reverting changes.", e);
                        Notifications.ShowErrorBalloonTip?.Invoke(Messages.RevertingFailed);
                    }
                });
            }
        }

        public void InteractivelyDeleteLocallyAndOnServer(IEnumerable<string> paths)
        {
            // With no confirmation handler registered, the "?? true" counts the request as
            // confirmed. OnlyOnRanToCompletion skips the deletion when the dialog task faults or
            // is cancelled.
            Task.Run(() => Notifications.PermanentDeleteConfirmation?.Invoke(paths) ?? true).ContinueWith(task =>
            {
                if (task.Result)
                {
                    foreach (var path in paths)
                    {
                        DeleteLocallyAndOnServer(path);
                    }
                }
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        /// <summary>
        /// The path is read before HardDeleteAuto runs, and Explorer is told about the removal only
        /// when that call reports success.
        /// </summary>
        private void DeleteLocallyAndOnServer(string filepath)
        {
            var registry = GetRegistryEntryForPath(filepath);
            if (registry != null)
            {
                var fileOrDirectoryPath = registry.FilePath;
                if (localDeleteResource.HardDeleteAuto(registry))
                {
                    RemoveEntryInExplorer(registry, fileOrDirectoryPath);
                }
            }
        }

        /// <summary>
        /// File-like types get a file-removed notice; every other type is reported as a removed
        /// directory.
        /// </summary>
        private static void RemoveEntryInExplorer(RegistryEntry registry, string filePath)
        {
            if (registry.FileType.IsFileRepresentation())
            {
                ExplorerUtils.NotifyFileRemoved(filePath);
            }
            else
            {
                ExplorerUtils.NotifyDirectoryRemoved(filePath);
            }
        }

        /// <summary>
        /// Clears UP_SYNC_BLOCKED on folder entries only; the sync status is recomputed only when
        /// UpdateEntry reports that the save succeeded.
        /// </summary>
        public void TryUpSyncFolder(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                var registry = GetRegistryEntryForPath(path);
                if (registry != null && registry.FileType.IsFolder())
                {
                    registry.Status &= ~RegistryStatus.UP_SYNC_BLOCKED;
                    if (registryPersistence.UpdateEntry(registry))
                    {
                        syncStatusResource.UpdateSyncStatusByEntityId(registry.EntityId);
                    }
                }
            }
        }

        public void ConfirmUploadChanges(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                var registry = GetRegistryEntryForPath(path);
                if (registry != null)
                {
                    // For a directory every entry under its path prefix is confirmed; for a single
                    // file only that entity gets UPLOAD_CONFIRMED.
                    if (registry.FileType.IsDirectoryRepresentation())
                    {
                        registryPersistence.SetSyncConfirmedByPrefix(registry.FilePath);
                    }
                    else
                    {
                        registryPersistence.UpdateStatus(registry.EntityId, RegistryStatus.NONE, RegistryStatus.UPLOAD_CONFIRMED);
                    }

                    syncStatusResource.UpdateSyncStatusByEntityId(registry.EntityId);
                }
            }
        }

        /// <summary>
        /// Looks up the document entry with the same BackendId and returns its FileName; null when
        /// the path or the document is not registered.
        /// </summary>
        public string GetOriginalFileName(string selectedItemPath)
        {
            var registry = GetRegistryEntryForPath(selectedItemPath);
            if (registry != null)
            {
                var documentRegistry = registryPersistence.LoadByBackendId(registry.BackendId, RegistryType.DOCUMENT).FirstOrDefault();
                if (documentRegistry != null)
                {
                    return documentRegistry.FileName;
                }
            }

            return null;
        }

        /// <summary>
        /// The five overlay predicates below share IsInSyncStatus and differ only in the IconStatus
        /// they test against.
        /// </summary>
        public bool IsPendingChange(string filepath) =>
            IsInSyncStatus(filepath, IconStatus.CHANGE_PENDING);

        public bool IsPendingConflict(string filepath) =>
            IsInSyncStatus(filepath, IconStatus.POSSIBLE_CONFLICT);

        public bool IsSyncedUpToDate(string filepath) =>
            IsInSyncStatus(filepath, IconStatus.SYNCED);

        public bool IsSyncing(string filepath) =>
            IsInSyncStatus(filepath, IconStatus.SYNCING);

        public bool IsError(string filepath) =>
            IsInSyncStatus(filepath, IconStatus.ERROR);

        /// <summary>
        /// True only for synced, locked entries whose LOCK_OWNED flag is set.
        /// </summary>
        public bool IsLockedOwned(string filepath)
        {
            var registryEntry = GetRegistryEntryForPath(filepath);
            return registryEntry != null && ShouldShowLock(registryEntry) && IsLockedOwned(registryEntry);
        }

        /// <summary>
        /// True only for synced, locked entries without LOCK_OWNED; together with IsLockedOwned
        /// exactly one of them holds whenever the lock overlay applies.
        /// </summary>
        public bool IsLockedNotOwned(string filepath)
        {
            var registryEntry = GetRegistryEntryForPath(filepath);
            return registryEntry != null && ShouldShowLock(registryEntry) && IsLockedNotOwned(registryEntry);
        }

        /// <summary>
        /// The lock overlay has priority: an entry that is LOCKED and SYNCED returns false here for
        /// every status, so only a lock predicate answers true for it. Example: Status LOCKED,
        /// IconOverlayStatus SYNCED, no LOCK_OWNED gives IsLockedNotOwned true and IsSyncedUpToDate
        /// false.
        /// </summary>
        private bool IsInSyncStatus(string filepath, IconStatus syncStatus)
        {
            var registry = GetRegistryEntryForPath(filepath);

            if (registry == null ||
                ShouldShowLock(registry))
            {
                return false;
            }

            // A tenant with no children that has not been cloud-view initialized gets no sync
            // overlay at all.
            if (registry.FileType == RegistryType.TENANT && !registryPersistence.HasChildren(registry.Id) && !registry.Status.HasFlag(RegistryStatus.CLOUD_VIEW_INITIALIZED))
            {
                return false;
            }

            // In no-sync mode only the SYNCED overlay is suppressed; syncing, pending, conflict
            // and error still show.
            if (syncStatus == IconStatus.SYNCED && AppEnvironmentUtils.GetNoSyncMode())
            {
                return false;
            }

            return registry.IconOverlayStatus == syncStatus;
        }

        public bool IsInProcess(string filepath)
        {
            var registry = GetRegistryEntryForPath(filepath);
            return registry != null && registry.Status.HasFlag(RegistryStatus.IN_PROCESS);
        }

        /// <summary>
        /// Tenants are addressed by backend id; this sets CLOUD_VIEW_INITIALIZED and
        /// SetTenantUnsynced clears it with the flags swapped.
        /// </summary>
        public void SetTenantSynced(string tenantId)
        {
            registryPersistence.UpdateStatusByBackendId(tenantId, RegistryStatus.NONE, RegistryStatus.CLOUD_VIEW_INITIALIZED);
        }

        public void SetTenantUnsynced(string tenantId)
        {
            registryPersistence.UpdateStatusByBackendId(tenantId, RegistryStatus.CLOUD_VIEW_INITIALIZED, RegistryStatus.NONE);
        }

        /// <summary>
        /// A lock icon is shown only once the entry is SYNCED; while it syncs or has an error, the
        /// sync overlay is shown instead.
        /// </summary>
        private bool ShouldShowLock(RegistryEntry registry) =>
            registry.Status.HasFlag(RegistryStatus.LOCKED) && registry.IconOverlayStatus == IconStatus.SYNCED;

        private bool IsLockedOwned(RegistryEntry registry) =>
            registry.Status.HasFlag(RegistryStatus.LOCK_OWNED);

        /// <summary>
        /// Simply the negation of LOCK_OWNED, so it is meaningful only after ShouldShowLock has
        /// confirmed the entry is locked.
        /// </summary>
        private bool IsLockedNotOwned(RegistryEntry registry) =>
            !IsLockedOwned(registry);

        /// <summary>
        /// Entries marked ADMIN_DELETED, as RemoveFromCollection does, count as not locally
        /// available.
        /// </summary>
        public bool IsLocallyAvailable(string filepath)
        {
            var registry = GetRegistryEntryForPath(filepath);
            return registry != null && !registry.ChangeType.HasFlag(RegistryChangeType.ADMIN_DELETED);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed cache needs releasing; when disposing is false nothing is done.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                entryCache.Dispose();
            }
        }
    }
}
