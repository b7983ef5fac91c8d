/*
 * Builds, classifies and stores registry entries for local files, local directories, cloud
 * documents, folders and collections, and answers path questions against a RegistryPersistence.
 * New entries take CollectionId, UserId and ParentId from a parent entry, and their Status is
 * built from bit flags for ownership, archive, sharing, lock and sync state. Documents coming from
 * the backend go one of two ways. If an existing entry for the same backend id is not CLOUD_ONLY,
 * a synced entry is created or reused; otherwise a cloud-only placeholder is stored. Several
 * lookups rely on the sync-root prefix of a path, which is its first three separator-delimited
 * segments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;


namespace TorneTor.Utils
{
    public static class RegistryEntryUtils
    {

        /// <summary>
        /// Creates an unsaved entry for a file found locally. An ignored file (per
        /// FileNameUtils.IsIgnoredFile) becomes IGNOREDDOCUMENT with change type NOTHING and an
        /// IGNORED icon. Any other file becomes a DOCUMENT marked NEW with an UPLOAD icon. FileName
        /// comes from the caller, while DisplayName is always the last segment of filePath, so the
        /// two can differ. Id and EntityId are fresh, and Version and FileSize start at zero.
        /// </summary>
        public static RegistryEntry CreateNewLocalDocumentEntry(string fileName, string filePath, RegistryEntry parent)
        {
            bool ignoredFile = FileNameUtils.IsIgnoredFile(filePath);
            return new RegistryEntry
            {
                FileName = fileName,
                DisplayName = Path.GetFileName(filePath),
                ChangeType = ignoredFile ? RegistryChangeType.NOTHING : RegistryChangeType.NEW,
                CollectionId = parent.CollectionId,
                FileType = ignoredFile ? RegistryType.IGNOREDDOCUMENT : RegistryType.DOCUMENT,
                LastModified = DateTime.Now,
                ParentId = parent.Id,
                UserId = parent.UserId,
                Version = 0,
                Status = RegistryStatus.IS_OWNER,
                FilePath = filePath,
                EntityId = Uuid.GenerateNew(),
                VersionDate = DateTime.Now,
                UploadDate = DateTime.Now,
                FileSize = 0,
                IconOverlayStatus = ignoredFile ? IconStatus.IGNORED : IconStatus.UPLOAD,
                Id = Uuid.GenerateNew()
            };
        }

        public static RegistryEntry CreatedNewLocalFolderEntry(string filePath, RegistryEntry parent)
        {
            return CreateNewLocalDirectoryEntry(filePath, parent, RegistryType.FOLDER);
        }

        public static RegistryEntry CreatedNewLocalCollectionEntry(string filePath, RegistryEntry parent)
        {
            return CreateNewLocalDirectoryEntry(filePath, parent, RegistryType.COLLECTION);
        }

        /// <summary>
        /// Shared builder for folder and collection entries. The ignore check runs only for FOLDER,
        /// so a collection is never turned into IGNOREDFOLDER. Unlike the document builder, it
        /// leaves Status and EntityId unset.
        /// </summary>
        private static RegistryEntry CreateNewLocalDirectoryEntry(string filePath, RegistryEntry parent, RegistryType registryType)
        {
            bool ignoredFolder = registryType == RegistryType.FOLDER && FileNameUtils.IsIgnoredDirectory(filePath);
            return new RegistryEntry
            {
                FileName = Path.GetFileName(filePath),
                DisplayName = Path.GetFileName(filePath),
                ChangeType = ignoredFolder ? RegistryChangeType.NOTHING : RegistryChangeType.NEW,
                IconOverlayStatus = ignoredFolder ? IconStatus.IGNORED : IconStatus.UPLOAD,
                CollectionId = parent.CollectionId,
                FileType = ignoredFolder ? RegistryType.IGNOREDFOLDER : registryType,
                LastModified = DateTime.Now,
                ParentId = parent.Id,
                UserId = parent.UserId,
                Version = 0,
                Id = Uuid.GenerateNew(),
                FilePath = filePath,
                VersionDate = DateTime.Now,
                UploadDate = DateTime.Now
            };
        }

        /// <summary>
        /// Builds a placeholder for a document that exists only in the cloud. entityId may be null
        /// when no earlier entry for the document exists. VersionDate prefers the document date and
        /// falls back to the version date. The icon is IGNORED because there is no local copy to
        /// upload.
        /// </summary>
        private static RegistryEntry CreateCloudDocumentEntry<T>(RegistryEntry parent, T document, string entityId)
            where T : IDocumentBasicMetadata, IDocumentLockMetadata
        {
            var registryEntry = new RegistryEntry
            {
                Id = Guid.NewGuid().ToString(),
                CollectionId = parent.CollectionId,
                EntityId = entityId,
                ParentId = parent.Id,
                UserId = parent.UserId,
                FileType = RegistryType.DOCUMENT,
                IconOverlayStatus = IconStatus.IGNORED,
                Version = document.Version,
                BackendId = document.Id,
                Status = GetDocumentStatus(parent.UserId, document) | RegistryStatus.CLOUD_ONLY,
                LastModified = DateTime.Now,
                VersionDate = document.DocumentDate ?? document.VersionDate,
                UploadDate = document.UploadDate,
                FileSize = document.Size
            };

            // Name and path are set through the entry's own helper from the parent path and the
            // raw backend filename. Lock and owner flags are added after the initializer because
            // AddLockStatus only ORs onto the Status already set.
            registryEntry.SetFileNameAndPath(parent.FilePath, document.Filename);
            AddLockStatus(document, registryEntry, registryEntry.UserId);

            return registryEntry;
        }

        /// <summary>
        /// Builds a synced document entry, carrying over Checksum, EntityId, FileName, Status and
        /// icon from existingEntry when one is given. When existingEntry is null, a new EntityId
        /// and status are computed from the metadata. FilePath and DisplayName use the filename
        /// with illegal characters removed. FileName, however, falls back to the unmodified backend
        /// name.
        /// </summary>
        private static RegistryEntry CreateSyncedDocumentEntry<T>(RegistryEntry parentEntry, T documentMetadata, RegistryEntry existingEntry)
            where T : IDocumentBasicMetadata, IDocumentLockMetadata
        {
            var cleanFileName = FileNameUtils.RemoveFileIllegalCharacters(documentMetadata.Filename);
            var registryEntry = new RegistryEntry
            {
                Checksum = existingEntry?.Checksum,
                BackendId = documentMetadata.Id,
                EntityId = existingEntry?.EntityId ?? Uuid.GenerateNew(),
                Version = documentMetadata.Version,
                ParentId = parentEntry.Id,
                CollectionId = parentEntry.CollectionId,
                LastModified = DateTime.Now,
                UploadDate = documentMetadata.UploadDate,
                UserId = parentEntry.UserId,
                FileType = RegistryType.DOCUMENT,
                ChangeType = GetFilteredChangeTypes(existingEntry?.ChangeType, new[] { RegistryChangeType.DOWNLOAD, RegistryChangeType.PATHMOVE }),
                VersionDate = documentMetadata.DocumentDate ?? documentMetadata.VersionDate,
                FileSize = documentMetadata.Size,
                FileName = existingEntry?.FileName ?? documentMetadata.Filename,
                FilePath = Path.Combine(parentEntry.FilePath, cleanFileName),
                DisplayName = cleanFileName,
                Status = (existingEntry?.Status ?? GetDocumentStatus(parentEntry.UserId, documentMetadata)) & ~(RegistryStatus.SYNCED_DOCUMENT | RegistryStatus.CLOUD_ONLY),
                IconOverlayStatus = existingEntry?.IconOverlayStatus ?? IconStatus.UPLOAD
            };

            AddLockStatus(documentMetadata, registryEntry, registryEntry.UserId);
            return registryEntry;
        }
        /// <summary>
        /// Extension that builds an unsaved FOLDER entry under parentEntry for a backend folder.
        /// Status records only whether the folder is shared. IS_FOLDER is added by
        /// StoreNewFolderRegistryEntry, not here.
        /// </summary>
        public static RegistryEntry CreateFolderEntry(this RegistryEntry parentEntry, Folder folder)
        {
            var registryEntry = new RegistryEntry
            {
                FileType = RegistryType.FOLDER,
                BackendId = folder.Id,
                CollectionId = parentEntry.CollectionId,
                ParentId = parentEntry.Id,
                LastModified = DateTime.Now,
                UploadDate = DateTime.Now,
                VersionDate = DateTime.Now,
                UserId = parentEntry.UserId,
                IconOverlayStatus = IconStatus.IGNORED,
                Status = folder.Shared ? RegistryStatus.IS_SHARED : RegistryStatus.NONE
            };
            registryEntry.SetDirectoryNameAndPath(parentEntry.FilePath, folder.Name);
            return registryEntry;
        }

        /// <summary>
        /// Builds a collection entry inside a synced tree. It differs from
        /// CreateCloudCollectionEntry only in its UPLOAD icon and a status that also marks it as a
        /// sync root pending its first sync. CollectionId is the collection's own backend id, so
        /// children inherit it.
        /// </summary>
        public static RegistryEntry CreateSyncedCollectionEntry(RegistryEntry parent, Collection collection)
        {
            var registryEntry = new RegistryEntry
            {
                Id = Uuid.GenerateNew(),
                BackendId = collection.Id,
                ParentId = parent.Id,
                IconOverlayStatus = IconStatus.UPLOAD,
                FileType = RegistryType.COLLECTION,
                UserId = parent.UserId,
                CollectionId = collection.Id,
                LastModified = DateTime.Now,
                Version = 0,
                Status = GetSyncedCollectionStatus(collection),
                VersionDate = DateTime.Now,
                UploadDate = DateTime.Now
            };
            registryEntry.SetDirectoryNameAndPath(parent.FilePath, collection.Name);
            return registryEntry;
        }

        public static RegistryEntry CreateCloudCollectionEntry(RegistryEntry parent, Collection collection)
        {
            var registryEntry = new RegistryEntry
            {
                Id = Uuid.GenerateNew(),
                BackendId = collection.Id,
                ParentId = parent.Id,
                IconOverlayStatus = IconStatus.IGNORED,
                FileType = RegistryType.COLLECTION,
                UserId = parent.UserId,
                CollectionId = collection.Id,
                LastModified = DateTime.Now,
                Version = 0,
                Status = GetCollectionStatus(collection),
                VersionDate = DateTime.Now,
                UploadDate = DateTime.Now
            };
            registryEntry.SetDirectoryNameAndPath(parent.FilePath, collection.Name);
            return registryEntry;
        }

        /// <summary>
        /// True when the path itself or any of its ancestors is stored with SYNCED_FOLDER_ROOT, the
        /// flag set by GetSyncedCollectionStatus.
        /// </summary>
        public static bool IsSyncedPath(this RegistryPersistence _registryPersistence, string path)
        {
            return _registryPersistence.AnyPathHasStatus(GetAllParentPaths(path), RegistryStatus.SYNCED_FOLDER_ROOT);
        }

        /// <summary>
        /// Compares the file type stored at the path's sync-root prefix with SYNCED_LOST_FOUND. A
        /// missing type becomes the enum default through GetValueOrDefault.
        /// </summary>
        public static bool IsLostFoundPath(this RegistryPersistence _registryPersistence, string path)
        {
            return _registryPersistence.GetFileType(GetSyncRootPath(path)).GetValueOrDefault() == RegistryType.SYNCED_LOST_FOUND;
        }

        /// <summary>
        /// Restricts the backend-id lookup to entries under the same sync-root prefix as path, so a
        /// match in another root branch is not returned.
        /// </summary>
        public static RegistryEntry FindEntryInRootBranchOf(this RegistryPersistence _registryPersistence, string backendId, string path)
        {
            return _registryPersistence.LoadByBackendIdAndDirectoryPrefix(backendId, GetSyncRootPath(path));
        }

        /// <summary>
        /// Keeps the first three segments after splitting on the separator. With '/' as separator,
        /// "/home/user/x/y" splits into "", "home", "user", "x", "y" and gives "/home/user",
        /// because the leading empty segment counts as one of the three. A relative "a/b/c/d" gives
        /// "a/b/c".
        /// </summary>
        private static string GetSyncRootPath(string path)
        {
            return string.Join(Path.DirectorySeparatorChar.ToString(), path.Split(Path.DirectorySeparatorChar).Take(3));
        }

        /// <summary>
        /// Lazily yields every prefix of path, from the first segment down to the whole path, each
        /// rooted at the separator. Empty and whitespace segments are skipped, so "/a//b" yields
        /// "/a" then "/a/b". An empty path yields nothing.
        /// </summary>
        public static IEnumerable<string> GetAllParentPaths(string path)
        {
            var current = Path.DirectorySeparatorChar.ToString();
            foreach (var next in path.Split(Path.DirectorySeparatorChar).Where(c => !string.IsNullOrWhiteSpace(c)))
            {
                current = Path.Combine(current, next);
                yield return current;
            }
        }

        public static RegistryEntry StoreNewCloudDocumentEntry<T>(this RegistryPersistence _registryPersistence, RegistryEntry parent, T metadata)
            where T : IDocumentBasicMetadata, IDocumentLockMetadata
        {

            // A pending upload with the same filename under the same sync root blocks
            // registration. The TemporaryException signals that the operation can be attempted
            // again later.
            if (_registryPersistence.HasNewUploadingDocument(GetSyncRootPath(parent.FilePath), metadata.Filename))
            {
                throw new TemporaryException("A document with the same name is currently being uploaded.");
            }

            // Materialized with ToList because it is enumerated more than once below.
            var existingFiles = GetExistingDocuments(_registryPersistence, metadata.Id).ToList();
            // If at least one entry for this document is not cloud-only, the document already has
            // a local presence, so it is handled as synced. The download flag is discarded.
            if (existingFiles.Any(e => !e.Status.HasFlag(RegistryStatus.CLOUD_ONLY)))
            {
                bool ignored;
                return StoreNewSyncedDocumentEntry(_registryPersistence, parent, metadata, out ignored, existingFiles);
            }
            else
            {
                // Otherwise it becomes a cloud-only entry that reuses the EntityId of the first
                // existing entry. With no existing entries, EntityId stays null.
                var registryEntry = CreateCloudDocumentEntry(parent, metadata, existingFiles.Select(e => e.EntityId).FirstOrDefault());
                return StoreWithUniqueName(_registryPersistence, registryEntry);
            }
        }

        /// <summary>
        /// Public entry point for storing a synced document. needsDownload is false only when some
        /// existing entry for the backend id has a checksum and is not CLOUD_ONLY.
        /// </summary>
        public static RegistryEntry StoreNewSyncedDocumentEntry<T>(RegistryPersistence _registryPersistence, RegistryEntry parent, T metadata, out bool needsDownload)
            where T : IDocumentBasicMetadata, IDocumentLockMetadata
        {
            var documents = GetExistingDocuments(_registryPersistence, metadata.Id);
            return StoreNewSyncedDocumentEntry(_registryPersistence, parent, metadata, out needsDownload, documents);
        }

        private static IEnumerable<RegistryEntry> GetExistingDocuments(RegistryPersistence _registryPersistence, string documentId)
        {
            return _registryPersistence.LoadByBackendId(documentId, RegistryType.DOCUMENT);
        }

        private static RegistryEntry StoreNewSyncedDocumentEntry<T>(RegistryPersistence _registryPersistence, RegistryEntry parent, T metadata, out bool needsDownload, IEnumerable<RegistryEntry> existingFiles)
            where T : IDocumentBasicMetadata, IDocumentLockMetadata
        {
            // existingFiles is enumerated here and again in IsAlreadyDownloaded, so the lookup
            // result passed in must be safe to enumerate twice.
            var registryEntry = StoreNewSyncedDocumentEntry(_registryPersistence, parent, metadata, existingFiles);
            needsDownload = !IsAlreadyDownloaded(existingFiles);
            return registryEntry;
        }

        private static bool IsAlreadyDownloaded(IEnumerable<RegistryEntry> existingFiles)
        {
            // Counts as downloaded only when an entry has a checksum and is not CLOUD_ONLY. A
            // cloud-only entry with a checksum does not count.
            return existingFiles.Where(e => e.Checksum != null && !e.Status.HasFlag(RegistryStatus.CLOUD_ONLY)).Any();
        }

        private static RegistryEntry StoreNewSyncedDocumentEntry<T>(RegistryPersistence _registryPersistence, RegistryEntry parentEntry, T documentMetadata, IEnumerable<RegistryEntry> existingFiles)
            where T : IDocumentBasicMetadata, IDocumentLockMetadata
        {
            // Repeats the pending-upload check, since this path can be reached without going
            // through StoreNewCloudDocumentEntry.
            if (_registryPersistence.HasNewUploadingDocument(GetSyncRootPath(parentEntry.FilePath), documentMetadata.Filename))
            {
                throw new TemporaryException("A document with the same name is currently being uploaded.");
            }

            // Reuses an existing entry when it is in the same non-null collection or directly
            // under the same parent. For example, a copy already in this collection is updated
            // instead of duplicated.
            var existing = existingFiles.FirstOrDefault(e => (e.CollectionId != null && e.CollectionId == parentEntry.CollectionId) || e.ParentId == parentEntry.Id);
            
            if (existing != null)
            {
                // Updates the matched entry's status by id with the SYNCED_DOCUMENT|CLOUD_ONLY
                // mask and freshly computed owner/archive flags. The in-memory existing object is
                // returned as it is, without being reloaded.
                _registryPersistence.UpdateStatusById(existing.Id, RegistryStatus.SYNCED_DOCUMENT | RegistryStatus.CLOUD_ONLY, GetDocumentStatus(parentEntry.UserId, documentMetadata));
                return existing;
            }

            // No match in this location, so a new entry is built from the first existing entry (if
            // any) to inherit checksum and identity.
            var registryEntry = CreateSyncedDocumentEntry(parentEntry, documentMetadata, existingFiles.FirstOrDefault());
            return StoreWithUniqueName(_registryPersistence, registryEntry);
        }

        /// <summary>
        /// Delegates to the persistence call of the same name and returns the same instance, so
        /// callers keep the object that was stored.
        /// </summary>
        private static RegistryEntry StoreWithUniqueName(RegistryPersistence _registryPersistence, RegistryEntry entry)
        {
            _registryPersistence.StoreWithUniqueName(entry);
            return entry;
        }

        /// <summary>
        /// Extension on the user id. It sets IS_OWNER when the document owner equals userId and
        /// ARCHIVED when an archive date exists, so a document with neither gets NONE.
        /// </summary>
        public static RegistryStatus GetDocumentStatus<T>(this string userId, T document)
            where T : IDocumentBasicMetadata, IDocumentLockMetadata
        {
            var registryStatus = RegistryStatus.NONE;
            if (document.Owner == userId)
            {
                registryStatus |= RegistryStatus.IS_OWNER;
            }
            if (document.ArchivedDate.HasValue)
            {
                registryStatus |= RegistryStatus.ARCHIVED;
            }
            return registryStatus;
        }

        /// <summary>
        /// Adds SYNCED_FOLDER_ROOT, which IsSyncedPath searches for, and PendingInitialSync to the
        /// plain collection status.
        /// </summary>
        public static RegistryStatus GetSyncedCollectionStatus(Collection collection)
        {
            return GetCollectionStatus(collection) | RegistryStatus.SYNCED_FOLDER_ROOT | RegistryStatus.PendingInitialSync;
        }

        /// <summary>
        /// Every collection gets IS_FOLDER, plus IS_SHARED when shared and ARCHIVED when it has an
        /// archive date.
        /// </summary>
        public static RegistryStatus GetCollectionStatus(Collection collection)
        {
            var status = RegistryStatus.IS_FOLDER | GetSharingStatus(collection);
            if (collection.ArchivedDate != null)
            {
                status |= RegistryStatus.ARCHIVED;
            }
            return status;
        }

        public static RegistryStatus GetSharingStatus(this Collection collection)
        {
            return collection.Shared ? RegistryStatus.IS_SHARED : RegistryStatus.NONE;
        }

        /// <summary>
        /// Only adds flags and never clears them. A "create-new-version" lock sets DOCUMENT_LOCKED,
        /// and also DOCUMENT_LOCK_BY_YOU when this user holds it. A null Locks list means no lock.
        /// IS_OWNER is set again here because a status copied from an existing entry may lack it.
        /// </summary>
        private static void AddLockStatus<T>(T documentMetadata, RegistryEntry registry, string userId)
            where T : IDocumentBasicMetadata, IDocumentLockMetadata
        {
            if (documentMetadata.Locks?.Contains("create-new-version") ?? false)
            {
                registry.Status |= RegistryStatus.DOCUMENT_LOCKED;
                if (documentMetadata.LockedBy == userId)
                {
                    registry.Status |= RegistryStatus.DOCUMENT_LOCK_BY_YOU;
                }
            }
            if (documentMetadata.Owner == userId)
            {
                registry.Status |= RegistryStatus.IS_OWNER;
            }
        }

        /// <summary>
        /// Keeps only the bits of changes that appear in filter. A null changes value, or no
        /// matching bits, gives NOTHING.
        /// </summary>
        private static RegistryChangeType GetFilteredChangeTypes(RegistryChangeType? changes, IEnumerable<RegistryChangeType> filter)
        {
            var set = RegistryChangeType.NOTHING;
            if (!changes.HasValue)
            {
                return set;
            }

            foreach (var type in filter)
            {
                if (changes.Value.HasFlag(type))
                {
                    set = set | type;
                }
            }

            return set;
        }

        /// <summary>
        /// Stores a backend folder under parentEntry with IS_FOLDER added to its sharing status,
        /// then returns the stored instance.
        /// </summary>
        public static RegistryEntry StoreNewFolderRegistryEntry(RegistryPersistence _registryPersistence, Folder folder, RegistryEntry parentEntry)
        {
            var entry = CreateFolderEntry(parentEntry, folder);
            entry.Status = entry.Status | RegistryStatus.IS_FOLDER;
            _registryPersistence.StoreWithUniqueName(entry);
            
            return entry;
        }

        public static RegistryEntry CreateCollectionRegistryEntry(RegistryPersistence _registryPersistence, Collection collection, RegistryEntry parentEntry)
        {
            RegistryEntry registryEntry;
            // A collection whose parent lies inside a synced tree becomes a synced root. Elsewhere
            // it becomes a cloud-only collection.
            if (IsSyncedPath(_registryPersistence, parentEntry.FilePath))
            {
                registryEntry = CreateSyncedCollectionEntry(parentEntry, collection);
            }
            else
            {
                registryEntry = CreateCloudCollectionEntry(parentEntry, collection);
            }
            _registryPersistence.StoreWithUniqueName(registryEntry);
            return registryEntry;
        }
        
        /// <summary>
        /// folderId null or "none" means the parent is the collection itself, which is loaded by
        /// collectionId. If collectionId is also null, the result is null. Otherwise the first
        /// entry with that backend id is returned, unless it is deleted.
        /// </summary>
        public static RegistryEntry GetParentRegistryEntry(RegistryPersistence _registryPersistence, string folderId, string collectionId)
        {
            if (folderId == null || folderId == "none")
            {
                if (collectionId == null)
                {
                    return null;
                }

                return _registryPersistence.LoadCollectionById(collectionId);
            }

            var entity = _registryPersistence.LoadByBackendId(folderId).FirstOrDefault();
            if (entity != null && !entity.IsDeleted())
            {
                return entity;
            }
            return null;
        }

        /// <summary>
        /// Available means it exists, is not marked DELETED, and does not carry the LOST status.
        /// </summary>
        public static bool IsEntryAvailable(RegistryEntry registry)
        {
            return registry != null
                && !registry.ChangeType.HasFlag(RegistryChangeType.DELETED)
                && !registry.Status.HasFlag(RegistryStatus.LOST); 
        }

        /// <summary>
        /// Re-parents an entry under newParent with the given name and collection id. It returns
        /// early when the parent is unchanged, so a call that only changes the name or collectionId
        /// does nothing.
        /// </summary>
        public static void MoveBelowParent(RegistryPersistence _registryPersistence, RegistryEntry entry, RegistryEntry newParent, string name, string collectionId)
        {
            if (entry.ParentId == newParent.Id)
            {
                return;
            }

            // Captured before the path is rewritten, because child entries are located by the old
            // prefix afterwards.
            var oldPath = entry.FilePath;
            if (entry.FileType.IsDirectoryRepresentation())
            {
                entry.SetDirectoryNameAndPath(newParent.FilePath, name);
            }
            else
            {
                entry.SetFileNameAndPath(newParent.FilePath, name);
            }
            entry.ParentId = newParent.Id;
            entry.CollectionId = collectionId;
            // The entry is persisted before its children are moved, so the directory's new path is
            // already stored when the children are rebased onto it.
            _registryPersistence.UpdateWithUniqueName(entry);

            if (entry.FileType.IsDirectoryRepresentation())
            {
                // For directories, children under oldPath are moved to the new path and take the
                // new collection id too.
                _registryPersistence.MoveChildrenAndUpdateCollectionId(oldPath, entry.FilePath, collectionId);
            }
        }

        /// <summary>
        /// Switches an entry between ignored and uploadable in memory, keeping folder versus
        /// document by IsFolder. BackendId is cleared in both directions, and a non-ignored result
        /// is marked NEW for upload. Nothing is persisted here.
        /// </summary>
        public static void SetEntryIgnored(RegistryEntry _entry, bool _shouldBeIgnored)
        {
            _entry.BackendId = null;
            _entry.ChangeType = _shouldBeIgnored ? RegistryChangeType.NOTHING : RegistryChangeType.NEW;
            _entry.FileType = _shouldBeIgnored ?
                (_entry.FileType.IsFolder() ? RegistryType.IGNOREDFOLDER : RegistryType.IGNOREDDOCUMENT)
                : (_entry.FileType.IsFolder() ? RegistryType.FOLDER : RegistryType.DOCUMENT);
            _entry.IconOverlayStatus = _shouldBeIgnored ? IconStatus.IGNORED : IconStatus.UPLOAD;
        }

        /// <summary>
        /// Applies SetEntryIgnored to every child entry under _parentPath and persists each one
        /// with UpdateEntry. The parent entry itself is not changed.
        /// </summary>
        public static void SetEntryIgnoredAllChildren(RegistryPersistence _registryPersistence, string _parentPath, bool _shouldBeIgnored)
        {
            foreach (var child in _registryPersistence.GetAllChildEntries(_parentPath))
            {
                SetEntryIgnored(child, _shouldBeIgnored);
                _registryPersistence.UpdateEntry(child);
            }
        }
    }
}
