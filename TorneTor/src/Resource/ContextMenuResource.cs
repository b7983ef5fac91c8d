using TorneTor.Communication.Shell;
using TorneTor.CommunicationService.Model;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resources;
using TorneTor.Service.Transfer;
using TorneTor.Utils;
using Ninject;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TorneTor.Resource
{
    public class ContextMenuResource
    {
        private readonly RegistryPersistence registryPersistence;
        private readonly UserPersistence userPersistence;
        private readonly FileTransferService fileTransferService;
        private readonly LockResource lockResource;
        private readonly SettingsResource settingsResource;
        private readonly SyncStatusResource syncStatusResource;

        private const string ADMIN = "admin";

        [Inject]
        public ContextMenuResource(RegistryPersistence registryPersistence, UserPersistence userPersistence, FileTransferService fileTransferService, LockResource lockResource, SettingsResource settingsResource, SyncStatusResource syncStatusResource)
        {
            this.registryPersistence = registryPersistence;
            this.userPersistence = userPersistence;
            this.fileTransferService = fileTransferService;
            this.lockResource = lockResource;
            this.settingsResource = settingsResource;
            this.syncStatusResource = syncStatusResource;
        }

        /// <summary>
        /// Given a set of registry entries, determines the set of context actions that the GUI
        /// for these entries should contain. This method considers the attributes of the entries
        /// and the scope of the context action.
        /// </summary>
        /// <param name="pathsWithEntries">Contains for a set of paths their registry entries. Those paths which
        /// contain no registry entries will not be considered for context actions.</param>
        /// <returns>A collection of basic data types. For each returned action, the paths for which this
        /// action is available.</returns>
        public IEnumerable<ContextMenuAction> GetAvailableContextMenuActions(IEnumerable<System.Tuple<string, RegistryEntry>> pathsWithEntries)
        {
            // store the label of the action by its type (equal to the context menu entries)
            Dictionary<ContextMenuEntry, List<string>> availableMenus = new Dictionary<ContextMenuEntry, List<string>>();

            // Enumerates the sequence once here and again in the loop below. Multiselect counts
            // every tuple, including those without a registry entry, so two selected paths where
            // only one is registered still hide single-selection actions.
            bool isMultiselect = pathsWithEntries.Count() > 1;

            HashSet<string> syncedCollectionBackendIds = new HashSet<string>(registryPersistence.LoadBackendIdsByTypeAndStatus(RegistryType.COLLECTION, RegistryStatus.SYNCED));

            // Tuples whose entry is null are skipped entirely, so their paths never appear in any
            // action's path list.
            foreach (var pathEntriesTuple in pathsWithEntries.Where(e => e.Item2 is object))
            {
                string path = pathEntriesTuple.Item1;
                RegistryEntry primaryEntry = pathEntriesTuple.Item2;

                List<ContextMenuEntry> actions = new List<ContextMenuEntry>();
                actions.AddRange(GetSyncedContextMenuActions(primaryEntry, isMultiselect));

                // all of the following actions are only available within the TorneTor directory
                if (path.StartsWith(DataPathUtils.SyncBaseDir, System.StringComparison.OrdinalIgnoreCase))
                {
                    actions.Add(ContextMenuEntry.SETTINGS);
                    actions.Add(ContextMenuEntry.SEARCH);
                }

                foreach (var action in actions)
                {
                    if (availableMenus.ContainsKey(action))
                    {
                        availableMenus[action].Add(path);
                    }
                    else
                    {
                        availableMenus[action] = new List<string>() { path };
                    }
                }
            }

            // One action per distinct menu entry, carrying every path for which that entry was
            // offered. The select is lazy, so the actions are built only when the caller
            // enumerates them.
            return availableMenus.Select(e => CreateContextMenuAction(e.Key, e.Value));
        }

        private ContextMenuAction CreateContextMenuAction(ContextMenuEntry entry, IEnumerable<string> paths)
        {
            return new ContextMenuAction()
            {
                Type = (int)entry.Type,
                Label = entry.Label,
                Group = (int)entry.Group,
                Paths = paths
            };
        }

        /// <summary>
        /// Returns the filtered items of the <see cref="ContextMenuEntry"/>-enum regarding the given
        /// <see cref="RegistryEntry"/> according to its type and status.
        /// </summary>
        /// <param name="registry">The regristry entry</param>
        /// <returns>The strings of all available actions in a certain context</returns>
        private IEnumerable<ContextMenuEntry> GetSyncedContextMenuActions(RegistryEntry registry, bool isMultiselect)
        {
            // "Open" is only available for single selection.
            if (!isMultiselect
                && registry.FileType == RegistryType.DOCUMENT
                && !registry.Status.HasFlag(RegistryStatus.DOWNLOADING))
            {
                yield return ContextMenuEntry.OPEN;
            }

            if (IsSingleSyncedDocument(registry, isMultiselect))
            {
                yield return ContextMenuEntry.WEBAPP;
            }

            if (CanUnlock(registry, isMultiselect))
            {
                yield return ContextMenuEntry.UNLOCK;
            }

            if (CanLock(registry, isMultiselect))
            {
                yield return ContextMenuEntry.LOCK;
            }

            // Offered under the same conditions as LOCK, because CanLock is single synced document
            // and not LOCKED.
            if (IsSingleSyncedDocument(registry, isMultiselect)
                && !registry.Status.HasFlag(RegistryStatus.LOCKED))
            {
                yield return ContextMenuEntry.LOCK_AND_OPEN;
            }

            if (CanMakeOfflineAvailable(registry))
            {
                yield return ContextMenuEntry.MAKE_FILE_OFFLINE_AVAILABLE;
            }

            if (CanRemoveLocalCopy(registry))
            {
                yield return ContextMenuEntry.REMOVE_LOCAL_COPY;
            }

            if (!AppEnvironmentUtils.GetNoSyncMode())
            {
                // Collections get either SYNC or UNSYNC, never both. The else branch covers a
                // single collection whose status already has SYNCED.
                if (!isMultiselect
                && registry.FileType == RegistryType.COLLECTION
                && !registry.Status.HasFlag(RegistryStatus.SYNCED))
                {
                    yield return ContextMenuEntry.SYNC_COLLECTION;
                }
                else if (!isMultiselect && registry.FileType == RegistryType.COLLECTION)
                {
                    yield return ContextMenuEntry.UNSYNC_COLLECTION;
                }

                if (!isMultiselect
                    && registry.FileType == RegistryType.FOLDER
                    && !registry.Status.HasFlag(RegistryStatus.SYNCED))
                {
                    yield return ContextMenuEntry.SYNC_FOLDER;
                }
                else if (!isMultiselect && registry.FileType == RegistryType.FOLDER)
                {
                    yield return ContextMenuEntry.UNSYNC_FOLDER;
                }
            }

            // showing the selected action is only available for files that were changed
            if (registry.ChangeType.HasFlag(RegistryChangeType.UPLOAD) || registry.IconOverlayStatus == IconStatus.CONFLICT)
            {
                yield return ContextMenuEntry.SYNC_CHANGES;
                yield return ContextMenuEntry.REVERT;
            }

            // retry is only available when folder had an error during sync
            if (registry.FileType == RegistryType.FOLDER && registry.Status.HasFolderError())
            {
                yield return ContextMenuEntry.RETRY;
            }

            if (registry.FileType == RegistryType.LOST_FOUND)
            {
                yield return ContextMenuEntry.EMPTY_LOST_FOUND;
            }

            if (!registry.Status.HasFlag(RegistryStatus.REGISTRY_DELETED))
            {
                if (registry.FileType == RegistryType.FOLDER
                    || registry.FileType == RegistryType.COLLECTION
                    || registry.FileType == RegistryType.TENANT
                    || registry.FileType == RegistryType.DOCUMENT)
                {
                    yield return ContextMenuEntry.REPAIR;
                }
            }

            if (!isMultiselect)
            {
                if (registry.FileType == RegistryType.DOCUMENT
                    || registry.FileType == RegistryType.COLLECTION
                    || registry.FileType == RegistryType.FOLDER)
                {
                    if (registry.BackendId != null)
                    {
                        yield return ContextMenuEntry.LINK;
                    }
                }
            }

            if (registry.FileType == RegistryType.DOCUMENT && registry.BackendId != null)
            {
                yield return ContextMenuEntry.ADD_TO_COLLECTION;
                yield return ContextMenuEntry.REMOVE_FROM_COLLECTION;
            }

            if (registry.FileType == RegistryType.DOCUMENT
                || registry.FileType == RegistryType.FOLDER
                || registry.FileType == RegistryType.COLLECTION)
            {
                yield return ContextMenuEntry.DELETE;
            }

            if (registry.FileType == RegistryType.TENANT
                    || registry.FileType == RegistryType.COLLECTION
                    || registry.FileType == RegistryType.FOLDER)
            {
                if (registryPersistence.folderStructureContainsReplacedDots(registry.FilePath))
                {
                    yield return ContextMenuEntry.REPAIR_FOLDER_NAME;
                }
            }
        }

        public bool CanRemoveLocalCopy(RegistryEntry registry)
        {
            return !AppEnvironmentUtils.GetNoSyncMode()
                && registry.BackendId != null
                && !registry.Status.HasFlag(RegistryStatus.ONLY_LOCAL)
                && ((registry.FileType == RegistryType.DOCUMENT && !registry.Status.HasFlag(RegistryStatus.DOWNLOAD))
                    || registry.IconOverlayStatus != IconStatus.TORNETOR
                    && (registry.FileType == RegistryType.COLLECTION || registry.FileType == RegistryType.FOLDER))
                && !(RegistryEntryUtils.IsSyncedPath(registryPersistence, registry.FilePath));
        }

        public bool CanMakeOfflineAvailable(RegistryEntry registry)
        {
            return !AppEnvironmentUtils.GetNoSyncMode()
                && registry.FileType == RegistryType.DOCUMENT
                && registry.Status.HasFlag(RegistryStatus.DOWNLOAD) && !registry.Status.HasFlag(RegistryStatus.DOWNLOADING);
        }

        public bool CanLock(RegistryEntry registry, bool isMultiselect)
        {
            return IsSingleSyncedDocument(registry, isMultiselect) && !registry.Status.HasFlag(RegistryStatus.LOCKED);
        }

        public bool CanUnlock(RegistryEntry registry, bool isMultiselect)
        {
            // UNLOCK alone is enough. LOCKED only allows unlocking when it is combined with
            // LOCKADMIN or the entry's user has the admin role.
            return IsSingleSyncedDocument(registry, isMultiselect) &&
                (registry.Status.HasFlag(RegistryStatus.UNLOCK) ||
                    (registry.Status.HasFlag(RegistryStatus.LOCKED) &&
                        (registry.Status.HasFlag(RegistryStatus.LOCKADMIN) || IsAdminUser(registry.UserId))));
        }

        private static bool IsSingleSyncedDocument(RegistryEntry registry, bool isMultiselect)
        {
            return !isMultiselect
                && registry.FileType == RegistryType.DOCUMENT
                && registry.BackendId != null;
        }

        private bool IsAdminUser(string userId)
        {
            // A missing user yields null, and the comparison is then false, so such entries count
            // as not admin.
            return userPersistence.LoadUser(userId)?.Role == ADMIN;
        }

        /// <summary>
        /// Downloads and the document and opens it
        /// </summary>
        /// <param name="document">Documents to download and open</param>
        public void DownloadAndOpen(RegistryEntry document)
        {
            if (document is object && document.FileType == RegistryType.DOCUMENT)
            {
                // for documents ensure the file gets downloaded first
                // make sure the document has the download flag and is not already existing
                var localPath = DataPathUtils.GetDataFilePath(document);

                // Downloads only when the entry is flagged for download and no local file exists
                // yet. This blocks the calling thread until the queued transfer task completes.
                if (document.Status.HasFlag(RegistryStatus.DOWNLOAD) && !File.Exists(localPath))
                {
                    // await that the file is downloaded
                    fileTransferService.QueueDownload(document.EntityId, FileTransferService.Priority.DEFAULT).Wait();
                }

                // Checked again because the download may have failed or may not have been needed.
                // Without a local file, nothing is opened and no message is shown.
                if (File.Exists(localPath))
                {
                    OpenWithDefaultApp(document);
                }
            }
        }

        /// <summary>
        /// Opens a document with the default App.
        /// The caller needs to ensure that the document is available locally.
        /// </summary>
        /// <param name="document">The document to open</param>
        public static void OpenWithDefaultApp(RegistryEntry document)
        {
            if (document is object && document.FileType == RegistryType.DOCUMENT)
            {
                // start the file to open it in the default app
                try
                {
                    // Starts the file in its virtual path directory under the display name, not
                    // the data file path. Any failure, including a missing file or no associated
                    // app, becomes an error balloon.
                    Process.Start(Path.Combine(Path.GetDirectoryName(DataPathUtils.GetVFSPath(document)), document.DisplayName));
                }
                catch
                {
                    Notifications.ShowErrorBalloonTip?.Invoke(string.Format(Messages.DocumentCouldNotBeOpened, document.DisplayName));
                }
            }
        }

        public void LockAndOpen(RegistryEntry document)
        {
            if (document is object && document.FileType == RegistryType.DOCUMENT)
            {
                // lock the file which can open the file in localshare
                if (lockResource.Lock(document))
                {
                    OpenWithDefaultApp(document);
                }
                else
                {
                    Notifications.ShowInfoBalloonTip?.Invoke(string.Format(Messages.DocumentLockingFailed, document.DisplayName));
                }
            }
        }

        /// <summary>
        /// Makes all set of documents offline available
        /// </summary>
        /// <param name="documents">Documents to be made offline available</param>
        public void MakeDocumentOfflineAvailable(IEnumerable<RegistryEntry> documents)
        {
            // Entries lacking a collection, backend or user id are silently ignored.
            foreach (var document in documents.Where(d => d is object
                && d.FileType == RegistryType.DOCUMENT
                && d.CollectionId is object && d.BackendId is object && d.UserId is object))
            {
                // Avoids a second download task for an entity that already has one. The queued
                // task is not awaited, so this returns before downloads finish.
                if (fileTransferService.GetExistingTaskForEntity(document.EntityId) is null)
                {
                    // set the download state of the document and create a task to download
                    fileTransferService.QueueDownload(document.EntityId, FileTransferService.Priority.DEFAULT);
                }

                // refresh the explorer
                ExplorerUtils.NotifyItemUpdated(document.FilePath);
            }
        }

        /// <summary>
        /// Locks all documents in the collection of <paramref name="documents"/>
        /// </summary>
        /// <param name="documents">The documents to be locked</param>
        public void LockDocuments(IEnumerable<RegistryEntry> documents)
        {
            foreach (var document in documents.Where(d => d is object && d.FileType == RegistryType.DOCUMENT))
            {
                if (lockResource.Lock(document))
                {
                    Notifications.ShowInfoBalloonTip?.Invoke(string.Format(Messages.DocumentLockedSuccessfully, document.DisplayName));
                }
                else
                {
                    Notifications.ShowInfoBalloonTip?.Invoke(string.Format(Messages.DocumentLockingFailed, document.DisplayName));
                }
            }
        }

        /// <summary>
        /// Unlocks all documents in the collection of <paramref name="documents"/>
        /// </summary>
        /// <param name="documents">The documents to be unlocked</param>
        public void UnlockDocuments(IEnumerable<RegistryEntry> documents)
        {
            foreach (var document in documents.Where(d => d is object && d.FileType == RegistryType.DOCUMENT))
            {
                if (lockResource.Unlock(document))
                {
                    Notifications.ShowInfoBalloonTip?.Invoke(string.Format(Messages.DocumentUnlockedSuccessfully, document.DisplayName));
                }
                else
                {
                    Notifications.ShowInfoBalloonTip?.Invoke(string.Format(Messages.DocumentUnlockingFailed, document.DisplayName));
                }
            }
        }

        /// <summary>
        /// Iterates an entry tree starting in the given paths and repairs all directory and collection display names that contain dots.
        /// </summary>
        /// <param name="paths">The paths of the top level entries to start the cleanup process</param>
        internal void RepairFoldernames(IEnumerable<string> paths)
        {
            // the information notice should not be shown after each invokation.
            // therefore they are here and not in the deeper helpers
            Notifications.ShowInfoBalloonTip?.Invoke(Messages.RepairFoldernamesStarted);
            foreach (string path in paths)
            {
                string internalPath = DataPathUtils.GetInternalRelativePath(path);
                // Throws when the internal path contains no separator, because LastIndexOf returns
                // -1. For "a\b\c" the prefix is "a\b".
                string prefix = internalPath.Substring(0, internalPath.LastIndexOf(Path.DirectorySeparatorChar));
                // A path with no registry entry makes cleanupPaths fail on the null entry.
                RegistryEntry entry = registryPersistence.LoadByFilePath(internalPath);
                cleanupPaths(entry, prefix);
            }
            Notifications.ShowInfoBalloonTip?.Invoke(Messages.RepairFoldernamesFinished);
        }

        /// <summary>
        /// Method for iterative recursive invokation over a registry tree to repair all directory and collection names.
        /// </summary>
        /// <param name="entry">The current registry entry we check for directory and collection names with dot</param>
        /// <param name="fixedPrefix">The already corrected filepath of the parent entry</param>
        private void cleanupPaths(RegistryEntry entry, string fixedPrefix)
        {
            bool isTreeEntry = entry.FileType == RegistryType.FOLDER
                                        || entry.FileType == RegistryType.COLLECTION
                                        || entry.FileType == RegistryType.TENANT;
            // enable change tracking for the entry we potentially are going to update
            entry.IsTrackingChanges = true;

            // the folders representing collections start with dot (hidden) by default. This is not allowed by Windows.
            // the dot will be escaped automatically on actual folder creation. But the display name will be missing that escape character.
            // We need to find these missing escape chars and repair them for the display name. The escape char will be added later
            // when the folder gets created. The escapeing is not part of the registry itself, it is just added to folder paths to make
            // Windows accept them.
            if (isTreeEntry)
            {
                string filename = entry.FileName;
                // Only the final character is examined. A trailing dot becomes an underscore, for
                // example "notes." becomes "notes_", while dots elsewhere stay. Non-tree entries
                // keep their existing display name. An empty file name throws here.
                entry.DisplayName = filename.Substring(0, filename.Length - 1) + filename.Substring(filename.Length - 1, 1).Replace(".", "_");
            }

            // now calculate the accurate path to be stored with the entry. Take into account if the already fixed path
            // of the parent element has a trailing separator.
            bool fixedPrefixHasTrailingSeparator = !string.IsNullOrEmpty(fixedPrefix) && fixedPrefix.Last() == Path.DirectorySeparatorChar;
            // Uses the rewritten display name. For prefix "a\b" and name "c_", the path becomes
            // "a\b\c_". For prefix "a\b\" it becomes "a\b\c_" without a doubled separator.
            entry.FilePath = fixedPrefix + (!fixedPrefixHasTrailingSeparator ? Path.DirectorySeparatorChar + entry.DisplayName : entry.DisplayName);

            // persist the updates without recalculating display path
            registryPersistence.UpdateWithUniqueName(entry);

            // if this was a treelevel (folder, collection or tenant root) element go on down the tree and adjust
            // all subsequent entries with new path
            if (isTreeEntry)
            {
                // find all children and recursively repair them if necessary
                IEnumerable<RegistryEntry> children = registryPersistence.LoadByParentId(entry.Id);
                foreach (RegistryEntry child in children)
                {
                    cleanupPaths(child, entry.FilePath);
                }
            }
        }

        /// <summary>
        /// Opens the web application in the default browser.
        /// </summary>
        public void OpenWebApp(RegistryEntry document)
        {
            // The null-conditional already rejects a null document, so the later "is object" test
            // adds nothing.
            if (document?.BackendId != null && document is object && document.FileType == RegistryType.DOCUMENT)
            {
                OpenWebApp(document.UserId, document.BackendId);
            }
        }

        /// <summary>
        /// Startup the web app with a certain documents
        /// </summary>
        /// <param name="userId">The user whose tenant is opened in the web app</param>
        /// <param name="documentId">The document that is opened in the web app</param>
        public void OpenWebApp(string userId, string documentId)
        {
            var tenant = registryPersistence.LoadTenantForUser(userId);
            if (tenant is object)
            {
                // Nothing opens when the user has no tenant entry. The ids are concatenated
                // without URL encoding.
                Process.Start(Configuration.webAppUrl + "/?tenantId=" + tenant.BackendId + "&documentId=" + documentId);
            }
        }

        /// <summary>
        /// Remove the local copy if entry is not synced with a
        /// pop up window.
        /// </summary>
        /// <param name="entry"></param>
        /// <returns>Returns if the local copy was removed.</returns>
        public bool InteractivelyRemoveLocalCopies(RegistryEntry entry)
        {
            // A null entry throws here, because entry is dereferenced before any check.
            if (!(RegistryEntryUtils.IsSyncedPath(registryPersistence, entry.FilePath)))
            {
                if (entry.FileType == RegistryType.FOLDER || entry.FileType == RegistryType.COLLECTION)
                {
                    // Unsyncs straight away when the branch has no pending upload. Otherwise it
                    // asks the user. A missing question handler counts as "no", so changed content
                    // is kept.
                    if (!registryPersistence.PathContainsChange(entry.FilePath, RegistryChangeType.UPLOAD)
                        || (Notifications.ShowQuestionWindow?.Invoke(Messages.ConfirmRemoveChangedLocalCopyTitle, Messages.ConfirmRemoveChangedLocalCopyMessage, string.Format(Messages.ConfirmRemoveChangedLocalCopyDescription, entry.DisplayName)) ?? false))
                    {
                        // Remove the files in folder
                        SyncUtils.UnsyncBranch(registryPersistence, entry, settingsResource.UseCloudView);

                        // for reloading color overlay and syncstatus if status is deleted
                        syncStatusResource.UpdateSyncStatusByRegistryId(entry.ParentId);
                    }
                }
                if (entry.FileType == RegistryType.DOCUMENT)
                {
                    // Remove the file
                    if (!entry.ChangeType.HasFlag(RegistryChangeType.UPLOAD)
                        || (Notifications.ShowQuestionWindow?.Invoke(Messages.ConfirmRemoveChangedLocalCopyTitle, Messages.ConfirmRemoveChangedLocalCopyMessage, string.Format(Messages.ConfirmRemoveChangedLocalCopyDescription, entry.DisplayName)) ?? false))
                    {
                        // mark the local copy for removal; the local cleanup removes it and makes the file cloud-only, so cloud-download can be started again
                        registryPersistence.UpdateStatusById(entry.Id, RegistryStatus.UNKNOWN, RegistryStatus.ONLY_LOCAL);

                        // for reloading color overlay and syncstatus if status is deleted
                        syncStatusResource.UpdateSyncStatusByEntityId(entry.EntityId);
                    }
                }
                // Returns true for any unsynced path, even when the user declined or the type is
                // neither document nor folder nor collection. True means "not refused", not
                // "removed".
                return true;
            }
            else
            {
                // Unlike the other notifications, this invokes the handler without a null check,
                // so a missing error handler throws.
                Notifications.ShowErrorBalloonTip(string.Format(Messages.LocalCopyCannotBeRemovedSynced, entry.DisplayName));
                return false;
            }
        }
    }
}
