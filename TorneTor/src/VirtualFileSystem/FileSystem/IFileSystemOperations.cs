using System;
using System.Collections.Generic;
using System.IO;
using TorneTor.CommunicationService.Model;

namespace TorneTor.VirtualFileSystem.FileSystem
{
    using DokanNet;

    /// <summary>
    /// Backend and cache operations behind the virtual drive. Status-returning methods report
    /// failure as NtStatus instead of throwing.
    /// </summary>
    public interface IFileSystemOperations
    {
        /// <summary>
        /// Main search method used to locate an element, if it could exist in the cloud.
        /// This will first check for a parent to exist, because it would not make sense to fetch from the cloud, otherwise.
        /// Second, it tries to find the element in cache. If it fails, we ask the API for it.
        /// The API returns any newly found element in cache as well.
        /// </summary>
        /// <param name="fileName">Path relative to mount point. This is the path to the element to find.</param>
        /// <param name="parent">Item representing the parent of the element we are trying to find. The elements in the cloud are identified by an id and an tenant.
        /// Those IDs actually live on the client. In order to know the Ids for the element leaf name we are trying to resolve, we need the ID for the parent.</param>
        /// <param name="info">General information about the user context.</param>
        /// <returns>An element if it exists on the client.</returns>
        IFileSystemElement GetBackendElement(string fileName, IFileSystemElement parent, IDokanFileInfo info);

        /// <summary>
        /// Can yield several elements for one file name under the same parent.
        /// </summary>
        IEnumerable<IFileSystemElement> GetBackendElementByFilename(string fileName, IFileSystemElement parent, IDokanFileInfo info);

        /// <summary>
        /// Retrieves the list of an element.
        /// </summary>
        /// <param name="fileName">Parent folder.</param>
        /// <param name="parent">The parent elements of which we want to find the children.</param>
        /// <returns>A list of elements that start with the path of parent.</returns>
        IList<IFileSystemElement> GetChildren(string fileName, IFileSystemElement parent);

        /// <summary>
        /// Same as GetChildren, limited to children matching searchPattern.
        /// </summary>
        IList<IFileSystemElement> GetChildren(string fileName, string searchPattern, IFileSystemElement parent);

        /// <summary>
        /// Verifies whether element has any children.
        /// </summary>
        /// <param name="fileName">Element's path.</param>
        /// <param name="parent">The element.</param>
        /// <returns><value>true</value> if element has any children, <value>false</value> otherwise.</returns>
        bool HasChildren(string fileName, IFileSystemElement parent);

        /// <summary>
        /// Depening on <paramref name="fileName"/> creates in cache either a directory or document.
        /// </summary>
        /// <param name="fileName">The absolute path to the element that needs to be created in the cache.
        /// Its depth in the folder hierarchy determines whether a tenant or a document has to be created.
        /// If a tenant is created, only the root file name is known by the client needs to be synced with the back end.
        /// Otherwise the backend knows the related tenant id as well and the cache needs to be extended.</param>
        /// <param name="document">The element created in cache.</param>
        NtStatus CreateDocument(string fileName, out IFileSystemElement document);

        /// <summary>
        /// Counterpart to CreateDocument for folders, returning the created element through
        /// directory.
        /// </summary>
        NtStatus CreateDirectory(string fileName, out IFileSystemElement directory);

        /// <summary>
        /// Deletes an element from cache of the file system.
        /// </summary>
        /// <param name="fileName">Name of the element to delete.</param>
        /// <returns>The status of the deletion in cache.</returns>
        NtStatus Delete(string fileName);


        /// <summary>
        /// replace says whether an existing element at dstPath may be overwritten.
        /// </summary>
        NtStatus Move(string srcPath, string dstPath, bool replace);

        /// <summary>
        /// Called once content of element has been written, so the backend can pick up the change.
        /// </summary>
        void HandleFileWritten(IFileSystemElement element);

        /// <summary>
        /// A null time leaves that timestamp unchanged.
        /// </summary>
        NtStatus SetFileTime(IFileSystemElement element, DateTime? creationTime, DateTime? lastWriteTime, DateTime? lastAccessTime);

        /// <summary>
        /// Opens the stream that serves an element's content. It may throw FileNotFoundException,
        /// or an IOException carrying a sharing violation, both of which the adapter maps to a
        /// status.
        /// </summary>
        FileStream OpenStream(string fileName, IFileSystemElement element, FileShare share, FileMode mode, System.IO.FileAccess fileAccess, FileOptions fileOptions);
    }
}
