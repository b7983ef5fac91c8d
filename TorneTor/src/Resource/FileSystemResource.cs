/*
 * Keeps the local registry of synced documents and folders in step with backend changes, then
 * tells the shell through ExplorerUtils what changed on disk. Most operations change registry
 * entries inside a dbExecutor transaction. After it returns, they send notifications built from
 * paths captured before the change and refresh sync status for the affected parent or entity.
 * Folder moves carry their children along by path prefix. Merges move each child into the target
 * one by one and then delete the source entry. Folder creation first tries to reuse an entry found
 * by backend id, or by name and parent, before creating a new one.
 */
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Utils;
using log4net;
using Ninject;
using System.Collections.Generic;
using System.Linq;
using IOPath = System.IO.Path;

namespace TorneTor.Resource
{
    public class FileSystemResource : IFileSystemResource
    {
        /// <summary>
        /// Used to record refused merges, children of unknown type and folders that cannot be
        /// created.
        /// </summary>
        private ILog logger = LogManager.GetLogger(typeof(FileSystemResource));

        private readonly VersionFilesResource versionFilesResource;
        private readonly SyncStatusResource syncStatusResource;

        private readonly RegistryPersistence registryPersistence;
        private readonly FileUtils fileUtils;
        private readonly DbExecutor dbExecutor;

        /// <summary>
        /// Ninject supplies every collaborator; none of them is replaced after construction.
        /// </summary>
        [Inject]
        public FileSystemResource(VersionFilesResource versionFilesResource, SyncStatusResource syncStatusResource, RegistryPersistence registryPersistence, FileUtils fileUtils, DbExecutor dbExecutor)
        {
            this.versionFilesResource = versionFilesResource;
            this.syncStatusResource = syncStatusResource;

            this.registryPersistence = registryPersistence;
            this.fileUtils = fileUtils;
            this.dbExecutor = dbExecutor;
        }

        /// <summary>
        /// Copies backend metadata onto an existing registry entry and, if the file's path changed
        /// as a result, announces a rename after the transaction.
        /// </summary>
        public virtual void UpdateMetadata(IDocumentBasicMetadata documentMetadata, RegistryEntry fileRegistry)
        {
            string previousFilePath = fileRegistry.FilePath;

            dbExecutor.Transactional(() =>
            {
                fileRegistry.Version = documentMetadata.Version;
                // The document date wins when present; the version date is only the fallback.
                fileRegistry.VersionDate = documentMetadata.DocumentDate ?? documentMetadata.VersionDate;
                fileRegistry.UploadDate = documentMetadata.UploadDate;
                fileRegistry.FileSize = documentMetadata.Size;
                // The Archived flag is only ever added here, never cleared, so un-archiving on the
                // backend does not show up through this method.
                if (!fileRegistry.Status.HasFlag(RegistryStatus.Archived) && documentMetadata.ArchivedDate != null)
                {
                    fileRegistry.Status |= RegistryStatus.Archived;
                }
                // Rename runs only when the backend file name differs from the stored one.
                if (documentMetadata.Filename != fileRegistry.FileName)
                {
                    fileRegistry.Rename(documentMetadata.Filename);
                }

                registryPersistence.UpdateWithUniqueName(fileRegistry);
            });

            // Compared after the transaction, so a metadata-only update sends no Explorer
            // notification.
            if (previousFilePath != fileRegistry.FilePath)
            {
                ExplorerUtils.NotifyFileRenamed(previousFilePath, fileRegistry.FilePath);
            }
        }

        /// <summary>
        /// Version files are removed before the entry itself, looked up by backend id within the
        /// entry's parent.
        /// </summary>
        public void DeleteFile(RegistryEntry entry, bool useLostFound = false)
        {
            versionFilesResource.DeleteVersionFileInParent(registryPersistence, entry.BackendId, entry.ParentId);

            // Read before either branch so the sync status refresh at the end targets the parent
            // the entry had when deletion began.
            string parentId = entry.ParentId;
            if (useLostFound && IsApplicableForLostFound(entry))
            {
                // The lost-and-found move changes the entry's path, so the old path is kept for
                // the moved notification.
                string path = entry.FilePath;
                LostFoundUtils.MoveDocumentToLostFound(registryPersistence, entry);
                ExplorerUtils.NotifyFileMoved(path, entry.FilePath);
            }
            else
            {
                // Scheduling and registry removal are both keyed by the entry id, and scheduling
                // comes first.
                registryPersistence.ScheduleDocumentsForDeletionById(entry.Id);
                registryPersistence.DeleteRegistry(entry.Id);
                ExplorerUtils.NotifyFileRemoved(entry.FilePath);
            }

            syncStatusResource.UpdateSyncStatusByRegistryId(parentId);
        }

        /// <summary>
        /// Only entries flagged Created or RemovedOnlineAndLocally, of a file type, and not present
        /// in several locations qualify. A Created folder entry, for example, fails the file-type
        /// test and is deleted outright.
        /// </summary>
        private bool IsApplicableForLostFound(RegistryEntry entry)
        {
            return (
                entry.ChangeType.HasFlag(RegistryChangeType.Created) ||
                entry.ChangeType.HasFlag(RegistryChangeType.RemovedOnlineAndLocally)
            ) && entry.FileType.IsFileRepresentation() &&
                !LostFoundUtils.IsInMultipleLocations(registryPersistence, entry);
        }

        /// <summary>
        /// The target lookup and all updates share one transaction; if the target id is not found
        /// nothing changes, the path stays the same and no notification is sent.
        /// </summary>
        public void MoveFile(RegistryEntry fileEntry, string targetEntryId)
        {
            string previousFilePath = fileEntry.FilePath;

            dbExecutor.Transactional(() =>
            {
                RegistryEntry targetEntry = registryPersistence.LoadById(targetEntryId);
                if (targetEntry != null)
                {
                    // Moving into a different, non-null collection first removes any duplicate of
                    // this document already in the target collection.
                    if (targetEntry.CollectionId != null && fileEntry.CollectionId != targetEntry.CollectionId)
                    {
                        registryPersistence.RemoveDuplicateOfDocumentInCollection(fileEntry.Id, fileEntry.BackendId, targetEntry.CollectionId);
                    }

                    // The old parent id is needed afterwards to find the version-files entry that
                    // belonged to the old location.
                    string previousParentId = fileEntry.ParentId;
                    fileEntry.ParentId = targetEntry.Id;
                    // The file name is kept and only the directory part is rebuilt from the
                    // target's path.
                    fileEntry.SetFileNameAndPath(targetEntry.FilePath, fileEntry.FileName);
                    fileEntry.CollectionId = targetEntry.CollectionId;
                    registryPersistence.UpdateWithUniqueName(fileEntry);

                    RegistryEntry oldVersionDirectory = registryPersistence.LoadVersionFilesForDocument(fileEntry.BackendId, previousParentId);
                    if (oldVersionDirectory != null)
                    {
                        VersionFileUtils.MoveVersionEntry(registryPersistence, fileEntry, oldVersionDirectory);
                    }
                }
            });

            if (previousFilePath != fileEntry.FilePath)
            {
                ExplorerUtils.NotifyFileMoved(previousFilePath, fileEntry.FilePath);
            }
        }

        /// <summary>
        /// DeleteFolder and DeleteCollection do exactly the same thing: both delete by the entry's
        /// path.
        /// </summary>
        public void DeleteFolder(RegistryEntry registryEntry, ISet<string> skipDocuments = null, ISet<string> skipFolders = null, bool useLostFound = false)
        {
            DeleteDirectory(registryEntry.FilePath, skipDocuments, skipFolders, useLostFound);
        }

        public void DeleteCollection(RegistryEntry registryEntry, ISet<string> skipDocuments = null, ISet<string> skipFolders = null, bool useLostFound = false)
        {
            DeleteDirectory(registryEntry.FilePath, skipDocuments, skipFolders, useLostFound);
        }

        /// <summary>
        /// The registry work is transactional; notifications follow it. Skipped backend ids are
        /// announced as created again, and the directory counts as removed only when nothing was
        /// skipped. With skipDocuments = {"a"}, the directory stays, no removal notice is sent, and
        /// the entry for "a" is announced as created.
        /// </summary>
        public void DeleteDirectory(string directory, ISet<string> skipDocuments, ISet<string> skipFolders, bool useLostFound)
        {
            dbExecutor.Transactional(() =>
            {
                RemoveBranchFromRegistry(registryPersistence, directory, skipDocuments, skipFolders, useLostFound);
            });

            NotifyBackendIdsNotDeleted(directory, skipFolders);
            NotifyBackendIdsNotDeleted(directory, skipDocuments);
            if (skipFolders?.Any() != true && skipDocuments?.Any() != true)
            {
                ExplorerUtils.NotifyDirectoryRemoved(directory);
            }
        }

        /// <summary>
        /// A null set does nothing, and ids with no entry in the path's root branch are passed over
        /// silently.
        /// </summary>
        private void NotifyBackendIdsNotDeleted(string path, ISet<string> backendIds)
        {
            if (backendIds == null)
            {
                return;
            }
            foreach (string backendId in backendIds)
            {
                RegistryEntry entry = RegistryEntryUtils.FindEntryInRootBranchOf(registryPersistence, backendId, path);
                if (entry != null)
                {
                    NotifyEntryCreated(entry);
                }
            }
        }

        private static void NotifyEntryCreated(RegistryEntry entry)
        {
            if (entry.FileType.IsFileRepresentation())
            {
                ExplorerUtils.NotifyFileCreated(entry.FilePath);
            }
            else
            {
                ExplorerUtils.NotifyDirectoryCreated(entry.FilePath);
            }
        }

        /// <summary>
        /// Mark-then-sweep: flag everything under the path as Deleted, unflag what must survive,
        /// then delete whatever is still flagged.
        /// </summary>
        private void RemoveBranchFromRegistry(RegistryPersistence _registryPersistence, string filePath, ISet<string> skipDocuments, ISet<string> skipFolders, bool useLostFound)
        {
            // The path is matched as a prefix, so the directory and every descendant are flagged.
            _registryPersistence.UpdateStatusByPrefix(filePath, RegistryStatus.None, RegistryStatus.Deleted);
            RemoveDeletedStatusForBackendIds(_registryPersistence, skipDocuments);
            RemoveDeletedStatusForBackendIds(_registryPersistence, skipFolders);
            // If anything survives, the directory at the path is unflagged too, so it stays as
            // their container.
            if (skipFolders?.Any() == true || skipDocuments?.Any() == true)
            {
                _registryPersistence.UpdateStatusByPath(filePath, RegistryStatus.Deleted, RegistryStatus.None);
            }

            // Runs before the sweep so unsynced documents still flagged Deleted are moved out
            // instead of being lost.
            if (useLostFound)
            {
                LostFoundUtils.MoveUnsyncedDocumentsToLostFound(_registryPersistence, filePath, RegistryStatus.Deleted);
            }
            // Scheduling runs before DeleteByStatus, which removes the same Deleted-flagged rows.
            _registryPersistence.ScheduleDocumentsForDeletionByStatus(RegistryStatus.Deleted);
            _registryPersistence.DeleteByStatus(RegistryStatus.Deleted);
        }

        /// <summary>
        /// A null set is ignored. The ids go to the update call in batches of 100 rather than all
        /// at once.
        /// </summary>
        private static void RemoveDeletedStatusForBackendIds(RegistryPersistence _registryPersistence, ISet<string> backendIds)
        {
            if (backendIds != null)
            {
                foreach (IEnumerable<string> batch in backendIds.Batch(100))
                {
                    _registryPersistence.UpdateStatusByBackendIds(batch, RegistryStatus.Deleted, RegistryStatus.None);
                }
            }
        }

        /// <summary>
        /// Resolves the parent by id and defers to the entry-based overload.
        /// </summary>
        public void MoveFolder(RegistryEntry registryEntry, string newParentId, string newName)
        {
            RegistryEntry newParent = registryPersistence.LoadById(newParentId);
            MoveFolder(registryEntry, newParent, newName);
        }

        /// <summary>
        /// Wraps the path-cascading overload in a transaction, then picks the notice by parent id:
        /// the same parent with a new name counts as a rename, and a different parent counts as a
        /// move.
        /// </summary>
        public void MoveFolder(RegistryEntry registryEntry, RegistryEntry newParent, string newName)
        {
            string previousFilePath = registryEntry.FilePath;
            string previousParentId = registryEntry.ParentId;

            dbExecutor.Transactional(() =>
            {
                MoveFolder(registryPersistence, registryEntry, newParent, newName);
            });

            if (previousParentId != registryEntry.ParentId)
            {
                ExplorerUtils.NotifyDirectoryMoved(previousFilePath, registryEntry.FilePath);
            }
            else
            {
                ExplorerUtils.NotifyDirectoryRenamed(previousFilePath, registryEntry.FilePath);
            }
        }

        /// <summary>
        /// Sends no notification and opens no transaction of its own; the overload above provides
        /// both.
        /// </summary>
        public void MoveFolder(RegistryPersistence _registryPersistence, RegistryEntry registryEntry, RegistryEntry newParent, string newName)
        {
            string previousFilePath = registryEntry.FilePath;
            string previousCollectionId = registryEntry.CollectionId;
            // Only the new path, collection and parent are set in memory here; nothing is saved
            // until UpdateWithUniqueName.
            registryEntry.SetDirectoryNameAndPath(newParent.FilePath, newName);
            registryEntry.CollectionId = newParent.CollectionId;
            registryEntry.ParentId = newParent.Id;
            // Duplicates in the target collection are removed using the old path, before the entry
            // and its children are rewritten.
            if (previousCollectionId != registryEntry.CollectionId && registryEntry.CollectionId != null)
            {
                _registryPersistence.RemoveDuplicateTargetDocumentsForMove(previousFilePath, registryEntry.CollectionId);
            }
            _registryPersistence.UpdateWithUniqueName(registryEntry);
            // Children are found by the old path prefix captured before the path was changed, and
            // they take on the new collection id.
            _registryPersistence.MoveChildrenAndUpdateCollectionId(previousFilePath, registryEntry.FilePath, registryEntry.CollectionId);

            // Only when the collection changes: if the old collection was not rejected but the new
            // one is, the folder is flagged InRejectedCollection.
            if (previousCollectionId != registryEntry.CollectionId)
            {
                RegistryStatus? previousStatus = _registryPersistence.GetCollectionStatus(previousCollectionId);
                if (!(previousStatus?.HasFlag(RegistryStatus.RejectedInCollection) == true))
                {
                    RegistryStatus? newStatus = _registryPersistence.GetCollectionStatus(registryEntry.CollectionId);
                    if (newStatus?.HasFlag(RegistryStatus.RejectedInCollection) == true)
                    {
                        _registryPersistence.UpdateStatusById(registryEntry.Id, RegistryStatus.None, RegistryStatus.InRejectedCollection);
                    }
                }
            }
            syncStatusResource.UpdateSyncStatusByEntityId(registryEntry.EntityId);
        }

        public void MergeFolder(RegistryEntry registryEntry, RegistryEntry targetRegistry)
        {
            // This check runs before any child is moved, so a refused merge leaves both folders
            // as they were.
            if (targetRegistry.BackendId != null && targetRegistry.BackendId != registryEntry.BackendId)
            {
                logger.ErrorFormat("Cannot move folder '{0}' to '{1}' as both folders are synced with different ids.",
                    Obfuscator.Path(registryEntry.FilePath),
                    Obfuscator.Path(targetRegistry.FilePath));
                throw new System.InvalidOperationException("Folder cannot be moved");
            }

            // ToList takes a snapshot, because MoveFile and MoveOrMergeFolder change the parents
            // of these children during the loop.
            foreach (RegistryEntry childEntry in registryPersistence.LoadByParentId(registryEntry.Id).ToList())
            {
                if (childEntry.FileType.IsDocument())
                {
                    MoveFile(childEntry, targetRegistry.Id);
                }
                else if (childEntry.FileType.IsFolder())
                {
                    // Subfolders go through MoveOrMergeFolder, so a subfolder whose name already
                    // exists in the target is merged in turn.
                    MoveOrMergeFolder(childEntry, childEntry.FileName, IOPath.Combine(targetRegistry.FilePath, childEntry.FileName));
                }
                else
                {
                    logger.WarnFormat("Cannot move unknown registry type with id '{0}'.", childEntry.Id);
                }
            }

            // Once the children are moved, the target takes over the source's backend id and loses
            // its Created flag, and the source entry is deleted. A failed update throws inside the
            // transaction.
            dbExecutor.Transactional(() =>
            {
                targetRegistry.BackendId = registryEntry.BackendId;
                targetRegistry.ChangeType &= ~RegistryChangeType.Created;
                registryPersistence.DeleteRegistry(registryEntry.Id);
                if (!registryPersistence.UpdateEntry(targetRegistry))
                {
                    throw new System.InvalidOperationException("Registry cannot be updated");
                }
            });
            syncStatusResource.UpdateSyncStatusByEntityId(targetRegistry.EntityId);
        }

        /// <summary>
        /// Three cases. If nothing is at newPath, the folder moves under newPath's parent
        /// directory. If a folder is there, it is either a case-only rename or a merge. If anything
        /// else is there, that entry is passed to MoveFolder as the new parent.
        /// </summary>
        public void MoveOrMergeFolder(RegistryEntry registryEntry, string newName, string newPath)
        {
            RegistryEntry targetRegistry = registryPersistence.LoadByFilePath(newPath);
            if (targetRegistry == null)
            {
                RegistryEntry targetParent = registryPersistence.LoadByFilePath(IOPath.GetDirectoryName(newPath));
                MoveFolder(registryEntry, targetParent.Id, newName);
            }
            else if (targetRegistry.FileType.IsFolder())
            {
                // Renaming "Docs" to "docs" lands here. Only FileName and DisplayName are updated,
                // with no transaction and no Explorer notification.
                if (newName.Equals(registryEntry.FileName, System.StringComparison.OrdinalIgnoreCase))
                {
                    registryEntry.FileName = newName;
                    registryEntry.DisplayName = FileNameUtils.RemoveDirectoryIllegalCharacters(newName);
                    registryPersistence.UpdateEntry(registryEntry);
                }
                else
                {
                    MergeFolder(registryEntry, targetRegistry);
                }
            }
            else
            {
                MoveFolder(registryEntry, targetRegistry, newName);
            }
        }

        /// <summary>
        /// The new path stays in the folder's current parent directory, so this can rename or merge
        /// but never move.
        /// </summary>
        public void RenameOrMergeFolder(RegistryEntry registryEntry, string newName)
        {
            MoveOrMergeFolder(registryEntry, newName,
                IOPath.Combine(IOPath.GetDirectoryName(registryEntry.FilePath), newName));
        }

        /// <summary>
        /// Checked in order: first connect an unlinked local folder, then refuse a backend folder
        /// already known elsewhere, then create, then rebind or reuse.
        /// </summary>
        public RegistryEntry CreateOrConnectFolder(Folder folder, string parentId)
        {
            RegistryEntry registryEntry = GetRegistryEntryForFolder(folder, parentId);
            if (registryEntry != null && registryEntry.FileType.IsFolder()
                && registryEntry.BackendId == null)
            {
                ConnectLocalFolderWithBackend(registryEntry, folder);
                return registryEntry;
            }

            // No local match was found, but this backend id is already registered as a folder, so
            // null is returned instead of creating a second copy.
            if (registryEntry == null && registryPersistence.GetEntityIdForBackendId(folder.Id, new[] { RegistryType.Folder }) != null)
            {
                logger.WarnFormat("Folder '{0}' cannot be created below parent '{1}' as it already exists in a different collection",
                    folder.Id,
                    parentId);
                return null;
            }

            // Reaching here with a null backend id means the match is not a folder, because
            // unlinked folders were handled above. A document with the same name also leads to a
            // new folder.
            if (registryEntry == null || registryEntry.BackendId == null || registryEntry.FileType.IsDocument())
            {
                return CreateFolder(folder, parentId);
            }

            // A folder bound to another backend id is rebound to this one.
            if (registryEntry.BackendId != folder.Id)
            {
                ConnectLocalFolderWithBackend(registryEntry, folder);
                return registryEntry;
            }
            else
            {
                logger.DebugFormat("Folder '{0}' already exists locally", folder.Id);
                return registryEntry;
            }
        }

        /// <summary>
        /// If UpdateEntry returns false, only a warning is logged and sync status is not refreshed,
        /// although BackendId is already set on the in-memory entry.
        /// </summary>
        private void ConnectLocalFolderWithBackend(RegistryEntry registryEntry, Folder folder)
        {
            registryEntry.BackendId = folder.Id;
            if (registryPersistence.UpdateEntry(registryEntry))
            {
                syncStatusResource.UpdateSyncStatusByEntityId(registryEntry.EntityId);
            }
            else
            {
                logger.WarnFormat("Trying to modify registry entry processing for entry '{0}' that was running.", registryEntry.BackendId);
            }
        }

        /// <summary>
        /// A match by backend id wins over a match by name under the parent; in both cases only the
        /// first result is used.
        /// </summary>
        private RegistryEntry GetRegistryEntryForFolder(Folder folder, string parentId)
        {
            RegistryEntry registryEntry = registryPersistence.LoadByBackendId(folder.Id).FirstOrDefault();
            if (registryEntry != null)
            {
                return registryEntry;
            }
            return registryPersistence.LoadByNameAndParentId(folder.Name, parentId).FirstOrDefault();
        }

        /// <summary>
        /// Returns null when the parent id is not found, and notifies and refreshes sync status
        /// only when an entry was created.
        /// </summary>
        public RegistryEntry CreateFolder(Folder folder, string parentId)
        {
            RegistryEntry registryEntry = CreateFolderRegistryEntry(folder, parentId);
            if (registryEntry != null)
            {
                ExplorerUtils.NotifyDirectoryCreated(registryEntry.FilePath);
                syncStatusResource.UpdateSyncStatusByEntityId(registryEntry.EntityId);
            }
            return registryEntry;
        }

        /// <summary>
        /// The result is set inside the transaction lambda and returned after it completes.
        /// </summary>
        private RegistryEntry CreateFolderRegistryEntry(Folder folder, string parentId)
        {
            RegistryEntry result = null;
            dbExecutor.Transactional(() =>
            {
                RegistryEntry parent = registryPersistence.LoadById(parentId);
                if (parent != null)
                {
                    result = RegistryEntryUtils.StoreNewFolderRegistryEntry(registryPersistence, folder, parent);
                }
            });
            return result;
        }
    }
}
