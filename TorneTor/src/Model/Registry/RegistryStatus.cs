using System;

namespace TorneTor.Model.Registry
{
    /// <summary>
    /// Status flags of a registry entry, stored in Registry.Status as INTEGER (SQLite's 64 bits).
    /// The lower 16 bits hold states that leave an entry eligible for upload; every bit in bits 16
    /// to 31 (running states and errors) keeps it out of LoadEntryIdsToSync (mask 0xFFFF0000); the
    /// bits from 32 on are states of their own that leave it eligible too. Names that spell the
    /// same meaning are aliases of one value; a meaning of its own has a member of its own.
    /// </summary>
    [Flags]
    public enum RegistryStatus : long
    {
        NONE = 0,
        None = NONE,
        OK = NONE,
        NORMAL = NONE,
        normal = NONE,
        NO_STATE = NONE,
        UNKNOWN = NONE,
        PENDING = NONE,

        /// <summary>Set on every document by DB update V5, cleared once its metadata is fetched.</summary>
        EXISTS_IN_BACKEND = 0x1,

        /// <summary>The user confirmed uploading a changed document (V5: old SyncConfirmed 1).</summary>
        SYNC_CONFIRMED = 0x2,
        BackendSyncConfirmed = SYNC_CONFIRMED,
        KEPT = SYNC_CONFIRMED,
        UPLOAD_CONFIRMED = SYNC_CONFIRMED,

        /// <summary>Marked for local removal (DeleteCollection, V10 LocalDelete).</summary>
        Deleted = 0x4,
        MARK_DELETE = Deleted,
        REGISTRY_DELETED = Deleted,
        LOST = Deleted,

        /// <summary>V5: old SyncConfirmed 3; cleared when local changes are reverted.</summary>
        POSSIBLE_CONFLICT = 0x8,
        SKIP_UPLOAD = POSSIBLE_CONFLICT,

        IS_OWNER = 0x10,
        CLOUD_VIEW_V5_OWNER = IS_OWNER,
        DRAFT = IS_OWNER,

        ARCHIVED = 0x20,
        Archived = ARCHIVED,
        archived = ARCHIVED,
        Archive = ARCHIVED,
        ARCHIVE = ARCHIVED,
        REMOTE_COLLECTION_ARCHIVED = ARCHIVED,
        RejectedInCollection = ARCHIVED,
        InRejectedCollection = ARCHIVED,

        /// <summary>The document carries the "create-new-version" lock.</summary>
        DOCUMENT_LOCKED = 0x40,
        LOCKED = DOCUMENT_LOCKED,
        Locked = DOCUMENT_LOCKED,
        CLOUD_VIEW_V5_LOCKED = DOCUMENT_LOCKED,
        LOCKED_NEW_VERSION_REQUIRED = DOCUMENT_LOCKED,
        VAULT = DOCUMENT_LOCKED,
        RoleForFolderReaderAndOthers = DOCUMENT_LOCKED,

        /// <summary>The lock is held by the entry's own user.</summary>
        DOCUMENT_LOCK_BY_YOU = 0x80,
        CLOUD_VIEW_V5_LOCKED_SELF = DOCUMENT_LOCK_BY_YOU,
        LOCKED_BY_SELF = DOCUMENT_LOCK_BY_YOU,
        LOCK_OWNED = DOCUMENT_LOCK_BY_YOU,
        VAULTOWNER = DOCUMENT_LOCK_BY_YOU,
        UNLOCK = DOCUMENT_LOCK_BY_YOU,
        RolegForFolderWriter = DOCUMENT_LOCK_BY_YOU,

        /// <summary>A container whose children can be fetched from the server.</summary>
        IS_FOLDER = 0x100,
        UBER_COLLECTION = IS_FOLDER,
        cloud = IS_FOLDER,

        /// <summary>Waits for its initial sync (LoadEntryIdsForInitialSync).</summary>
        NEW_REMOTE = 0x200,
        PendingInitialSync = NEW_REMOTE,
        INITIALSYNCNEEDED = NEW_REMOTE,
        SYNC_INVESTIGATED = NEW_REMOTE,
        SYNCED_FOLDER_NOT_SCANNED = NEW_REMOTE,

        /// <summary>
        /// Set by the cloud view's background fetcher on collections and on the subfolders of a
        /// fetched folder; cleared from a folder once its content was fetched.
        /// </summary>
        RECENT_FOLDER_CONTENT_LOADED = 0x400,

        /// <summary>The local copy is being removed (RemoveLocalCopyByPrefix, "Remove local copy").</summary>
        SYNCED_CLEAR = 0x800,
        ONLY_LOCAL = SYNCED_CLEAR,
        UNSYNC_FOLDER = SYNCED_CLEAR,
        SYNCED_DOCUMENT = SYNCED_CLEAR,
        ShouldDelete = SYNCED_CLEAR,

        /// <summary>A synced root: a folder, collection or tenant whose content is kept locally.</summary>
        SYNCED = 0x1000,
        Synced = SYNCED,
        SYNCED_FOLDER_ROOT = SYNCED,
        FOLDERSYNCED = SYNCED,
        SYNC_COLLECTION = SYNCED,
        syncable = SYNCED,
        ShouldSync = SYNCED,
        CloudViewActive = SYNCED,
        CLOUD_VIEW_INITIALIZED = SYNCED,
        PROCESSING = SYNCED,
        RoleForCollectionSelf = SYNCED,

        SHARED = 0x2000,
        shared = SHARED,
        IS_SHARED = SHARED,
        External = SHARED,
        NoLongerVisible = SHARED,

        /// <summary>Known from the backend only: the content is not downloaded.</summary>
        REMOTE = 0x4000,
        CLOUD_ONLY = REMOTE,
        CLOUD = REMOTE,
        DocumentCloud = REMOTE,
        CloudWithoutOriginal = REMOTE,
        NoHashValue = REMOTE,
        LOCAL_SYNC_FOLDER = REMOTE,
        DOWNLOAD = REMOTE,
        DOWNLOADED = REMOTE,
        DELAYED_DOWNLOAD = REMOTE,
        NOT_AVAILABLE = REMOTE,
        OUTDATED = REMOTE,
        UPDATE_CHECKSUM = REMOTE,
        HAS_COLLABORATION = REMOTE,
        PendingUpdate = REMOTE,

        /// <summary>A deletion that also removes the item in the backend.</summary>
        ERASING = 0x8000,
        IsMountpoint = ERASING,
        DELETED_AT_BACKEND = ERASING,

        // Upper 16 bits: the entry is not picked up for upload while any of these is set.

        /// <summary>V5: old RunningState -100.</summary>
        RUNNING = 0x10000,
        UPLOADING = RUNNING,
        IN_PROCESS = RUNNING,

        /// <summary>V5: old RunningState -101.</summary>
        DOWNLOADING = 0x20000,
        DownloadPending = DOWNLOADING,

        IS_WRITING = 0x40000,
        OPEN_FILE = IS_WRITING,

        REMOVE_CLONE = 0x80000,

        /// <summary>V5: old RunningState -400. A permanent upload error.</summary>
        ERROR = 0x100000,

        /// <summary>V5: old RunningState -401.</summary>
        PermissionDenied = 0x200000,

        MaxReached = 0x400000,
        MaxDepthReached = 0x800000,
        ErrorCollectionMustBeEmpty = 0x1000000,

        IGNORED_COLLECTION_DELETE = 0x2000000,

        /// <summary>The folder's icon state has to be recomputed.</summary>
        FOLDER_OUTDATED = 0x4000000,

        /// <summary>All error flags; clearing them lets the entry sync again.</summary>
        UP_SYNC_BLOCKED = ERROR | PermissionDenied | MaxReached | MaxDepthReached | ErrorCollectionMustBeEmpty,

        // From bit 32 on: meanings of their own that leave the entry eligible for upload.

        /// <summary>An entry still to be registered; an in-place rename of it skips the synced-path check.</summary>
        PendingRegistration = 0x100000000,

        /// <summary>Set on all entries of a user who logged out.</summary>
        USER_LOGGED_OUT = 0x200000000,

        /// <summary>The user removed the document's lock (LockResource.Unlock).</summary>
        DOCUMENT_UNLOCKED = 0x400000000,

        RegisteredInCloudView = 0x800000000,

        /// <summary>Set on a cloud view folder whose content the pruner removed.</summary>
        CloudViewPopulated = 0x1000000000,

        FOLDER_CONTENT_NOT_LOADED = 0x2000000000,

        /// <summary>The virtual transfer of a skipped upload was cancelled.</summary>
        VIRTUAL_CANCELLED = 0x4000000000,

        /// <summary>The user may remove another user's lock of the document.</summary>
        LOCKADMIN = 0x8000000000,

        /// <summary>A collection that is not synced; cleared when no-sync mode starts.</summary>
        NotSynced = 0x10000000000,

        ContentSynced = 0x20000000000,

        HasBeenSynced = 0x40000000000,

        /// <summary>The entry's file system icons are disabled.</summary>
        FILE_SYSTEM_ICONS_DISABLED = 0x80000000000,

        FILE_WRITEABLE = 0x100000000000,

        SHARED_COLLECTION_MARKED_AS_DELETED = 0x200000000000,

        /// <summary>A tenant the user was newly assigned to; cleared once a folder shared there is created.</summary>
        TENANT_NEW = 0x400000000000
    }
}
