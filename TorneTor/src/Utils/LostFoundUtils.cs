/*
 * Moves registry entries for documents into a per-user lost-and-found folder entry. The folder is
 * looked up as the LOST_FOUND child of the user's tenant entry, or created and stored if there is
 * none. A move clears the entry's backend id, collection, version and checksum, sets it PENDING
 * with the lost-found icon, keeps the old collection in PrevCollectionId, and re-parents and
 * re-paths it under the folder. The entry is then saved with a unique name: UpdateWithUniqueName
 * for stored entries, StoreWithUniqueName for new ones.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Utils
{
    internal static class LostFoundUtils
    {
        /// <summary>
        /// For an entry that is already persisted, since it ends in an update.
        /// </summary>
        public static void MoveDocumentToLostFound(RegistryPersistence _registryPersistence, RegistryEntry registry)
        {
            var lostFoundFolder = GetOrCreateLostFoundFolderForUser(_registryPersistence, registry.UserId);
            MoveToLostFoundFolder(_registryPersistence, registry, lostFoundFolder);
        }

        /// <summary>
        /// For an entry not yet persisted, since it ends in a store.
        /// </summary>
        public static void AddDocumentToLostFound(RegistryPersistence _registryPersistence, RegistryEntry registry)
        {
            var lostFoundFolder = GetOrCreateLostFoundFolderForUser(_registryPersistence, registry.UserId);
            MoveToLostFoundFolder(registry, lostFoundFolder);
            _registryPersistence.StoreWithUniqueName(registry);
        }

        private static void MoveToLostFoundFolder(RegistryPersistence _registryPersistence, RegistryEntry registry, RegistryEntry lostFoundFolder)
        {
            MoveToLostFoundFolder(registry, lostFoundFolder);
            _registryPersistence.UpdateWithUniqueName(registry);
        }

        private static void MoveToLostFoundFolder(RegistryEntry registry, RegistryEntry lostFoundFolder)
        {
            // Directory-like types are rejected before any field is changed.
            if (registry.FileType.IsDirectoryRepresentation())
            {
                throw new InvalidOperationException("Only documents can be added to lost found folder");
            }
            registry.IconOverlayStatus = IconStatus.LOST_FOUND;
            // Has to be captured before CollectionId is cleared on the next lines.
            registry.PrevCollectionId = registry.CollectionId;
            registry.BackendId = null;
            registry.CollectionId = null;
            registry.Version = 0;
            registry.Status = RegistryStatus.PENDING;
            registry.Checksum = null;
            registry.ParentId = lostFoundFolder.Id;
            // Keeps the file name and places it under the folder's FilePath. Name clashes are left
            // to the unique-name store or update that follows.
            registry.SetFileNameAndPath(lostFoundFolder.FilePath, registry.FileName);
        }

        private static RegistryEntry GetOrCreateLostFoundFolder(RegistryPersistence _registryPersistence, RegistryEntry tenantEntry)
        {
            // Only the first LOST_FOUND child is used if several exist.
            var lostFoundFolder = _registryPersistence.LoadByParentId(tenantEntry.Id, RegistryType.LOST_FOUND).FirstOrDefault();

            if (lostFoundFolder == null)
            {
                lostFoundFolder = CreateLostFoundEntry(tenantEntry);
                _registryPersistence.StoreWithUniqueName(lostFoundFolder);
            }
            return lostFoundFolder;
        }

        private static RegistryEntry CreateLostFoundEntry(RegistryEntry tenantEntry)
        {
            var lostFoundFolder = new RegistryEntry
            {
                FileType = RegistryType.LOST_FOUND,
                ParentId = tenantEntry.Id,
                LastModified = DateTime.Now,
                UploadDate = DateTime.Now,
                VersionDate = DateTime.Now,
                UserId = tenantEntry.UserId,
                IconOverlayStatus = IconStatus.LOST_FOUND,
                Status = RegistryStatus.PENDING
            };

            // The folder name comes from the localized Messages.LostFound, so it follows the UI
            // language at creation time.
            lostFoundFolder.SetDirectoryNameAndPath(tenantEntry.FilePath, Messages.LostFound);
            return lostFoundFolder;
        }

        private static RegistryEntry GetOrCreateLostFoundFolderForUser(RegistryPersistence _registryPersistence, string userId)
        {
            return GetOrCreateLostFoundFolder(_registryPersistence, _registryPersistence.LoadTenantForUser(userId));
        }

        public static void MoveUnsyncedDocumentsToLostFound(RegistryPersistence _registryPersistence, string filePath, RegistryStatus status)
        {
            // Selects FILE and BUNDLE entries under the filePath prefix whose change type is
            // REMOVED_BOTH, whose status matches, and which exist in only one location.
            var unsyncedDocsInOneLocation = GetLocallyChangedDocumentsInOnlyOnePlace(_registryPersistence, filePath, status);
            // The folder is resolved from the first selected document's user and used for every
            // document. With no documents, it is null and the loop does nothing.
            var lostFoundFolder = unsyncedDocsInOneLocation
                .Select(d => GetOrCreateLostFoundFolderForUser(_registryPersistence, d.UserId))
                .FirstOrDefault();

            foreach (var registry in unsyncedDocsInOneLocation)
            {
                MoveToLostFoundFolder(_registryPersistence, registry, lostFoundFolder);
            }
        }

        private static IEnumerable<RegistryEntry> GetLocallyChangedDocumentsInOnlyOnePlace(RegistryPersistence _registryPersistence, string filePath, RegistryStatus status)
        {
            return _registryPersistence
                .LoadByPrefixTypeChangeAndStatus(filePath,
                                new[] { RegistryType.FILE, RegistryType.BUNDLE },
                                RegistryChangeType.REMOVED_BOTH,
                                status)
                .Where(d => !IsInMultipleLocations(_registryPersistence, d));
        }

        public static bool IsInMultipleLocations(RegistryPersistence _registryPersistence, RegistryEntry entry)
        {
            // More than one entry with the same EntityId means the document also lives elsewhere,
            // so it is not moved.
            return _registryPersistence.CountLocationsForDocumentWithEntity(entry.EntityId) > 1;
        }
    }
}
