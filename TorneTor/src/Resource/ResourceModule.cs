/*
 * Registers ten resource classes with Ninject, each bound to itself in singleton scope, so every
 * request for a given resource within one kernel gets the same instance and shares its state.
 */
using Ninject.Modules;

namespace TorneTor.Resource
{
    public class ResourceModule : NinjectModule
    {
        public override void Load()
        {
            Bind<SyncStatusResource>().ToSelf().InSingletonScope();
            Bind<SyncResource>().ToSelf().InSingletonScope();
            Bind<FileSystemResource>().ToSelf().InSingletonScope();
            Bind<OAuthResource>().ToSelf().InSingletonScope();
            Bind<VersionFilesResource>().ToSelf().InSingletonScope();
            Bind<SettingsResource>().ToSelf().InSingletonScope();
            Bind<ErrorReportingResource>().ToSelf().InSingletonScope();
            Bind<UncaughtExceptionResource>().ToSelf().InSingletonScope();
            Bind<TenantSettingsResource>().ToSelf().InSingletonScope();
            Bind<ContextMenuResource>().ToSelf().InSingletonScope();
        }
    }
}
