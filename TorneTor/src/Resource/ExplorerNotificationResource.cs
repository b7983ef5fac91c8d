using TorneTor.Utils;

namespace TorneTor.Resource
{
    /// <summary>
    /// Tells Explorer that a directory became synced or unsynced, so it redraws the directory's
    /// overlay and the overlays of its content.
    /// </summary>
    public class ExplorerNotificationResource
    {
        public void NotifyDirectorySynced(string path)
        {
            ExplorerUtils.NotifyItemUpdated(path);
            ExplorerUtils.NotifyDirectoryContentUpdated(path);
        }

        public void NotifyDirectoryUnsynced(string path)
        {
            ExplorerUtils.NotifyItemUpdated(path);
            ExplorerUtils.NotifyDirectoryContentUpdated(path);
        }
    }
}
