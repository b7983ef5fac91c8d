/*
 * Collects entity ids whose icon overlay may have changed and, after a fixed delay, recomputes the
 * overlay of each file entry from its registry flags. It then carries the result upward through
 * parent folders. Public Update methods add ids to a concurrent bag and call
 * ScheduleEntryRefreshIfNotRunning. The updateScheduled flag keeps at most one delayed task
 * pending; that task drains the bag, refreshes files and then refreshes the folders those files
 * collected. When the bag is empty after a run, entries with status FOLDER_OUTDATED are loaded and
 * queued again. The cycle stops once that load returns nothing and no ids are pending. Changed
 * paths are reported through ExplorerUtils.NotifyItemUpdated.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Tenant;
using TorneTor.Utils;
using log4net;
using Ninject;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Common.Config;

namespace TorneTor.Resource
{
    public partial class SyncStatusResource
    {
        private readonly RegistryPersistence registryPersistence;

        private readonly TenantPersistence tenantPersistence;

        private readonly DbExecutor dbExecutor;

        /// <summary>
        /// Delay before each batch runs, so updates that arrive within it are merged into one pass.
        /// </summary>
        private static readonly TimeSpan iconOverlayRefreshInterval = Constants.IconOverlayRefreshInterval;

        private readonly ILog logger = LogManager.GetLogger(typeof(SyncStatusResource));

        /// <summary>
        /// Pending ids may repeat here; duplicates are removed when the bag is drained into a
        /// HashSet.
        /// </summary>
        private ConcurrentBag<string> entityIdsToUpdate = new ConcurrentBag<string>();

        /// <summary>
        /// 0 when no refresh is pending, and 1 from a successful CompareExchange until the task's
        /// finally block resets it.
        /// </summary>
        private int updateScheduled;

        // States are listed ordered by priority, higher index is higher priority
        private static readonly List<IconStatus> SYNC_STATUS_ORDER = new List<IconStatus> { IconStatus.Unsync, IconStatus.Synced, IconStatus.Ignored, IconStatus.Conflict, IconStatus.Error, IconStatus.Syncing };

        [Inject]
        public SyncStatusResource(RegistryPersistence registryPersistence, TenantPersistence tenantPersistence, DbExecutor dbExecutor)
        {
            this.registryPersistence = registryPersistence;
            this.tenantPersistence = tenantPersistence;
            this.dbExecutor = dbExecutor;
            // Queues entries already marked FOLDER_OUTDATED in the registry when the instance is
            // created, so their folder states get recomputed.
            UpdateOutdatedEntries();
        }

        public void UpdateSyncStatusByEntityId(string entityId)
        {
            if (entityId == null)
            {
                return;
            }
            entityIdsToUpdate.Add(entityId);
            ScheduleEntryRefreshIfNotRunning();
        }

        public void UpdateSyncStatusByEntityIds(IEnumerable<string> entityIds)
        {
            foreach (var entityId in entityIds)
            {
                entityIdsToUpdate.Add(entityId);
            }
            ScheduleEntryRefreshIfNotRunning();
        }

        public void UpdateTenantSyncStatusByBackendId(string backendId)
        {
            UpdateSyncStatusByBackendId(backendId, RegistryType.TENANT);
        }

        public void UpdateSyncStatusByBackendId(string backendId, RegistryType registryType)
        {
            // Every entry with this backend id and type adds its entity id; an empty result adds
            // nothing, and the refresh is scheduled only if other ids are already pending.
            UpdateSyncStatusByEntityIds(registryPersistence.LoadByBackendId(backendId, registryType).Select(e => e.EntityId));
        }

        public void UpdateSyncStatusByRegistryId(string registryId)
        {
            if (registryId != null)
            {
                UpdateSyncStatusByEntityId(registryPersistence.GetEntityIdForId(registryId));
            }
        }

        private void ScheduleEntryRefreshIfNotRunning()
        {
            // The count check means an empty bag schedules nothing. CompareExchange swaps 0 to 1
            // only for the first caller, so later callers return while a task is pending. Their
            // ids are taken by that task's drain or by the re-check after it.
            if (entityIdsToUpdate.Count > 0 && Interlocked.CompareExchange(ref updateScheduled, 1, 0) == 0)
            {
                // Work runs in a continuation after the delay, so callers never block, and ids
                // added during the delay join the same batch.
                Task.Delay(iconOverlayRefreshInterval).ContinueWith(t =>
                {
                    try
                    {
                        UpdateIconOverlaysForEntityIds(GetCurrentBatchOfEntityIds());
                    }
                    catch (Exception e)
                    {
                        // The drained ids have already left the bag, so a failed batch is only
                        // logged; those ids come back only if something queues them again.
                        logger.WarnFormat("Could not update icon overlays: '{0}'", e.Message);
                    }
                    finally
                    {
                        // Reset before the re-check below, so the recursive call can pass
                        // CompareExchange again.
                        updateScheduled = 0;
                    }
                    // Updates that have been triggered since we execute the scheduled ones above
                    if (entityIdsToUpdate.Count > 0)
                    {
                        ScheduleEntryRefreshIfNotRunning();
                    }
                    else
                    {
                        // With nothing pending, entries still marked FOLDER_OUTDATED are queued;
                        // if there are none the bag stays empty and no further task is scheduled.
                        UpdateOutdatedEntries();
                    }
                });
            }
        }

        private HashSet<string> GetCurrentBatchOfEntityIds()
        {
            // Draining into a set processes an id queued three times during the delay only once.
            var entityIdBatch = new HashSet<string>();
            string entityId;
            while (entityIdsToUpdate.TryTake(out entityId))
            {
                entityIdBatch.Add(entityId);
            }
            return entityIdBatch;
        }

        private void UpdateIconOverlaysForEntityIds(IEnumerable<string> entityIds)
        {
            // Files go first because their pass collects the folders whose inherited state must be
            // recomputed afterwards.
            RefreshFileIconStates(entityIds, out var foldersToRefresh);
            RefreshFolderIconStates(foldersToRefresh);
        }

        private void RefreshFileIconStates(IEnumerable<string> entityIds, out HashSet<string> foldersToRefresh)
        {
            var lostFoundFolderIds = new HashSet<string>(GetLostFoundFolderEntryIds());
            foldersToRefresh = new HashSet<string>();
            foreach (var entityId in entityIds)
            {
                // Each tenant's lost-and-found folder and its direct children are skipped
                // entirely: their overlays are not updated and they add no folder to refresh.
                var entries = registryPersistence.LoadByEntityId(entityId).Where(e => !lostFoundFolderIds.Contains(e.Id) && !lostFoundFolderIds.Contains(e.ParentId)).ToList();
                foreach (var entry in entries)
                {
                    if (entry.FileType == RegistryType.FILE)
                    {
                        var updatedSyncStatus = GetFileSyncStatus(registryPersistence, entry);
                        // Only a changed status is written and notified, but the parent directory
                        // is queued either way so its inherited state is recomputed.
                        if (updatedSyncStatus != entry.IconOverlayStatus)
                        {
                            UpdateFileIconStatus(entry, updatedSyncStatus);
                            ExplorerUtils.NotifyItemUpdated(entry.FilePath);
                        }
                        foldersToRefresh.Add(Path.GetDirectoryName(entry.FilePath));
                    }
                    else if (entry.FileType.IsDirectoryRepresentation())
                    {
                        // A directory entry adds its own path, so the folder itself is recomputed.
                        foldersToRefresh.Add(entry.FilePath);
                    }
                }
            }
        }

        private IEnumerable<string> GetLostFoundFolderEntryIds()
        {
            foreach (var tenant in registryPersistence.LoadTenants())
            {
                // Only the first LOST_FOUND child of each tenant entry is used; a tenant without
                // one yields nothing.
                var lostFoundEntry = registryPersistence.LoadByParentId(tenant.Id, RegistryType.LOST_FOUND).FirstOrDefault();
                if (lostFoundEntry != null)
                {
                    yield return lostFoundEntry.Id;
                }
            }
        }

        private void UpdateFileIconStatus(RegistryEntry entry, IconStatus status)
        {
            // The overlay write and the parent's status change share one transaction. For the
            // parent this passes UNKNOWN then FOLDER_OUTDATED, the reverse of the pair
            // UpdateInheritedFolderIconStatus passes for the folder itself.
            dbExecutor.Transactional(() =>
            {
                registryPersistence.UpdateIconOverlayStatus(entry.Id, status);
                registryPersistence.UpdateStatusById(entry.ParentId, RegistryStatus.UNKNOWN, RegistryStatus.FOLDER_OUTDATED);
            });
        }

        private void RefreshFolderIconStates(ISet<string> folders)
        {
            // Upward propagation stops at a parent equal to the single separator character or at
            // an empty parent.
            var rootDirectory = Path.DirectorySeparatorChar.ToString();
            var foldersWithoutPathErrors = new HashSet<string>(folders);
            // Paths are taken one at a time with First(), in the order
            // StringDescendingLengthComparer gives. A folder whose overlay changed adds its parent
            // to the set, so changes climb toward the root.
            var bottomUpSortedFolders = new SortedSet<string>(folders, new StringDescendingLengthComparer());
            while (bottomUpSortedFolders.Count > 0)
            {
                var currentPath = bottomUpSortedFolders.First();
                var entry = registryPersistence.LoadByFilePath(currentPath);
                if (entry != null && !entry.FileType.IsIgnored() && UpdateInheritedFolderIconStatus(entry))
                {
                    var parentFolder = Path.GetDirectoryName(entry.FilePath);
                    if (parentFolder != rootDirectory && !string.IsNullOrWhiteSpace(parentFolder))
                    {
                        // The notify set tracks the highest folder reached. If /a/b/c changes, it
                        // is replaced by /a/b; if /a/b then stays unchanged, /a/b is notified
                        // instead of /a/b/c.
                        foldersWithoutPathErrors.Remove(currentPath);
                        foldersWithoutPathErrors.Add(parentFolder);
                        bottomUpSortedFolders.Add(parentFolder);
                    }
                }
                // A path is removed only after it has been processed, so parents added above stay
                // queued.
                bottomUpSortedFolders.Remove(currentPath);
            }
            foreach(var folder in foldersWithoutPathErrors)
            {
                ExplorerUtils.NotifyItemUpdated(folder);
            }
        }

        private bool UpdateInheritedFolderIconStatus(RegistryEntry entry)
        {
            var updated = false;
            // The status update, the read of child states and the overlay write share one
            // transaction, so the new state is derived from the children as read within it.
            dbExecutor.Transactional(() =>
            {
                registryPersistence.UpdateStatusById(entry.Id, RegistryStatus.FOLDER_OUTDATED, RegistryStatus.UNKNOWN);
                var inheritedStates = registryPersistence.GetChildIconStates(entry.Id);
                var folderIconState = GetInheritedFolderIconStatus(registryPersistence, entry, inheritedStates);
                if (folderIconState != entry.IconOverlayStatus)
                {
                    registryPersistence.UpdateIconOverlayStatus(entry.Id, folderIconState);
                    // An entry without ParentId has no parent to update. Otherwise the parent gets
                    // the same UNKNOWN/FOLDER_OUTDATED update as in UpdateFileIconStatus.
                    if (entry.ParentId != null)
                    {
                        registryPersistence.UpdateStatusById(entry.ParentId, RegistryStatus.UNKNOWN, RegistryStatus.FOLDER_OUTDATED);
                    }
                    updated = true;
                }
            });
            // True only when the overlay changed, which tells RefreshFolderIconStates to go on to
            // the parent.
            return updated;
        }

        private IconStatus GetInheritedFolderIconStatus(RegistryPersistence registryPersistence, RegistryEntry entry, IEnumerable<IconStatus> inheritedStates)
        {
            // Child states form the base set, and an error status adds Error. Inside a synced path
            // the folder adds Syncing if it is running or not yet scanned, otherwise Synced. For
            // example, children {Synced, Conflict} in an idle synced folder give Conflict. Outside
            // a synced path, with no children and no error, the set is empty and the result is
            // Unsync.
            var isSynced = RegistryEntryUtils.IsSyncedPath(registryPersistence, entry.FilePath);
            var statesWithFolderStatus = new HashSet<IconStatus>(inheritedStates);
            if (entry.Status.HasError())
            {
                statesWithFolderStatus.Add(IconStatus.Error);
            }
            if (isSynced)
            {
                if (IsEntryRunning(entry) || entry.Status.HasFlag(RegistryStatus.SYNCED_FOLDER_NOT_SCANNED))
                {
                    statesWithFolderStatus.Add(IconStatus.Syncing);
                }
                else
                {
                    statesWithFolderStatus.Add(IconStatus.Synced);
                }
            }
            return GetHighestPriorityStatus(statesWithFolderStatus);
        }

        private void UpdateOutdatedEntries()
        {
            UpdateSyncStatusByEntityIds(registryPersistence.LoadEntityIdsByStatus(RegistryStatus.FOLDER_OUTDATED));
        }

        private static IconStatus GetHighestPriorityStatus(IEnumerable<IconStatus> states)
        {
            // Starts at Unsync, index 0, and keeps any state with a higher index; {Synced, Error,
            // Ignored} gives Error at index 4. An empty input returns Unsync, and a state missing
            // from the list has index -1 and never wins.
            var lowestStatus = SYNC_STATUS_ORDER.First();
            foreach (var state in states)
            {
                if (SYNC_STATUS_ORDER.IndexOf(state) > SYNC_STATUS_ORDER.IndexOf(lowestStatus))
                {
                    lowestStatus = state;
                }
            }
            return lowestStatus;
        }

        private static IconStatus GetFileSyncStatus(RegistryPersistence registryPersistence, RegistryEntry entry)
        {
            // Checks run in this order and the first match wins, so an entry meeting both the
            // Syncing and Error tests shows Syncing. An entry meeting none shows Ignored.
            if (IsStatusRemote(entry) || IsStatusUnsync(entry))
            {
                return IconStatus.Unsync;
            }
            else if (IsStatusSyncing(entry))
            {
                return IconStatus.Syncing;
            }
            else if (IsStatusError(entry))
            {
                return IconStatus.Error;
            }
            else if (IsStatusConflict(registryPersistence, entry))
            {
                return IconStatus.Conflict;
            }
            else if (IsStatusSynced(entry))
            {
                return IconStatus.Synced;
            }
            return IconStatus.Ignored;
        }

        private static bool IsStatusUnsync(RegistryEntry entry)
        {
            return entry.Status.HasFlag(RegistryStatus.UNSYNC_FOLDER);
        }

        private static bool IsStatusRemote(RegistryEntry entry)
        {
            return entry.Status.HasFlag(RegistryStatus.LOCAL_SYNC_FOLDER);
        }

        private static bool IsStatusConflict(RegistryPersistence registryPersistence, RegistryEntry entry)
        {
            return IsChanged(entry) && WithConflict(registryPersistence, entry);
        }

        private static bool IsStatusSyncing(RegistryEntry entry)
        {
            // An entry with no REMOTE_PATH or NEW change, with SKIP_UPLOAD and without
            // VIRTUAL_CANCELLED, is never Syncing, even when RUNNING or QUEUED.
            if (!entry.ChangeType.HasFlag(RegistryChangeType.REMOTE_PATH) &&
                !entry.ChangeType.HasFlag(RegistryChangeType.NEW) &&
                entry.Status.HasFlag(RegistryStatus.SKIP_UPLOAD) && !entry.Status.HasFlag(RegistryStatus.VIRTUAL_CANCELLED))
            {
                return false;
            }
            // Because && binds tighter than ||, the last term is one conjunction: a file
            // representation with no checksum, no change and no error.
            return IsEntryRunning(entry) || entry.ChangeType.HasFlag(RegistryChangeType.REMOTE_PATH) ||
                entry.ChangeType.HasFlag(RegistryChangeType.QUEUED) ||
                (entry.ChangeType.HasFlag(RegistryChangeType.NEW) && !entry.Status.HasError()) ||
                (entry.ChangeType.HasFlag(RegistryChangeType.CONTENT) && entry.Status.HasFlag(RegistryStatus.OPEN_FILE)) ||
                entry.FileType.IsFileRepresentation() && entry.Checksum == null && entry.ChangeType == RegistryChangeType.NONE && !entry.Status.HasError();
        }

        private static bool IsStatusSynced(RegistryEntry entry)
        {
            // Synced needs an entry that is not running, has no pending change and has a backend
            // id.
            return !IsEntryRunning(entry) && entry.ChangeType == RegistryChangeType.NONE && entry.BackendId != null;
        }

        private static bool IsStatusError(RegistryEntry entry)
        {
            return entry.Status.HasError();
        }

        private static bool IsChanged(RegistryEntry entry)
        {
            // Only content changes to entries not flagged NEW can be conflicts.
            return entry.ChangeType.HasFlag(RegistryChangeType.CONTENT) && !entry.ChangeType.HasFlag(RegistryChangeType.NEW);
        }

        private static bool WithConflict(RegistryPersistence registryPersistence, RegistryEntry entry)
        {
            // A conflict exists when version files are stored for this document's backend id under
            // its parent.
            return registryPersistence.LoadVersionFilesForDocument(entry.BackendId, entry.ParentId) != null;
        }

        private static bool IsEntryRunning(RegistryEntry entry)
        {
            return entry.Status.HasFlag(RegistryStatus.RUNNING);
        }
    }
}
