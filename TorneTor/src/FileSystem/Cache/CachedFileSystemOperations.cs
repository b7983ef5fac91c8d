/*
 * Wraps another IFileSystemOperations and answers element lookups and directory listings from an
 * IFileSystemElementCache where it can, passing every other call through to the wrapped target.
 * Lookups and unfiltered listings that miss the cache are fetched from the target and then stored.
 * Create, delete and move calls keep the cache in step with the target: creates add the new
 * element after the target call, while deletes and moves evict paths before it. Filtered listings
 * are answered from a cached child list when one exists, but results fetched from the target are
 * not stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorneTor.CommunicationService.Model;
using TorneTor.VirtualFileSystem.FileSystem;
using DokanNet;

namespace TorneTor.FileSystem.Cache {
    public class CachedFileSystemOperations : IFileSystemOperations {
        private readonly IFileSystemOperations target;
        private readonly IFileSystemElementCache cache;

        /// <summary>
        /// Create a new cached file system wrapper around a passed on target
        /// </summary>
        /// <param name="target">the original file system to make cached</param>
        public CachedFileSystemOperations(IFileSystemOperations target, IFileSystemElementCache cache) {
            this.target = target;
            this.cache = cache;
        }

        /// <summary>
        /// The element the target returned is cached under fileName whatever status the target
        /// reports, and that status is passed back unchanged.
        /// </summary>
        public NtStatus CreateDirectory(string fileName, out IFileSystemElement directory) {
            var createDirectory = target.CreateDirectory(fileName, out directory);
            cache.AddElement(fileName, directory);
            return createDirectory;
        }

        public NtStatus CreateDocument(string fileName, out IFileSystemElement document) {
            var createDocument = target.CreateDocument(fileName, out document);
            cache.AddElement(fileName, document);
            return createDocument;
        }

        /// <summary>
        /// The entry is evicted before the target deletes the item, so later lookups for this path
        /// go back to the target.
        /// </summary>
        public NtStatus Delete(string fileName) {
            cache.RemoveElement(fileName);
            return target.Delete(fileName);
        }

        /// <summary>
        /// A cache hit returns the stored element without calling the target. On a miss, the parent
        /// is resolved through GetParent, so a cached parent can be handed to the target when none
        /// was passed in.
        /// </summary>
        public IFileSystemElement GetBackendElement(string fileName, IFileSystemElement parent, IDokanFileInfo info) {
            var cachedElement = cache.GetCachedElement(fileName);
            if (cachedElement != null) {
                return cachedElement.Element;
            }

            var backendElement = target.GetBackendElement(fileName, GetParent(fileName, parent), info);
            cache.AddElement(fileName, backendElement);
            return backendElement;
        }

        /// <summary>
        /// Passed straight through to the target, without the cache and without resolving the
        /// parent.
        /// </summary>
        public IEnumerable<IFileSystemElement> GetBackendElementByFilename(string fileName, IFileSystemElement parent, IDokanFileInfo info) {
            return target.GetBackendElementByFilename(fileName, parent, info);
        }

        public IList<IFileSystemElement> GetChildren(string fileName, IFileSystemElement parent) {
            var cachedElement = cache.GetCachedElement(fileName);
            if (cachedElement?.Children != null) {
                return cachedElement.Children;
            }

            // When no parent is passed, the cached element for this path, if one exists, is used
            // as the parent for the target call. The listing is then stored so the next call for
            // this path is a cache hit.
            var children = target.GetChildren(fileName, parent ?? cachedElement?.Element);
            cache.AddListing(fileName, cachedElement?.Element, children);
            return children;
        }

        public IList<IFileSystemElement> GetChildren(string fileName, string searchPattern, IFileSystemElement parent) {
            var cachedElement = cache.GetCachedElement(fileName);
            var elements = cachedElement?.Children;
            if (elements != null) {
                // The cached children are filtered with Dokan wildcard matching, ignoring case.
                // For example, the pattern "*.txt" keeps "A.TXT" and drops "b.log".
                return elements.Where(c => DokanHelper.DokanIsNameInExpression(searchPattern, c.FileName, true)).ToList();
            }

            // A filtered listing from the target is returned without being cached, so only
            // unfiltered GetChildren calls fill the child cache.
            return target.GetChildren(fileName, searchPattern, parent);
        }

        public void HandleFileWritten(IFileSystemElement element) {
            target.HandleFileWritten(element);
        }

        public bool HasChildren(string fileName, IFileSystemElement parent) {
            return target.HasChildren(fileName, GetParent(fileName, parent));
        }

        /// <summary>
        /// Both the source and the destination paths are evicted before the move, because either
        /// cached entry could be stale once the target has moved or replaced the items.
        /// </summary>
        public NtStatus Move(string srcPath, string dstPath, bool replace) {
            cache.RemoveElement(srcPath);
            cache.RemoveElement(dstPath);
            return target.Move(srcPath, dstPath, replace);
        }

        public FileStream OpenStream(string fileName, IFileSystemElement element, FileShare share, FileMode mode, System.IO.FileAccess fileAccess, FileOptions fileOptions) {
            return target.OpenStream(fileName, element, share, mode, fileAccess, fileOptions);
        }

        /// <summary>
        /// If parent is passed on, we assume it to be correct. If the parent is null, we need to look at the cache first for the parent, to
        /// avoid unnecessary parent fetching.
        /// </summary>
        private IFileSystemElement GetParent(string fileName, IFileSystemElement parent) {
            var parentElement = parent;
            if (parent == null) {
                // For example, "\docs\a.txt" yields "\docs", which is then looked up in the cache.
                var parentFilename = System.IO.Path.GetDirectoryName(fileName);
                var cachedParent = cache.GetCachedElement(parentFilename);
                // A parent that is not cached is not fetched here. Null is returned, and the
                // target has to resolve the parent itself.
                if (cachedParent == null) {
                    return null;
                }

                parentElement = cachedParent.Element;
            }

            return parentElement;
        }

        public NtStatus SetFileTime(IFileSystemElement element, DateTime? creationTime, DateTime? lastWriteTime, DateTime? lastAccessTime) {
            return target.SetFileTime(element, creationTime, lastWriteTime, lastAccessTime);
        }
    }
}
