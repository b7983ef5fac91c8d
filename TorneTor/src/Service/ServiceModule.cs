using TorneTor.Service.Cleanup;
using TorneTor.Service.Sync;
using TorneTor.Service.Transfer;
using TorneTor.Service.User;
using Ninject.Modules;

namespace TorneTor.Service
{
    /// <summary>
    /// The services are singletons: each owns one background thread, UserServices subscribes to
    /// the one ConnectivityTracker, and the FileTransferService keeps the running transfers and
    /// the waiting download tasks.
    /// </summary>
    public class ServiceModule : NinjectModule
    {
        public override void Load()
        {
            Bind<UserServices>().ToSelf().InSingletonScope();
            Bind<SyncService>().ToSelf().InSingletonScope();
            Bind<UserSyncService>().ToSelf().InSingletonScope();
            Bind<FileTransferService>().ToSelf().InSingletonScope();
            Bind<LocalCleanupService>().ToSelf().InSingletonScope();
            Bind<ConnectivityTracker>().ToSelf().InSingletonScope();
            Bind<DispatcherConfiguration>().To<TimelineDispatcherConfiguration>().InSingletonScope();
        }
    }
}
