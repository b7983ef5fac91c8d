using TorneTor.Persistence.Db;
using TorneTor.Persistence.Delete;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Settings;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.Timeline;
using TorneTor.Persistence.Tour;
using TorneTor.Persistence.User;
using Ninject.Modules;

namespace TorneTor.Persistence
{
    /// <summary>
    /// Every persistence object is a singleton: the factory creates or upgrades the database once,
    /// the provider keeps one connection per thread, and each *Db class creates its table once.
    /// The factory is built with its parameterless constructor, so it uses DataPathUtils.DatabasePath.
    /// </summary>
    public class PersistenceModule : NinjectModule
    {
        public override void Load()
        {
            Bind<DbConnectionFactory>().To<SQLiteDbConnectionFactory>().InSingletonScope();
            Bind<DbConnectionProvider>().ToSelf().InSingletonScope();
            Bind<DbExecutor>().ToSelf().InSingletonScope();
            Bind<SettingsPersistence>().To<SettingsPersistenceDb>().InSingletonScope();
            Bind<UserPersistence>().To<UserPersistenceDb>().InSingletonScope();
            Bind<RegistryPersistence>().To<RegistryPersistenceDb>().InSingletonScope();
            Bind<TenantPersistence>().To<TenantPersistenceDb>().InSingletonScope();
            Bind<OAuthPersistence>().To<OAuthPersistenceDb>().InSingletonScope();
            Bind<TimelinePersistence>().To<TimelinePersistenceDb>().InSingletonScope();
            Bind<FileTransferPersistence>().To<FileTransferPersistenceDb>().InSingletonScope();
            Bind<LocalDeletePersistence>().To<LocalDeletePersistenceDb>().InSingletonScope();
            Bind<TourPagePersistence>().To<TourPagePersistenceDb>().InSingletonScope();
            Bind<UserSettingsPersistence>().To<UserSettingsPersistenceDb>().InSingletonScope();
        }
    }
}
