/*
 * Runs guard checks before file system create, delete and move actions, returning normally when
 * the action is allowed. Policy denials throw DeniedActionOperationException with a DeniedAction
 * code; conflicts throw FileSystemOperationException with an NtStatus. When cloud view is off, new
 * or moved items must land on a path that IsSyncedPath accepts. The Lost+Found root is barred as a
 * parent for creation and as a movable entry.
 */
using TorneTor.FileSystem.Exceptions;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Utils;
using TorneTor.VirtualFileSystem.FileSystem;
using DokanNet;
using System.IO;

namespace TorneTor.FileSystem.Util
{
    internal static class ValidationUtils
    {
        public static void ValidateCreateDocument(RegistryPersistence _registryPersistence, string fileName, RegistryEntry parentEntry, bool useCloudView)
        {
            // A Tenant parent means the item would sit in the root folder.
            if (parentEntry.FileType == RegistryType.Tenant)
                throw new DeniedActionOperationException("Creating documents in root folder is not allowed", DeniedAction.Create);

            // Documents test their full path, while folders below test only the parent directory.
            if (!useCloudView && !_registryPersistence.IsSyncedPath(fileName))
                throw new DeniedActionOperationException("Creating documents in root folder is not allowed", DeniedAction.CreateSynced);
            if (parentEntry.FileType == RegistryType.LostFoundRoot)
                throw new DeniedActionOperationException("Creating documents in root folder is not allowed", DeniedAction.CreateSynced);
        }

        public static void ValidateCreateFolder(RegistryPersistence _registryPersistence, string fileName, RegistryEntry parentEntry, bool useCloudView)
        {
            // Folders created directly under a tenant skip the synced-path check.
            if (parentEntry.FileType != RegistryType.Tenant && !useCloudView && !_registryPersistence.IsSyncedPath(Path.GetDirectoryName(fileName)))
                throw new DeniedActionOperationException("Cannot create folders in indirectly synced folders", DeniedAction.CreateSynced);
            if (parentEntry.FileType == RegistryType.LostFoundRoot)
                throw new DeniedActionOperationException("Creating documents in root folder is not allowed", DeniedAction.CreateSynced);
        }

        public static void ValidateDelete(RegistryEntry entry)
        {
            ValidateDelete(entry.FileType);
        }

        public static void ValidateDelete(RegistryType fileType)
        {
            // Version files and tenants are refused, and every other type passes.
            if (fileType.IsVersionFile())
                throw new DeniedActionOperationException("Version files cannot be deleted", DeniedAction.DeleteIndirectVersion);
            if (fileType.IsTenant())
                throw new DeniedActionOperationException("The tenant folder cannot be deleted", DeniedAction.DeleteTenant);
        }

        public static void ValidateMove(RegistryPersistence _registryPersistence, RegistryEntry movedEntry, RegistryEntry targetEntry, string srcPath, string dstPath, bool replace, bool useCloudView)
        {
            if (movedEntry.FileType.IsTenant())
                throw new DeniedActionOperationException("Moving a tenant is not allowed", DeniedAction.MoveTenant);
            if (movedEntry.FileType == RegistryType.LostFoundRoot)
                throw new DeniedActionOperationException("The Lost+Found folder cannot be moved", DeniedAction.CreateSynced);
            // A directory moved onto a target marked Deleted gets an error balloon, if a handler
            // is set, and DeviceBusy.
            if (targetEntry != null && movedEntry.FileType.IsDirectoryRepresentation() && targetEntry.ChangeType.HasFlag(RegistryChangeType.Deleted))
            {
                Notifications.ShowErrorBalloonTip?.Invoke(Messages.PathBeingDeleted);
                throw new FileSystemOperationException("Target directory is being deleted", NtStatus.DeviceBusy);
            }
            // A target marked Deleted counts as free, so it does not collide even without replace.
            if (!replace && targetEntry != null && !targetEntry.ChangeType.HasFlag(RegistryChangeType.Deleted))
                throw new FileSystemOperationException("Target already exists", NtStatus.ObjectNameCollision);
            // Replace is allowed only for files, never for directory representations.
            if (replace && movedEntry.FileType.IsDirectoryRepresentation())
                throw new FileSystemOperationException("Cannot replace directories", NtStatus.InvalidParameter);

            // This is true when the source and destination directories differ: "\A\x.txt" to
            // "\B\x.txt" gives true.
            bool renameOnly = Path.GetDirectoryName(srcPath) != Path.GetDirectoryName(dstPath);
            // The synced-path check is skipped only for an entry pending registration that stays
            // in the same directory.
            if (renameOnly || !movedEntry.Status.HasFlag(RegistryStatus.PendingRegistration))
            {
                if (!useCloudView && !_registryPersistence.IsSyncedPath(dstPath))
                    throw new DeniedActionOperationException("Cannot modify a not synced location", DeniedAction.CreateSynced);
            }

            // This blocks moves from another directory into a Lost+Found path.
            if (renameOnly && _registryPersistence.IsLostFoundPath(dstPath))
                throw new DeniedActionOperationException("Cannot modify a not synced location", DeniedAction.CreateSynced);
        }
    }
}
