/*
 * Keeps the preview cache under a size limit. DoWork runs at most once per minimum delay: it sums
 * the sizes of every file under the preview data path and, when the total exceeds the limit,
 * deletes files in order of last access time, least recently accessed first. It keeps deleting
 * until the excess plus half the limit has been freed. lastRun is the only state kept between
 * calls.
 */
using TorneTor.Common.Config;
using TorneTor.Utils;
using System;
using System.IO;
using System.Linq;

namespace TorneTor.Service.Cleanup
{
    public class PreviewCleanupService : IServiceComponent
    {

        private readonly long MAX_PREVIEW_CACHE_BYTES = Constants.MaxPreviewCacheSize;
        private readonly TimeSpan MIN_CLEANUP_DELAY = TimeSpan.FromMilliseconds(Constants.MinPreviewCleanupDelay);

        /// <summary>
        /// MinValue makes the first DoWork call always pass the delay check.
        /// </summary>
        private DateTime lastRun = DateTime.MinValue;

        public void DoWork()
        {
            // Avoid constant scanning by enforcing a minimal run - not very importand since this service uses smooth scheduling
            if (DateTime.Now.Subtract(lastRun) < MIN_CLEANUP_DELAY)
            {
                return;
            }

            long totalSizeBytes = CalculatePreviewCacheSize();
            // Example: with a limit of 100 MB and 130 MB on disk, the excess is 30 MB, so the
            // prune target is 30 + 50 = 80 MB, leaving roughly 50 MB.
            long spaceToFreeUpBytes = totalSizeBytes - MAX_PREVIEW_CACHE_BYTES;
            if (spaceToFreeUpBytes > 0)
            {
                // if need to cleanup, free up a little more to achieve more inode locality when writing files again
                PrunePreviewCache(spaceToFreeUpBytes + (MAX_PREVIEW_CACHE_BYTES / 2));
            }

            // Set only after a scan that got past the delay check, so calls that return early do
            // not push the next run back.
            lastRun = DateTime.Now;
        }

        private static void PrunePreviewCache(long spaceToFree)
        {
            long targetSize = spaceToFree;
            foreach (var file in Directory.EnumerateFiles(DataPathUtils.GetPreviewDataPath(), "*", SearchOption.AllDirectories)
                .Select(d => new FileInfo(d)).OrderBy(d => d.LastAccessTime))
            {
                try
                {
                    File.Delete(file.FullName);
                    // Only files that were deleted count toward the target, so failed deletes make
                    // the loop go on to further files.
                    targetSize -= file.Length;
                }
                catch 
                {
                    /* just continue cleanup as good as possible */
                }
                // Checked after every file, including ones whose deletion failed, so pruning stops
                // as soon as enough bytes are gone.
                if (0 >= targetSize)
                {
                    return;
                }
            }
        }

        private static long CalculatePreviewCacheSize()
        {
            try
            {
                return Directory.EnumerateFiles(DataPathUtils.GetPreviewDataPath(), "*", SearchOption.AllDirectories)
                    .Select(d => new FileInfo(d).Length)
                    .Sum();
            }
            catch (Exception)
            {
                // Any error is treated as an empty cache, so nothing is pruned in this round.
                return 0L;
            }
        }

    }
}
