using System.IO;
using TorneTor.CommunicationService.Model;

namespace TorneTor.VirtualFileSystem.FileSystem
{
    /// <summary>
    /// Per-handle state kept in IDokanFileInfo.Context from CreateFile until CloseFile.
    /// </summary>
    public class FileSystemContext
    {
        public IFileSystemElement Element { get; set; }

        public FileStream FileStream { get; set; }

        public FileShare Share { get; set; }

        public DokanNet.FileAccess Access { get; set; }

        /// <summary>
        /// Set once content was written through this handle, so closing it hands the element to
        /// IFileSystemOperations.HandleFileWritten.
        /// </summary>
        public bool Written { get; set; }
    }
}
