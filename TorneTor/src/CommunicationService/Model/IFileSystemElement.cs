using System;
using System.IO;
using TorneTor.Model.Registry;

namespace TorneTor.CommunicationService.Model
{
    /// <summary>
    /// Representation of a cataloged entity in cache managed by the filesystem.
    /// </summary>
    public interface IFileSystemElement
    {
        /// <summary>
        /// The name of the file AS the backend knows it and as such what we resolve against.
        /// The file name cannot easily change when doing conflict resolution.
        /// </summary>
        string FileName { get; }

        /// <summary>
        /// Categorizes the file represented by this instance.
        /// </summary>
        RegistryType FileType { get; }

        /// <summary>
        /// The unique id of this element.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Indicates attributes of the file in the VirtualFileSystem.
        /// </summary>
        FileAttributes Attributes { get; }

        /// <summary>
        /// The size of the document.
        /// </summary>
        long Size { get; }

        /// <summary>
        /// Indicates whether the file exists in the file system.
        /// </summary>
        bool Exists { get; }

        /// <summary>
        /// Location of the local file holding the document's content.
        /// </summary>
        string DataFilePath { get; set; }

        /// <summary>
        /// Null when the timestamp is unknown.
        /// </summary>
        DateTime? CreationTime { get; }
        DateTime? LastAccessTime { get; }
        DateTime? LastWriteTime { get; }
    }
}
