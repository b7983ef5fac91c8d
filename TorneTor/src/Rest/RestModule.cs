/*
 * Wires every REST client into the Ninject kernel, so constructors that ask for a client
 * interface, or for one of the concrete classes bound to itself, get it injected. Load only
 * declares bindings. Ninject creates each client the first time it is requested and then reuses it
 * for that binding.
 */
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.HealthCheck;
using TorneTor.Rest.Clients.Link;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Clients.User;
using Ninject.Modules;

namespace TorneTor.Rest
{
    /// <summary>
    /// The REST clients keep no state, so each is a singleton. The classes some callers take as
    /// classes (not as their interface) are bound to themselves as well.
    /// </summary>
    public class RestModule : NinjectModule
    {
        public override void Load()
        {
            Bind<IOAuthClientConfiguration>().To<OAuthClientConfiguration>().InSingletonScope();
            Bind<IOAuthInfoProvider>().To<OAuthInfoProvider>().InSingletonScope();
            Bind<IOAuthRestClient>().To<OAuthRestClient>().InSingletonScope();
            // ExtendedOAuthRestClient has no interface binding, so it can only be injected by
            // asking for the class itself.
            Bind<ExtendedOAuthRestClient>().ToSelf().InSingletonScope();

            Bind<IUserRestClient>().To<UserRestClient>().InSingletonScope();
            // UserRestClient serves both user interfaces. Ninject keeps a singleton per binding,
            // so IUserRestClient and IUserSettingsRestClient resolve to two separate
            // UserRestClient instances.
            Bind<IUserSettingsRestClient>().To<UserRestClient>().InSingletonScope();
            Bind<ITenantsRestClient>().To<TenantsRestClient>().InSingletonScope();

            Bind<ITimelineRestClient>().To<TimelineRestClient>().InSingletonScope();
            // Binding the class to itself creates a singleton apart from the one behind
            // ITimelineRestClient, so a caller of the class and a caller of the interface get
            // different instances. The same holds for the collection, folder and document pairs
            // below.
            Bind<TimelineRestClient>().ToSelf().InSingletonScope();

            Bind<ICollectionRestClient>().To<CollectionRestClient>().InSingletonScope();
            Bind<CollectionRestClient>().ToSelf().InSingletonScope();
            Bind<ICollectionsRestClient>().To<CollectionsRestClient>().InSingletonScope();
            Bind<CollectionsRestClient>().ToSelf().InSingletonScope();

            Bind<IFolderRestClient>().To<FolderRestClient>().InSingletonScope();
            Bind<IFoldersRestClient>().To<FoldersRestClient>().InSingletonScope();
            Bind<FoldersRestClient>().ToSelf().InSingletonScope();

            Bind<IDocumentRestClient>().To<DocumentRestClient>().InSingletonScope();
            Bind<DocumentRestClient>().ToSelf().InSingletonScope();
            Bind<IDocumentsRestClient>().To<DocumentsRestClient>().InSingletonScope();
            Bind<DocumentsRestClient>().ToSelf().InSingletonScope();

            Bind<ILinkRestClient>().To<LinkRestClient>().InSingletonScope();
            // As with UserRestClient, the two link interfaces get separate LinkRestClient
            // instances because each binding has its own singleton.
            Bind<ILinksRestClient>().To<LinkRestClient>().InSingletonScope();

            Bind<IHealthCheckRestClient>().To<HealthCheckRestClient>().InSingletonScope();
        }
    }
}
