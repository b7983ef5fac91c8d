/*
 * Decides whether a registry entry may be deleted, renamed, moved or changed. The decision rests
 * on whether the entry or its collection is archived, whether the entry's user has the
 * "unarchiving" setting on, and whether a file is held in another user's vault. IsArchived,
 * IsUserInUnarchivingMode and IsLockedByOtherUser supply the facts that the four public checks
 * combine.
 */
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using Ninject;

namespace TorneTor.Resource
{
    public class TenantSettingsResource
    {
        private readonly RegistryPersistence registryPersistence;
        private readonly UserSettingsPersistence tenantSettingsPersistence;
        private readonly UserPersistence userPersistence;

        [Inject]
        public TenantSettingsResource(RegistryPersistence registryPersistence, UserSettingsPersistence tenantSettingsPersistence,
            UserPersistence userPersistence)
        {
            this.registryPersistence = registryPersistence;
            this.tenantSettingsPersistence = tenantSettingsPersistence;
            this.userPersistence = userPersistence;
        }

        public bool CanUserDeleteEntry(RegistryEntry entry)
        {
            // Entries that are not archived, and archived empty folders, may always be deleted.
            // Other archived entries need unarchiving mode, and archived collections are refused
            // even then; for example, an archived file is deletable only while its user's
            // unarchiving setting is on.
            if (IsArchived(entry))
            {
                if (entry.FileType != Model.Registry.RegistryType.FOLDER || registryPersistence.HasChildren(entry.Id))
                {
                    return entry.FileType != Model.Registry.RegistryType.COLLECTION && IsUserInUnarchivingMode(entry);
                }
            }

            return true;
        }

        public bool CanUserRenameEntry(RegistryEntry entry)
        {
            // Non-file entries can always be renamed. A file must pass the archive rule and must
            // not be locked by another user's vault.
            return entry.FileType != Model.Registry.RegistryType.FILE
                   || ((!IsArchived(entry) || IsUserInUnarchivingMode(entry))
                   && (entry.FileType != Model.Registry.RegistryType.FILE || !IsLockedByOtherUser(entry)));
        }

        public bool CanUserMoveEntry(RegistryEntry entry)
        {
            // An archived entry may still move when its collection id equals its previous
            // collection id.
            return !IsArchived(entry) || IsMovedWithinCollection(entry) || IsUserInUnarchivingMode(entry);
        }

        public bool CanUserChangeEntry(RegistryEntry entry)
        {
            return (!IsArchived(entry) || IsUserInUnarchivingMode(entry))
                   && (entry.FileType != Model.Registry.RegistryType.FILE || !IsLockedByOtherUser(entry));
        }

        private static bool IsMovedWithinCollection(RegistryEntry entry)
        {
            return entry.CollectionId != null && entry.CollectionId == entry.PrevCollectionId;
        }

        private bool IsArchived(RegistryEntry entry)
        {
            // The entry's own ARCHIVE flag decides first. Otherwise a non-collection entry
            // inherits its collection's ARCHIVE flag, and an unknown collection status counts as
            // not archived.
            if (entry.Status.HasFlag(Model.Registry.RegistryStatus.ARCHIVE))
            {
                return true;
            }

            if (entry.CollectionId != null && entry.FileType != Model.Registry.RegistryType.COLLECTION)
            {
                var collectionStatus = registryPersistence.GetStatusByBackendId(entry.CollectionId);
                return collectionStatus != null && collectionStatus.Value.HasFlag(Model.Registry.RegistryStatus.ARCHIVE);
            }

            return false;
        }

        private bool IsUserInUnarchivingMode(RegistryEntry entry)
        {
            // A user missing from persistence is treated as not being in unarchiving mode.
            var user = userPersistence.LoadUser(entry.UserId);
            if (user == null)
            {
                return false;
            }

            return tenantSettingsPersistence.Get("unarchiving", user.Id);
        }

        private bool IsLockedByOtherUser(RegistryEntry entry)
        {
            // VAULT set without VAULTOWNER means another user holds the lock.
            return entry.Status.HasFlag(Model.Registry.RegistryStatus.VAULT) && !entry.Status.HasFlag(Model.Registry.RegistryStatus.VAULTOWNER);
        }
    }
}
