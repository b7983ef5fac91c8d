using System.ComponentModel;

namespace TorneTor.VirtualFileSystem.FileSystem
{
    /// <summary>
    /// Actions the drive refuses. Each Description names the resource key of the message shown to
    /// the user.
    /// </summary>
    public enum DeniedAction
    {
        /// <summary>
        /// DEFAULT has an empty key, so it maps to no message text.
        /// </summary>
        [Description("")]
        DEFAULT,
        [Description("ErrorTextCreateInRootFolder")]
        CREATE_IN_ROOT_FOLDER,
        [Description("ErrorTextCreateInTenantFolder")]
        CREATE_IN_TENANT_FOLDER,
        [Description("ErrorTextDeleteRootFolder")]
        DELETE_ROOT_FOLDER,
        [Description("ErrorTextDeleteTenantFolder")]
        DELETE_TENANT_FOLDER,
        [Description("ErrorTextDeleteFromRestrictedProcess")]
        DELETE_RESTRICTED_PROCESS,
        [Description("ErrorTextMoveRootFolder")]
        MOVE_ROOT_FOLDER,
        [Description("ErrorTextMoveTenantFolder")]
        MOVE_TENANT_FOLDER,
        [Description("ErrorTextMoveCollection")]
        MOVE_COLLECTION_FOLDER,
        [Description("ErrorTextModifyNotSyncedFolder")]
        MODIFY_NOT_SYNCED_FOLDER,
        [Description("ErrorTextChangeAttributesTenantFolder")]
        CHANGE_ATTRIBUTES_TENANT_FOLDER,
        [Description("ErrorTextChangeAttributesCollection")]
        CHANGE_ATTRIBUTES_COLLECTION_FOLDER,
        [Description("ErrorTextDeleteVersionFile")]
        DELETE_VERSION_FILE,
        [Description("ErrorTextMoveDocumentToOtherTenant")]
        MOVE_BETWEEN_TENANTS,
        [Description("ErrorTextMoveVersionFile")]
        MOVE_VERSION_FILE,
        [Description("ErrorTextCloudViewReplaceDocument")]
        CLOUD_VIEW_REPLACE_DOCUMENT,
        [Description("ErrorTextFolderWithSameNameExists")]
        FOLDER_WITH_SAME_NAME_EXISTS,
        [Description("ErrorTextMoveSharedFolder")]
        MOVE_SHARED_FOLDER,
        [Description("ErrorTextRenameSharedFolder")]
        RENAME_SHARED_FOLDER
    }
}
