/*
 * Lists the operations the virtual drive refuses, with each canonical member tagged by the
 * resource key of its user message. Alias members share a canonical value, so a value compares
 * equal under any of its names, and a switch cannot list two names of one value as separate cases.
 */
using System.ComponentModel;

namespace TorneTor.VirtualFileSystem.FileSystem
{
    /// <summary>
    /// Actions the drive refuses. Each Description names the resource key of the message shown to
    /// the user. The other spellings callers use are aliases of the same values.
    /// </summary>
    public enum DeniedAction
    {
        /// <summary>
        /// DEFAULT is 0, the value of an uninitialized DeniedAction.
        /// </summary>
        [Description("")]
        DEFAULT,
        /// <summary>
        /// Values count up implicitly from the previous member, aliases included.
        /// OPERATION_NOT_SUPPORTED_ON_PATH is 1, so CREATE_IN_TENANT_FOLDER becomes 2 and
        /// RENAME_SHARED_FOLDER ends at 18. An alias given any other value would renumber every
        /// member after it.
        /// </summary>
        [Description("ErrorTextCreateInRootFolder")]
        CREATE_IN_ROOT_FOLDER,
        /// <summary>
        /// Aliases carry no Description attribute, so reading the attribute by reflection on an
        /// alias field finds none.
        /// </summary>
        CreateWithinRootDirectory = CREATE_IN_ROOT_FOLDER,
        OPERATION_NOT_SUPPORTED_ON_PATH = CREATE_IN_ROOT_FOLDER,
        [Description("ErrorTextCreateInTenantFolder")]
        CREATE_IN_TENANT_FOLDER,
        CreateWithinTenantDirectory = CREATE_IN_TENANT_FOLDER,
        Create = CREATE_IN_TENANT_FOLDER,
        [Description("ErrorTextDeleteRootFolder")]
        DELETE_ROOT_FOLDER,
        DeleteRootDirectory = DELETE_ROOT_FOLDER,
        [Description("ErrorTextDeleteTenantFolder")]
        DELETE_TENANT_FOLDER,
        DeleteTenantDirectory = DELETE_TENANT_FOLDER,
        DeleteTenant = DELETE_TENANT_FOLDER,
        [Description("ErrorTextDeleteFromRestrictedProcess")]
        DELETE_RESTRICTED_PROCESS,
        /// <summary>
        /// Enum.ToString on a shared value may return any of the names that hold it, not
        /// necessarily the canonical one.
        /// </summary>
        DeleteRestrictedProcessesFile = DELETE_RESTRICTED_PROCESS,
        [Description("ErrorTextMoveRootFolder")]
        MOVE_ROOT_FOLDER,
        MoveRootDirectory = MOVE_ROOT_FOLDER,
        [Description("ErrorTextMoveTenantFolder")]
        MOVE_TENANT_FOLDER,
        MoveTenantFolder = MOVE_TENANT_FOLDER,
        MoveTenant = MOVE_TENANT_FOLDER,
        [Description("ErrorTextMoveCollection")]
        MOVE_COLLECTION_FOLDER,
        MoveCollectionFolderIntoCollectionStorageFolder = MOVE_COLLECTION_FOLDER,
        CANNOT_MOVE_COLLECTION = MOVE_COLLECTION_FOLDER,
        [Description("ErrorTextModifyNotSyncedFolder")]
        MODIFY_NOT_SYNCED_FOLDER,
        CannotModifyNotSyncedFolder = MODIFY_NOT_SYNCED_FOLDER,
        /// <summary>
        /// CreateSynced shares the value of MODIFY_NOT_SYNCED_FOLDER, not of
        /// CREATE_IN_TENANT_FOLDER.
        /// </summary>
        CreateSynced = MODIFY_NOT_SYNCED_FOLDER,
        [Description("ErrorTextChangeAttributesTenantFolder")]
        CHANGE_ATTRIBUTES_TENANT_FOLDER,
        SetFileAttributesWithinTenant = CHANGE_ATTRIBUTES_TENANT_FOLDER,
        [Description("ErrorTextChangeAttributesCollection")]
        CHANGE_ATTRIBUTES_COLLECTION_FOLDER,
        SetFileAttributesWithinCollection = CHANGE_ATTRIBUTES_COLLECTION_FOLDER,
        [Description("ErrorTextDeleteVersionFile")]
        DELETE_VERSION_FILE,
        DeleteVersionedFile = DELETE_VERSION_FILE,
        DeleteIndirectVersion = DELETE_VERSION_FILE,
        [Description("ErrorTextMoveDocumentToOtherTenant")]
        MOVE_BETWEEN_TENANTS,
        MoveBetweenTenantFolders = MOVE_BETWEEN_TENANTS,
        [Description("ErrorTextMoveVersionFile")]
        MOVE_VERSION_FILE,
        MoveVersionedFile = MOVE_VERSION_FILE,
        [Description("ErrorTextCloudViewReplaceDocument")]
        CLOUD_VIEW_REPLACE_DOCUMENT,
        ReplaceCloudDocument = CLOUD_VIEW_REPLACE_DOCUMENT,
        /// <summary>
        /// MOVED_ITEM_BEING_DOWNLOADED maps to the cloud-view replace message.
        /// </summary>
        MOVED_ITEM_BEING_DOWNLOADED = CLOUD_VIEW_REPLACE_DOCUMENT,
        [Description("ErrorTextFolderWithSameNameExists")]
        FOLDER_WITH_SAME_NAME_EXISTS,
        CreateDirectoryWithExistingName = FOLDER_WITH_SAME_NAME_EXISTS,
        [Description("ErrorTextMoveSharedFolder")]
        MOVE_SHARED_FOLDER,
        CannotMoveSharedFolder = MOVE_SHARED_FOLDER,
        CANNOT_MOVE_TOP_SHARED_FOLDERS = MOVE_SHARED_FOLDER,
        [Description("ErrorTextRenameSharedFolder")]
        RENAME_SHARED_FOLDER,
        CannotRenameSharedFolder = RENAME_SHARED_FOLDER,
        SHARED_FOLDER_RENAME = RENAME_SHARED_FOLDER
    }
}
