/*
 * Numbers the context menu actions; each alias names the same value as the member just before it,
 * so both names mean one action.
 */
namespace TorneTor.CommunicationService.Model
{
    /// <summary>
    /// Context menu actions; they cross the pipe as int. The names the menu entries use are
    /// aliases of the same values.
    /// </summary>
    public enum ContextMenuActionType
    {
        /// <summary>
        /// Values are implicit and counted from zero, so inserting or reordering a member shifts
        /// every later number the other side reads.
        /// </summary>
        SHOW_CMD_LINKS,
        /// <summary>
        /// An alias takes the preceding value and the next plain member continues from it:
        /// CREATE_LINK_DIALOG and LINK are 1, DELETE is 2.
        /// </summary>
        WEBAPP = SHOW_CMD_LINKS,
        CREATE_LINK_DIALOG,
        LINK = CREATE_LINK_DIALOG,
        DELETE,
        SET_SYNCHRONIZED,
        RETRY = SET_SYNCHRONIZED,
        REVERT_CHANGES,
        REVERT = REVERT_CHANGES,
        CONFIRM_CHANGE,
        SYNC_CHANGES = CONFIRM_CHANGE,
        UNSYNC_COLLECTION,
        REMOVE_FROM_COLLECTION,
        UNLOCK_DOCUMENT,
        UNLOCK = UNLOCK_DOCUMENT,
        LOCK_DOCUMENT,
        LOCK = LOCK_DOCUMENT,
        LOCK_AND_OPEN,
        REMOVE_LOCAL_COPY,
        MAKE_AVAILABLE_OFFLINE,
        MAKE_FILE_OFFLINE_AVAILABLE = MAKE_AVAILABLE_OFFLINE,
        SYNC_COLLECTION,
        SYNCED_COLLECTION = SYNC_COLLECTION,
        OPEN_SETTINGS,
        SETTINGS = OPEN_SETTINGS,
        SYNC_FOLDER,
        UNSYNC_FOLDER,
        REPAIR,
        EMPTY_LOST_FOUND,
        OPEN_SEARCH,
        SEARCH = OPEN_SEARCH,
        ADD_TO_COLLECTION_OR_FOLDER,
        ADD_TO_COLLECTION = ADD_TO_COLLECTION_OR_FOLDER,
        OPEN,
        REPAIR_FOLDERNAMES,
        REPAIR_FOLDER_NAME = REPAIR_FOLDERNAMES
    }
}
