/*
 * Decides per process whether a document's data stream may be opened, given the open options.
 */
using System.IO;
using TorneTor.CommunicationService.Model;

namespace TorneTor.VirtualFileSystem.FileSystem
{
    public interface IProcessRestrictor
    {
        bool IsAllowedToOpenStream(int processId, FileOptions options, IFileSystemElement element);
    }
}
