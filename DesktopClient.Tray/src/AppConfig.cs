using DesktopClient.Tray.Windows;
using TorneTor.Communication;
using TorneTor.FileSystem;
using TorneTor.Migration;
using TorneTor.Persistence;
using TorneTor.Resource;
using TorneTor.Rest;
using TorneTor.Service;
using Ninject;

namespace DesktopClient.Tray
{
    /// <summary>
    /// The one kernel of the program: the core modules, then the windows. It is built on first
    /// use; the database is created or upgraded on the first resolve that needs it.
    /// </summary>
    public static class AppConfig
    {
        public static readonly IKernel Bindings = new StandardKernel(
            new PersistenceModule(),
            new RestModule(),
            new ServiceModule(),
            new CommunicationModule(),
            new ResourceModule(),
            new FileSystemModule(),
            new MigrationModule(),
            new UiModule());
    }
}
