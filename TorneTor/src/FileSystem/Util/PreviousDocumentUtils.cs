/*
 * Records a newly written registry entry as a change of an earlier document, so the entry takes
 * over that document's backend identity. StoreAsChangeOf runs five steps in order. It unlinks the
 * current holder of the backend ID in the previous document's collection, swaps data entities if
 * they differ, copies the previous document's properties onto the entry, and upserts the entry.
 * Finally it copies the result to holders of the ID in other collections. The unlink comes before
 * the upsert so the entry is not a second record holding the document ID in that collection. Both
 * persistence objects are passed in, so callers choose the transaction scope.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorneTor.Persistence.Delete;
using TorneTor.Persistence.Registry;
using TorneTor.Utils;

namespace TorneTor.FileSystem.Util
{
    internal static class PreviousDocumentUtils
    {
        /// <summary>
        /// Swaps the properties the previous document and deletes the previous document.
        /// Before calling this method, the check if is necessary if the file content changes at all (i.e. checksums)
        /// </summary>
        /// <param name="_registryPersistence"></param>
        /// <param name="_localDeletePersistence"></param>
        /// <param name="entry"></param>
        /// <param name="previousDocument"></param>
        /// <param name="currentBackendIdOwner"></param>
        public static void StoreAsChangeOf(RegistryPersistence _registryPersistence,
            LocalDeletePersistence _localDeletePersistence, RegistryEntry entry, RegistryEntry previousDocument,
            IEnumerable<RegistryEntry> currentBackendIdOwner)
        {
            // This reads previousDocument.CollectionId before the entry's own CollectionId is
            // overwritten below.
            ClearDocumentIdInCollection(_registryPersistence, currentBackendIdOwner, previousDocument.CollectionId);

            if (entry.EntityId != previousDocument.EntityId)
            {
                SwapOrDeleteEntityOfEntry(_registryPersistence, _localDeletePersistence, entry, previousDocument);
            }

            // This runs after the swap, so the entry already carries the previous EntityId and
            // keeps it.
            TransferPropertiesOfPreviousDocumentToEntry(entry, previousDocument);

            _registryPersistence.UpsertRegistry(entry);

            // At this point entry.CollectionId equals the previous document's collection, so the
            // owner unlinked above is excluded from the update.
            UpdateDocumentsInOtherCollections(_registryPersistence, currentBackendIdOwner, entry);
        }

        private static void TransferPropertiesOfPreviousDocumentToEntry(RegistryEntry entry,
            RegistryEntry previousDocument)
        {
            entry.BackendId = previousDocument.BackendId;
            entry.Checksum = previousDocument.Checksum;
            entry.Version = previousDocument.Version;
            entry.ParentId = previousDocument.ParentId;
            entry.FileType = previousDocument.FileType;
            entry.DisplayName = previousDocument.DisplayName;
            entry.FilePath = previousDocument.FilePath;
            entry.FileName = previousDocument.FileName;
            entry.CollectionId = previousDocument.CollectionId;
            // The entry takes over the previous document's identity and location but is marked as
            // Replacing.
            entry.ChangeType = Model.Registry.RegistryChangeType.Replacing;
            entry.FileSize = previousDocument.FileSize;
            entry.UploadDate = previousDocument.UploadDate;
            entry.VersionDate = previousDocument.VersionDate;
            // For example, a status of PendingUpdate plus other flags keeps only the other flags.
            entry.Status = previousDocument.Status & ~Model.Registry.RegistryStatus.PendingUpdate; // Keep status of replaced document, but no longer pending update
        }

        private static void SwapOrDeleteEntityOfEntry(RegistryPersistence _registryPersistence, LocalDeletePersistence _localDeletePersistence,
            RegistryEntry entry, RegistryEntry previousDocument)
        {
            // The entry's data file overwrites the previous document's data file, so the new
            // content lives under the entity the entry is about to adopt.
            if (File.Exists(DataPathUtils.GetDataFilePath(entry)))
                File.Copy(DataPathUtils.GetDataFilePath(entry), DataPathUtils.GetDataFilePath(previousDocument), true);

            // If the previous record still exists, it is pointed at the entry's old entity.
            // Otherwise that old entity is queued for local deletion under the entry's file type
            // and user.
            var entryToDelete = _registryPersistence.LoadById(previousDocument.Id);
            if (entryToDelete != null)
            {
                entryToDelete.EntityId = entry.EntityId;
                _registryPersistence.UpdateEntry(entryToDelete);
            }
            else
            {
                _localDeletePersistence.Store(new LocalDeletion()
                {
                    EntityId = entry.EntityId,
                    FileType = entry.FileType,
                    UserId = entry.UserId
                });
            }

            // The entry now adopts the previous entity, whose data file holds the new content.
            entry.EntityId = previousDocument.EntityId;
        }

        private static void ClearDocumentIdInCollection(RegistryPersistence _registryPersistence,
            IEnumerable<RegistryEntry> currentBackendIdOwner, string collectionId)
        {
            // There may be only one record containing any document ID
            var currentOwner = currentBackendIdOwner.FirstOrDefault(e => e.CollectionId == collectionId && e.FileType != Model.Registry.RegistryType.Version);
            if (currentOwner != null)
            {
                _registryPersistence.UnlinkFromBackendAndReCreate(currentOwner.Id);
            }
        }

        private static void UpdateDocumentsInOtherCollections(RegistryPersistence _registryPersistence,
            IEnumerable<RegistryEntry> currentBackendIdOwner, RegistryEntry changedEntry)
        {
            // Each holder of the backend ID outside the changed entry's collection takes its
            // checksum, type, change type, status and file name. The name is then made unique when
            // stored.
            foreach (var otherEntry in currentBackendIdOwner.Where(e => e.CollectionId != changedEntry.CollectionId))
            {
                otherEntry.Checksum = changedEntry.Checksum;
                otherEntry.FileType = changedEntry.FileType;
                otherEntry.ChangeType = changedEntry.ChangeType;
                otherEntry.Status = changedEntry.Status;
                otherEntry.Rename(changedEntry.FileName);
                _registryPersistence.UpdateWithUniqueName(otherEntry);
            }
        }
    }
}
