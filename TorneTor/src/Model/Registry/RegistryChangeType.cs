using System;

namespace TorneTor.Model.Registry
{
    /// <summary>
    /// Pending changes of a registry entry, stored in Registry.ChangeType as INTEGER; 0 means no
    /// change. Names that spell the same change are aliases of one value.
    /// </summary>
    [Flags]
    public enum RegistryChangeType
    {
        NONE = 0,
        Idle = NONE,
        NoChange = NONE,
        NOTHING = NONE,
        OK = NONE,

        /// <summary>Created locally, not yet in the backend.</summary>
        NEW = 0x1,
        CREATION = NEW,
        CREATED = NEW,
        Created = NEW,
        ADDED = NEW,
        ADD = NEW,
        MANUALLY_CREATED = NEW,
        USER_STATE = NEW,

        /// <summary>The content was changed locally.</summary>
        CHANGED = 0x2,
        UPDATED = CHANGED,
        CONTENT = CHANGED,
        Modification = CHANGED,
        LOCAL = CHANGED,
        Add = CHANGED,
        UPLOAD = CHANGED,
        Replacing = CHANGED,
        REMOVED_BOTH = CHANGED,
        RemovedOnlineAndLocally = CHANGED,
        TENANT_METADATA = CHANGED,

        RENAMED = 0x4,
        Rename = RENAMED,

        MOVED = 0x8,
        Move = MOVED,
        MOVE = MOVED,
        UPDATE = MOVED,
        DOCUMENT_MOVED_LOCALLY = MOVED,

        DELETED = 0x10,
        DELETION = DELETED,
        DELETE = DELETED,
        Delete = DELETED,
        Deleted = DELETED,
        DOCUMENT_DELETED_LOCALLY = DELETED,
        REMOVED = DELETED,
        ADMIN_DELETED = DELETED,

        /// <summary>A new version was uploaded; cleared with CREATED after an upload.</summary>
        VERSIONED = 0x20,

        /// <summary>The content changed in the backend.</summary>
        DOWNLOAD = 0x40,
        REMOTE_CONTENT_UPDATED = DOWNLOAD,
        QUEUED = DOWNLOAD,

        /// <summary>The path changed in the backend.</summary>
        PATHMOVE = 0x80,
        REMOTE_PATH = PATHMOVE,

        /// <summary>Changes made on this machine that still have to reach the backend.</summary>
        OTHER = RENAMED | MOVED | DELETED,
        LocalOrigin = NEW | CHANGED | OTHER
    }
}
