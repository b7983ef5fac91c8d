/*
 * Marks registry entries as deleted using one of two paths chosen by the DeleteDocumentsInBackend
 * setting. The hard path also adds DELETED_AT_BACKEND to the entry's status, while the soft path
 * records only the local DELETED change. Public methods without persistence parameters open a
 * transaction through DbExecutor and delegate to overloads that take the persistence objects, so a
 * caller already inside a transaction can call those overloads directly. Files that are not synced
 * skip the flagging, get a LocalDeletion record and lose their registry row at once. Collections
 * are only flagged.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Delete;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Tenant;
using System;

namespace TorneTor.Resource
{
    public class LocalDeleteResource
    {
        private readonly SettingsResource settingsResource;
        private readonly DbExecutor dbExecutor;

        public LocalDeleteResource(DbExecutor dbExecutor, SettingsResource settingsResource)
        {
            this.dbExecutor = dbExecutor;
            this.settingsResource = settingsResource;
        }

        /// <summary>
        /// Dispatches on FileType. COLLECTION and FOLDER/FILE take the setting-dependent paths,
        /// IGNORED_FILE is removed immediately, and any other type throws ArgumentException.
        /// </summary>
        public bool DeleteFullAuto(RegistryEntry deletedEntry)
        {
            if (deletedEntry.FileType == RegistryType.COLLECTION)
            {
                return DeleteCollection(deletedEntry);
            }
            if (deletedEntry.FileType == RegistryType.IGNORED_FILE)
            {
                return DeleteIgnoredFile(deletedEntry);
            }
            if (deletedEntry.FileType == RegistryType.FOLDER || deletedEntry.FileType == RegistryType.FILE)
            {
                return DeleteFileOrFolder(deletedEntry);
            }

            throw new ArgumentException(deletedEntry.FileType + " cannot be deleted with this method");
        }

        /// <summary>
        /// The setting is read on every call, so a changed setting applies to the next deletion
        /// without recreating this object.
        /// </summary>
        public bool DeleteCollection(RegistryEntry deletedEntry)
        {
            if (settingsResource.DeleteDocumentsInBackend)
            {
                return HardDeleteCollection(deletedEntry);
            }

            return SoftDeleteCollection(deletedEntry);
        }

        /// <summary>
        /// Forces the hard path whatever the setting says. IGNORED_FILE is not accepted here and
        /// throws, unlike in DeleteFullAuto.
        /// </summary>
        public bool HardDeleteAuto(RegistryEntry deletedEntry)
        {
            if (deletedEntry.FileType == RegistryType.COLLECTION)
            {
                return HardDeleteCollection(deletedEntry);
            }
            if (deletedEntry.FileType == RegistryType.FOLDER || deletedEntry.FileType == RegistryType.FILE)
            {
                return HardDeleteFileOrFolder(deletedEntry);
            }

            throw new ArgumentException(deletedEntry.FileType + " cannot be deleted with this method");
        }

        /// <summary>
        /// Soft counterpart of HardDeleteAuto, with the same accepted types.
        /// </summary>
        public bool SoftDeleteAuto(RegistryEntry deletedEntry)
        {
            if (deletedEntry.FileType == RegistryType.COLLECTION)
            {
                return SoftDeleteCollection(deletedEntry);
            }
            if (deletedEntry.FileType == RegistryType.FOLDER || deletedEntry.FileType == RegistryType.FILE)
            {
                return SoftDeleteFileOrFolder(deletedEntry);
            }

            throw new ArgumentException(deletedEntry.FileType + " cannot be deleted with this method");
        }

        /// <summary>
        /// The transactional callback has no return value, so the overload's result is copied out
        /// through a captured local that starts as false.
        /// </summary>
        public bool HardDeleteCollection(RegistryEntry deletedEntry)
        {
            bool result = false;
            dbExecutor.ExecuteTransactional((RegistryPersistence registryPersistence, TenantPersistence tenantPersistence) =>
            {
                result = HardDeleteCollection(registryPersistence, tenantPersistence, deletedEntry);
            });
            return result;
        }

        public bool SoftDeleteCollection(RegistryEntry deletedEntry)
        {
            bool result = false;
            dbExecutor.ExecuteTransactional((RegistryPersistence registryPersistence, TenantPersistence tenantPersistence) =>
            {
                result = SoftDeleteCollection(registryPersistence, tenantPersistence, deletedEntry);
            });
            return result;
        }

        /// <summary>
        /// Ignored files are never flagged. A LocalDeletion is stored and the registry row is
        /// removed in one transaction, and the method returns true unless an exception propagates.
        /// </summary>
        public bool DeleteIgnoredFile(RegistryEntry deletedEntry)
        {
            dbExecutor.ExecuteTransactional((RegistryPersistence registryPersistence, LocalDeletePersistence localDeletePersistence) =>
            {
                DeleteFileImmediately(registryPersistence, localDeletePersistence, deletedEntry);
            });

            return true;
        }

        public bool DeleteFileOrFolder(RegistryEntry deletedEntry)
        {
            if (settingsResource.DeleteDocumentsInBackend)
            {
                return HardDeleteFileOrFolder(deletedEntry);
            }

            return SoftDeleteFileOrFolder(deletedEntry);
        }

        public bool SoftDeleteFileOrFolder(RegistryEntry deletedEntry)
        {
            bool removalSuccessful = false;
            dbExecutor.ExecuteTransactional((RegistryPersistence registryPersistence, LocalDeletePersistence localDeletePersistence) =>
            {
                removalSuccessful = SoftDeleteFileOrFolder(registryPersistence, localDeletePersistence, deletedEntry);
            });
            return removalSuccessful;
        }

        public bool HardDeleteFileOrFolder(RegistryEntry deletedEntry)
        {
            bool result = false;
            dbExecutor.ExecuteTransactional((RegistryPersistence registryPersistence, LocalDeletePersistence localDeletePersistence) =>
            {
                result = HardDeleteFileOrFolder(registryPersistence, localDeletePersistence, deletedEntry);
            });
            return result;
        }

        /// <summary>
        /// Overload for callers that already hold persistence objects; it opens no transaction of
        /// its own.
        /// </summary>
        public bool DeleteFileOrFolder(RegistryPersistence registryPersistence, LocalDeletePersistence localDeletePersistence, RegistryEntry deletedEntry)
        {
            if (settingsResource.DeleteDocumentsInBackend)
            {
                return HardDeleteFileOrFolder(registryPersistence, localDeletePersistence, deletedEntry);
            }

            return SoftDeleteFileOrFolder(registryPersistence, localDeletePersistence, deletedEntry);
        }

        /// <summary>
        /// Unsynced files go straight to DeleteImmediately. Every other entry stays in the registry
        /// with flags ORed in, so existing bits survive. Example: an entry with ChangeType CREATED
        /// and a BackendId counts as synced, so it ends with CREATED|DELETED and is updated rather
        /// than removed.
        /// </summary>
        public bool HardDeleteFileOrFolder(RegistryPersistence registryPersistence, LocalDeletePersistence localDeletePersistence, RegistryEntry deletedEntry)
        {
            if (deletedEntry.FileType.IsFileRepresentation() && IsNotSynced(deletedEntry))
            {
                return DeleteImmediately(registryPersistence, localDeletePersistence, deletedEntry);
            }

            deletedEntry.ChangeType |= RegistryChangeType.DELETED;
            deletedEntry.Status |= RegistryStatus.DELETED_AT_BACKEND;
            // The overlay is assigned, not combined, so any previous icon status is replaced.
            deletedEntry.IconOverlayStatus = IconStatus.CACHED_OFFLINE_LOCKED;
            return registryPersistence.UpdateEntry(deletedEntry);
        }

        /// <summary>
        /// Differs from the hard variant only in leaving DELETED_AT_BACKEND unset.
        /// </summary>
        public bool SoftDeleteFileOrFolder(RegistryPersistence registryPersistence, LocalDeletePersistence localDeletePersistence, RegistryEntry deletedEntry)
        {
            if (deletedEntry.FileType.IsFileRepresentation() && IsNotSynced(deletedEntry))
            {
                return DeleteImmediately(registryPersistence, localDeletePersistence, deletedEntry);
            }

            deletedEntry.ChangeType |= RegistryChangeType.DELETED;
            deletedEntry.IconOverlayStatus = IconStatus.CACHED_OFFLINE_LOCKED;
            return registryPersistence.UpdateEntry(deletedEntry);
        }

        public bool DeleteCollection(RegistryPersistence registryPersistence, TenantPersistence tenantPersistence, RegistryEntry deletedEntry)
        {
            if (settingsResource.DeleteDocumentsInBackend)
            {
                return HardDeleteCollection(registryPersistence, tenantPersistence, deletedEntry);
            }

            return SoftDeleteCollection(registryPersistence, tenantPersistence, deletedEntry);
        }

        /// <summary>
        /// Collections get no unsynced shortcut and no icon overlay change. The hard variant adds
        /// DELETED_AT_BACKEND on top of the DELETED change flag, and the soft variant below sets
        /// only DELETED.
        /// </summary>
        public bool HardDeleteCollection(RegistryPersistence registryPersistence, TenantPersistence tenantPersistence, RegistryEntry deletedEntry)
        {
            deletedEntry.ChangeType |= RegistryChangeType.DELETED;
            deletedEntry.Status |= RegistryStatus.DELETED_AT_BACKEND;
            return registryPersistence.UpdateEntry(deletedEntry);
        }

        public bool SoftDeleteCollection(RegistryPersistence registryPersistence, TenantPersistence tenantPersistence, RegistryEntry deletedEntry)
        {
            deletedEntry.ChangeType |= RegistryChangeType.DELETED;
            return registryPersistence.UpdateEntry(deletedEntry);
        }

        /// <summary>
        /// Sends file representations to DeleteFileImmediately and anything else to prefix-based
        /// directory removal. It returns true because neither helper reports a result.
        /// </summary>
        private bool DeleteImmediately(RegistryPersistence registryPersistence, LocalDeletePersistence localDeletePersistence, RegistryEntry entry)
        {
            if (entry.FileType.IsFileRepresentation())
            {
                DeleteFileImmediately(registryPersistence, localDeletePersistence, entry);
            }
            else
            {
                DeleteDirectoryImmediately(registryPersistence, entry);
            }

            return true;
        }

        /// <summary>
        /// Scheduling runs first, while the registry rows under the path prefix still exist, and
        /// only then are those rows removed by the same prefix.
        /// </summary>
        public void DeleteDirectoryImmediately(RegistryPersistence registryPersistence, RegistryEntry entry)
        {
            registryPersistence.ScheduleDocumentsForDeletionByPrefix(entry.FilePath);
            registryPersistence.DeleteByPrefix(entry.FilePath);
        }

        public void DeleteFileImmediately(RegistryPersistence registryPersistence, LocalDeletePersistence localDeletePersistence, RegistryEntry entry)
        {

            // The LocalDeletion keeps the user, file type and entity id. The registry row is then
            // deleted by its Id.
            localDeletePersistence.Store(new LocalDeletion() { UserId = entry.UserId, FileType = entry.FileType, EntityId = entry.EntityId });
            registryPersistence.DeleteRegistry(entry.Id);
        }

        /// <summary>
        /// True only when all three hold: no BackendId, FILE_WRITEABLE absent from Status, and
        /// CREATED present in ChangeType. Example: a new file with no BackendId and CREATED set but
        /// FILE_WRITEABLE present counts as synced, so it is flagged instead of removed.
        /// </summary>
        private bool IsNotSynced(RegistryEntry entry)
        {
            return entry.BackendId == null
                   && !entry.Status.HasFlag(RegistryStatus.FILE_WRITEABLE)
                   && entry.ChangeType.HasFlag(RegistryChangeType.CREATED);
        }
    }
}
