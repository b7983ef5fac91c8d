/*
 * Turns a refused file system operation into the user-facing result: a localized error balloon and
 * an AccessDenied status. GetDeniedActionMessage maps each DeniedAction to its message text. Where
 * the template takes one, it fills in the application name or the tenant label. It is public
 * static, so the text can be built without an instance.
 */
using Ninject;
using TorneTor.VirtualFileSystem.FileSystem;
using DokanNet;
using TorneTor.Resources;
using TorneTor.Localization;

namespace TorneTor.FileSystem.Resources
{
    public class DeniedActionResource : IDeniedActionResource
    {
        public NtStatus DeniedActionPerformed(DeniedAction deniedAction)
        {
            // The balloon is optional. If no handler is assigned to ShowErrorBalloonTip, nothing
            // is shown, but the status below is still returned.
            Notifications.ShowErrorBalloonTip?.Invoke(GetDeniedActionMessage(deniedAction));

            // Every denied action yields the same NtStatus; only the message differs.
            return NtStatus.AccessDenied;
        }

        public static string GetDeniedActionMessage(DeniedAction deniedAction)
        {
            // Root directory cases are formatted with Assets.ApplicationName and tenant cases with
            // Assets.Tenants. Collection, versioned-file, cloud and shared-folder cases use their
            // message unchanged.
            switch (deniedAction)
            {
                case DeniedAction.SetFileAttributesWithinTenant:
                    return string.Format(Messages.AccessDeniedChangeAttributesTenantFolder, Assets.Tenants);
                case DeniedAction.SetFileAttributesWithinCollection:
                    return Messages.AccessDeniedChangeAttributesCollectionFolder;
                case DeniedAction.CreateWithinRootDirectory:
                    return string.Format(Messages.AccessDeniedCreateInRootFolder, Assets.ApplicationName);
                case DeniedAction.CreateWithinTenantDirectory:
                    return string.Format(Messages.AccessDeniedCreateInTenantFolder, Assets.Tenants);
                case DeniedAction.DeleteRootDirectory:
                    return string.Format(Messages.AccessDeniedDeleteRootFolder, Assets.ApplicationName);
                case DeniedAction.DeleteTenantDirectory:
                    return string.Format(Messages.AccessDeniedDeleteTenantFolder, Assets.Tenants);
                case DeniedAction.DeleteVersionedFile:
                    return Messages.AccessDeniedDeleteVersionFile;
                case DeniedAction.DeleteRestrictedProcessesFile:
                    return Messages.DeleteDeniedRestrictedProcess;
                case DeniedAction.MoveRootDirectory:
                    return string.Format(Messages.AccessDeniedMoveRootFolder, Assets.ApplicationName);
                case DeniedAction.MoveTenantFolder:
                    return string.Format(Messages.AccessDeniedMoveTenantFolder, Assets.Tenants);
                case DeniedAction.MoveCollectionFolderIntoCollectionStorageFolder:
                    return Messages.AccessDeniedMoveCollectionFolder;
                case DeniedAction.MoveBetweenTenantFolders:
                    return string.Format(Messages.AccessDeniedMoveBetweenTenants, Assets.Tenants);
                case DeniedAction.MoveVersionedFile:
                    return Messages.AccessDeniedMoveVersionFile;
                case DeniedAction.ReplaceCloudDocument:
                    return Messages.AccessDeniedReplaceCloudDocument;
                case DeniedAction.CannotModifyNotSyncedFolder:
                    return Messages.CannotModifyNotSyncedFolder;
                case DeniedAction.CreateDirectoryWithExistingName:
                    return Messages.FolderWithSameNameExists;
                case DeniedAction.CannotMoveSharedFolder:
                    return Messages.CannotMoveSharedFolder;
                case DeniedAction.CannotRenameSharedFolder:
                    return Messages.CannotRenameSharedFolder;
                // Any DeniedAction not listed above gets the generic access-denied message.
                default:
                    return Messages.AccessDeniedDefault;
            }
        }
    }
}
