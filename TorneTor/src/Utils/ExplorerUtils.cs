using TorneTor.Common.Native;
using System.Diagnostics;
using System.IO;

namespace TorneTor.Utils
{
    /// <summary>
    /// Tells Explorer about changes in the sync folder so it redraws them. Callers pass registry
    /// paths, which are relative to the sync folder ("\tenant\doc.txt"), or full paths in it;
    /// Explorer is always told the full path. A move is told as a rename, as the shell does.
    /// </summary>
    public static class ExplorerUtils
    {
        public static void NotifyDirectoryCreated(string path)
        {
            NativeExplorerApiInteraction.CreateDirectory(ToExplorerPath(path));
        }

        public static void NotifyDirectoryRemoved(string path)
        {
            NativeExplorerApiInteraction.RemoveDirectory(ToExplorerPath(path));
        }

        public static void NotifyDirectoryRenamed(string oldPath, string newPath)
        {
            NativeExplorerApiInteraction.RenameDirectory(ToExplorerPath(oldPath), ToExplorerPath(newPath));
        }

        public static void NotifyDirectoryMoved(string oldPath, string newPath)
        {
            NativeExplorerApiInteraction.RenameDirectory(ToExplorerPath(oldPath), ToExplorerPath(newPath));
        }

        public static void NotifyDirectoryContentUpdated(string path)
        {
            NativeExplorerApiInteraction.UpdateDirectoryContent(ToExplorerPath(path));
        }

        public static void NotifyFileCreated(string path)
        {
            NativeExplorerApiInteraction.CreateFile(ToExplorerPath(path));
        }

        public static void NotifyFileRemoved(string path)
        {
            NativeExplorerApiInteraction.RemoveFile(ToExplorerPath(path));
        }

        public static void NotifyFileRenamed(string oldPath, string newPath)
        {
            NativeExplorerApiInteraction.RenameFile(ToExplorerPath(oldPath), ToExplorerPath(newPath));
        }

        public static void NotifyFileMoved(string oldPath, string newPath)
        {
            NativeExplorerApiInteraction.RenameFile(ToExplorerPath(oldPath), ToExplorerPath(newPath));
        }

        /// <summary>
        /// Makes Explorer redraw the item, e.g. its overlay icon.
        /// </summary>
        public static void NotifyItemUpdated(string path)
        {
            NativeExplorerApiInteraction.UpdateItem(ToExplorerPath(path));
        }

        public static void OpenInExplorer(string path)
        {
            Process.Start("explorer.exe", "\"" + ToExplorerPath(path) + "\"");
        }

        /// <summary>
        /// A full path names a drive, a share or (off Windows) the root; a registry path starts
        /// with one separator.
        /// </summary>
        private static string ToExplorerPath(string path)
        {
            if (Path.IsPathRooted(path) && !(path.StartsWith(@"\") && !path.StartsWith(@"\\")))
            {
                return path;
            }
            return DataPathUtils.GetVfsPath(path);
        }
    }
}
