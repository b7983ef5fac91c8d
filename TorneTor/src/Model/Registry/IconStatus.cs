namespace TorneTor.Model.Registry
{
    /// <summary>
    /// Overlay icon state of a registry entry, stored in Registry.IconOverlayStatus as INTEGER.
    /// Names that spell the same state are aliases of one value.
    /// </summary>
    public enum IconStatus
    {
        /// <summary>No overlay.</summary>
        Clean = 0,
        IGNORED = Clean,
        DEFAULT = Clean,
        DISABLED = Clean,
        OVERLAY_CLOUD_OFFLINE = Clean,
        TORNETOR = Clean,
        normalNotOpened = Clean,
        FolderUpToDateNotDownloaded = Clean,

        Unsync = 1,

        SYNCED = 2,
        Synced = SYNCED,
        SUCCESS = SYNCED,

        CONFLICT = 3,
        Conflict = CONFLICT,
        POSSIBLE_CONFLICT = CONFLICT,
        Marked = CONFLICT,

        ERROR = 4,
        Error = ERROR,

        SYNCING = 5,
        Syncing = SYNCING,
        FolderOutOfSync = SYNCING,
        DOWNLOADED = SYNCING,

        /// <summary>A local change waits for its upload (SyncStatusResource's fallback state).</summary>
        CHANGE_PENDING = 6,
        Ignored = CHANGE_PENDING,
        CHANGED = CHANGE_PENDING,
        UPLOAD = CHANGE_PENDING,
        CLOUD_ONLY = CHANGE_PENDING,
        NOT_SYNCED = CHANGE_PENDING,
        CACHED_OFFLINE_LOCKED = CHANGE_PENDING,

        LOST_FOUND = 7
    }
}
