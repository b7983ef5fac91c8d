/*
 * Raises OnBaseDirDeleted when the watched directory is removed, by watching its parent with the
 * directory's own name as the filter. Start can be called again, because it first disposes any
 * earlier watcher.
 */
using System;
using System.IO;
using log4net;

namespace TorneTor.FileSystem
{
    /// <summary>
    /// Watches the parent of the mount directory and reports when the mount directory itself is
    /// deleted.
    /// </summary>
    public class BaseDirWatcher
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(BaseDirWatcher));

        private FileSystemWatcher watcher;

        public event Action OnBaseDirDeleted;

        public void Start(string baseDir)
        {
            // Start calls Stop first, so a repeated Start never leaves an earlier watcher raising
            // events too.
            Stop();

            var directory = new DirectoryInfo(baseDir);
            // NotifyFilter.DirectoryName leaves out file changes, so only directory events for
            // that one name reach the handler.
            watcher = new FileSystemWatcher(directory.Parent.FullName, directory.Name)
            {
                NotifyFilter = NotifyFilters.DirectoryName
            };
            watcher.Deleted += (sender, e) =>
            {
                logger.InfoFormat("Base directory '{0}' was deleted.", e.FullPath);
                OnBaseDirDeleted?.Invoke();
            };
            watcher.EnableRaisingEvents = true;
        }

        public void Stop()
        {
            watcher?.Dispose();
            watcher = null;
        }
    }
}
