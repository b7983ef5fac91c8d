/*
 * Configures the Ninject bindings for the file system layer. IFileSystemOperations is built as a
 * chain: a request for the interface gets the cached singleton, which receives the cloud view
 * implementation, which receives the local drive implementation. The helper services are
 * singletons. The FileUtils implementation comes from the generic parameter.
 */
using TorneTor.FileSystem.Cache;
using TorneTor.FileSystem.Local;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.VirtualFileSystem.FileSystem;
using Ninject.Modules;

namespace TorneTor.FileSystem
{
    /// <summary>
    /// T picks the FileUtils implementation that is bound below, so a subclass can supply a
    /// different one.
    /// </summary>
    public class FileSystemModule<T> : NinjectModule where T : FileUtils
    {
        public override void Load()
        {
            // Local drive
            Bind<IFileSystemOperations>().To<LocalFileSystemOperations>().WhenInjectedInto<CloudViewFileSystemOperations>();
            // Backend filesystem
            Bind<IFileSystemOperations>().To<CloudViewFileSystemOperations>().WhenInjectedInto<CachedFileSystemOperations>();
            // Cache wrapper
            Bind<IFileSystemOperations>().To<CachedFileSystemOperations>().InSingletonScope();
            // Singleton scope means every consumer in the same kernel shares one instance of each
            // helper.
            Bind<IProcessRestrictor>().To<CloudViewProcessRestrictor>().InSingletonScope();
            // Used for read-only actions
            Bind<IDeniedActionResource>().To<DeniedActionResource>().InSingletonScope();
            // Represents a desktop.ini file
            Bind<IDesktopIniResource>().To<DesktopIniResource>().InSingletonScope();
            // Cache system to increase performance
            Bind<IFileSystemElementCache>().To<FileSystemElementCache>().InSingletonScope();
            Bind<MountResource>().ToSelf().InSingletonScope();

            // Requests for the FileUtils base type resolve to T, as one shared instance.
            Bind<FileUtils>().To<T>().InSingletonScope();
        }
    }

    /// <summary>
    /// Default module that binds FileUtils to FileSystemUtils.
    /// </summary>
    public class FileSystemModule : FileSystemModule<FileSystemUtils>
    {

    }
}
