/*
 * Builds file-system instances for mounting by combining the caller's name, mount path, data path
 * and logger with the injected operations, process restrictor, desktop.ini and denied-action
 * resources.
 */
using DokanNet.Logging;
using Ninject;
using TorneTor.VirtualFileSystem.FileSystem;

namespace TorneTor.FileSystem
{
    public class FileSystemFactory
    {
        private readonly IFileSystemOperations fileSystemOperations;
        private readonly IProcessRestrictor processRestrictor;
        private readonly IDeniedActionResource deniedActionResource;
        private readonly IDesktopIniResource desktopIniResource;

        [Inject]
        public FileSystemFactory(IFileSystemOperations fileSystemOperations,
            IProcessRestrictor processRestrictor,
            IDeniedActionResource deniedActionResource,
            IDesktopIniResource desktopIniResource)
        {
            this.fileSystemOperations = fileSystemOperations;
            this.processRestrictor = processRestrictor;
            this.deniedActionResource = deniedActionResource;
            this.desktopIniResource = desktopIniResource;
        }

        /// <summary>
        /// Each call returns a new file system, but all instances share the same injected
        /// collaborators.
        /// </summary>
        public TorneTorFileSystem Create(string name, string mountPath, string dataPath, ILogger logger)
        {
            return new TorneTorFileSystem(name, mountPath, dataPath, logger, fileSystemOperations, processRestrictor, desktopIniResource, deniedActionResource);
        }
    }
}
