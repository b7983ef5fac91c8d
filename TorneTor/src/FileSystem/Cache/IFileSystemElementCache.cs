/*
 * Contract for a cache of file-system elements keyed by path. It is filled with single elements,
 * or with a parent and its listed children, and read back as CachedFileSystemElement.
 */
using TorneTor.CommunicationService.Model;
using System.Runtime.Caching;
using System.Collections.Generic;

namespace TorneTor.FileSystem.Cache
{
    /*
     * All methods need to be thread safe
     */
    public interface IFileSystemElementCache
    {
        CachedFileSystemElement GetCachedElement(string path);
        void AddElement(string path, IFileSystemElement e);
        void AddListing(string basepath, IFileSystemElement parent, IList<IFileSystemElement> elements);
        void RemoveElement(string path);
    }
}
