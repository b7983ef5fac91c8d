/*
 * Decides whether a process may open a stream on a file-system element. Existing elements and
 * opens flagged SequentialScan are allowed outright; otherwise the calling process is checked
 * against a set of restricted names. That set starts with two fixed names and gains the preview
 * servers' file names at construction. Per-process verdicts are cached by process id with a
 * ten-second sliding expiry, and the cache is released on Dispose.
 */
using TorneTor.CommunicationService.Model;
using TorneTor.FileSystem.Util;
using TorneTor.VirtualFileSystem.FileSystem;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Caching;

namespace TorneTor.FileSystem
{
    public class CloudViewProcessRestrictor : IProcessRestrictor, IDisposable
    {
        private const string EXPLORER = "explorer";

        private ILog logger = LogManager.GetLogger(typeof(CloudViewProcessRestrictor));

        private readonly MemoryCache procIdCache = new MemoryCache("CloudViewProcessRestrictor");

        private readonly ISet<string> restrictedProcessNames = new HashSet<string> {"dllhost", "searchprotocolhost"};

        public CloudViewProcessRestrictor()
        {
            restrictedProcessNames.UnionWith(PreviewHandlerUtils.GetPreviewServersFullPaths().Select(p => Path.GetFileNameWithoutExtension(p)));
            logger.DebugFormat("Restricting stream access for: {0}.", string.Join(", ", restrictedProcessNames));
        }

        public bool IsAllowedToOpenStream(int processId, FileOptions options, IFileSystemElement element)
        {
            // Short-circuit order means the process lookup runs only for a nonexistent element
            // opened without SequentialScan.
            return element.Exists || IsCopyOperration(options) || !IsRestrictedFromOpeningRemoteDocuments(processId);
        }

        private bool IsRestrictedFromOpeningRemoteDocuments(int processId)
        {
            // Both true and false verdicts are cached, so a hit returns either one without
            // querying the process.
            if (procIdCache.Get(processId.ToString()) is bool isNegativeCached)
                return isNegativeCached;

            using (var process = Process.GetProcessById(processId))
            {
                if (process == null)
                    return false;
                var restricted = IsRestrictedProcess(process);
                if (!restricted)
                    logger.DebugFormat("Granting file access to process '{0}' ({1}).", processId, process.ProcessName);
                // With sliding expiry, each read of the entry pushes its removal another ten
                // seconds out.
                procIdCache.Add(new CacheItem(processId.ToString(), restricted), new CacheItemPolicy {SlidingExpiration = TimeSpan.FromSeconds(10) });
                return restricted;
            }
        }

        private bool IsRestrictedProcess(Process process)
        {
            // Lowercasing lets names match the lowercase set entries; explorer is restricted
            // whether or not it has a window.
            var processName = process.ProcessName.ToLower();
            if(processName == EXPLORER)
            {
                return true;
            }

            // A listed process is restricted only when it has no main window, so for example a
            // windowed dllhost is allowed.
            return restrictedProcessNames.Contains(processName) && process.MainWindowHandle == IntPtr.Zero;
        }

        private static bool IsCopyOperration(FileOptions options)
        {
            // Any open carrying the SequentialScan flag is treated as a copy.
            return options.HasFlag(FileOptions.SequentialScan);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                procIdCache.Dispose();
            }
        }
    }
}
