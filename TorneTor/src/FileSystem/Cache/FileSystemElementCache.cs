/*
 * Caches file system lookups in a MemoryCache keyed by lower-cased path. Found elements and misses
 * (a null element) are stored with different sliding expirations. A listing stores the parent
 * together with its children and also adds one entry per child. Adding or removing an entry drops
 * the cached child list of its parent directory, so a stale listing is not served, and adding a
 * found element also clears cached misses recorded for its ancestors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using TorneTor.Common.Config;
using TorneTor.CommunicationService.Model;
using TorneTor.Model.Registry;
using Ninject;

namespace TorneTor.FileSystem.Cache
{
    public class FileSystemElementCache : IFileSystemElementCache, IDisposable
    {
        private readonly MemoryCache cache = new MemoryCache("FileSystemElementCache");

        private readonly TimeSpan? missingElementTimeout =
            TimeSpan.FromMilliseconds(Constants.MisisingElementTimeout);

        private readonly TimeSpan? existingElementTimeout =
            TimeSpan.FromMilliseconds(Constants.ExistingElementTimeout);

        [Inject]
        public FileSystemElementCache()
        {
        }

        /// <summary>
        /// A null result means nothing is cached, while a cached miss comes back as an entry whose
        /// Element is null.
        /// </summary>
        public CachedFileSystemElement GetCachedElement(string path)
        {
            if (path == null)
            {
                return null;
            }

            return cache.Get(path.ToLower()) as CachedFileSystemElement;
        }

        /// <summary>
        /// Re-adds the entry with its element but without Children, which discards the listing and
        /// restarts its sliding expiration.
        /// </summary>
        private void RemoveChildren(string path)
        {
            CachedFileSystemElement cachedFileSystemElement = GetCachedElement(path);
            if (cachedFileSystemElement?.Children != null)
            {
                AddToCache(path, cachedFileSystemElement.Element);
            }
        }

        /// <summary>
        /// Children are cached even when parent is null, but only a non-null parent gets a listing
        /// entry.
        /// </summary>
        public void AddListing(string path, IFileSystemElement parent, IList<IFileSystemElement> children)
        {
            foreach (IFileSystemElement child in children)
            {
                AddToCache(Path.Combine(path, child.FileName), child);
            }

            if (parent != null)
            {
                RemoveParentMisses(path);
                AddToCache(path, parent, children);
            }
        }

        public void AddElement(string path, IFileSystemElement e)
        {
            if (e != null)
            {
                RemoveParentMisses(path);
            }

            // The parent's listing is dropped so it is not served without this element.
            AddToCache(path, e);
            RemoveChildren(Path.GetDirectoryName(path));
        }

        private void AddToCache(string path, IFileSystemElement e, IList<IFileSystemElement> children = null)
        {
            TimeSpan? timeout = GetTimeout(e);
            if (timeout != null)
            {
                cache.Set(path.ToLower(),
                    new CachedFileSystemElement
                    {
                        Element = e,
                        Children = children
                    },
                    new CacheItemPolicy
                    {
                        SlidingExpiration = timeout.Value
                    });
            }
        }

        private TimeSpan? GetTimeout(IFileSystemElement e)
        {
            if (e == null)
            {
                return missingElementTimeout;
            }

            return existingElementTimeout;
        }

        /// <summary>
        /// For a directory, every cached descendant is removed as well, then the entry itself.
        /// </summary>
        public void RemoveElement(string path)
        {
            string p = path.ToLower();
            CacheItem cacheItem = cache.GetCacheItem(p);
            if (cacheItem != null)
            {
                IFileSystemElement e = (cacheItem.Value as CachedFileSystemElement)?.Element;
                if (e != null && e.FileType.IsDirectoryRepresentation())
                {
                    RemoveAllChildPaths(p);
                }

                Invalidate(p);
            }
        }

        private void RemoveAllChildPaths(string path)
        {
            // Appending the separator keeps "/a/bc" from matching when "/a/b" is removed.
            string prefix = path + Path.DirectorySeparatorChar;
            // The keys are copied with ToList before any removal, so the cache is not changed
            // while it is being enumerated.
            foreach (string v in cache.Select(v => v.Key).Where(v => v.StartsWith(prefix)).ToList())
            {
                Invalidate(v);
            }
        }

        /// <summary>
        /// Walks up the ancestors while each is cached as a miss and stops at the first one that is
        /// uncached or found. For example, adding "/a/b/c" while "/a/b" and "/a" are cached misses
        /// invalidates both of them.
        /// </summary>
        public void RemoveParentMisses(string path)
        {
            string parent = Path.GetDirectoryName(path.ToLower());
            // The length test stops the walk at a one-character root such as "/".
            while (parent != null && parent.Length > 1)
            {
                var parentElement = cache.GetCacheItem(parent)?.Value as CachedFileSystemElement;
                if (parentElement == null || parentElement.Element != null)
                {
                    break;
                }

                Invalidate(parent);

                parent = Path.GetDirectoryName(parent);
            }
        }

        private void Invalidate(string currentPath)
        {
            // The parent's listing is dropped only when an entry was actually removed.
            if (cache.Remove(currentPath) != null)
            {
                RemoveChildren(Path.GetDirectoryName(currentPath));
            }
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
                cache.Dispose();
            }
        }
    }
}
