/*
 * Keeps registry entry names unique within a parent before an entry is stored or updated. When the
 * persistence layer reports a different entry with the same name, the entry currently at the
 * incoming entry's path is renamed first. Its children are moved if it stands for a directory, and
 * Explorer is told about the rename. Then the incoming entry is itself renamed until its path
 * belongs to no other entity.
 */
namespace TorneTor.Persistence.Registry
{
    using System.IO;
    using TorneTor.Model.Registry;
    using TorneTor.Utils;

    public static class RegistryPersistenceExtensions
    {
        public static void StoreWithUniqueName(this RegistryPersistence persistence, RegistryEntry entry)
        {
            var needsRename = persistence.HasDifferentEntryWithName(entry.ParentId, entry.FileName, entry.FilePath, entry.EntityId);
            if (needsRename)
            {
                UniquifyAllEntries(persistence, entry);
            }

            persistence.StoreRegistry(entry);
        }

        private static void UniquifyAllEntries(RegistryPersistence persistence, RegistryEntry entry)
        {
            var existing = persistence.LoadByFilePath(entry.FilePath);
            if (existing != null)
            {
                // The existing entry sits at entry.FilePath, so that path is passed in as its old
                // path before UniquifyName changes it.
                UpdateDuplicateEntry(persistence, existing, entry.FilePath);
            }

            UniquifyName(persistence, entry);
        }

        public static bool UpdateWithUniqueName(this RegistryPersistence persistence, RegistryEntry entry)
        {
            var needsRename = persistence.HasDifferentEntryWithName(entry.ParentId, entry.FileName, entry.FilePath, entry.EntityId);
            if (needsRename)
            {
                UniquifyAllEntries(persistence, entry);
            }

            return persistence.UpdateEntry(entry);
        }

        private static void UpdateDuplicateEntry(RegistryPersistence persistence, RegistryEntry duplicate, string oldPath)
        {
            UniquifyName(persistence, duplicate);

            persistence.UpdateEntry(duplicate);

            if (duplicate.FileType.IsDirectoryRepresentation())
            {
                // Children are moved from the old path to the new one only for entries that
                // represent directories.
                persistence.MoveChildren(oldPath, duplicate.FilePath);
            }

            ExplorerUtils.NotifyDirectoryRenamed(oldPath, duplicate.FilePath);
        }

        private static void UniquifyName(RegistryPersistence persistence, RegistryEntry duplicate)
        {
            var counter = 0;
            do
            {
                // The counter starts at 0 and grows by one per attempt, giving
                // GetUniquifiedName(0), then (1), and so on. The directory part of FilePath is
                // kept, and only the last segment is replaced by the new display name.
                duplicate.DisplayName = duplicate.GetUniquifiedName(counter++);
                duplicate.FilePath = Path.Combine(Path.GetDirectoryName(duplicate.FilePath), duplicate.DisplayName);
            }
            while (FilePathUsedForOtherEntity(persistence, duplicate));
        }

        private static bool FilePathUsedForOtherEntity(RegistryPersistence persistence, RegistryEntry duplicate)
        {
            var filePathUsable = persistence.LoadByFilePath(duplicate.FilePath);

            // A path held by the same entity counts as free, so an entry never collides with
            // itself.
            return filePathUsable != null && filePathUsable.EntityId != duplicate.EntityId;
        }
    }
}
