/*
 * Bundles the sync-related components into one CompositeService, which is given the shared polling
 * interval and normal thread priority.
 */
using TorneTor.Common.Config;
using TorneTor.Resource;
using TorneTor.Service.Cleanup;
using TorneTor.Service.Download;
using TorneTor.Service.Upload;
using Ninject;
using System.Threading;

namespace TorneTor.Service.Sync
{
    public class SyncService : CompositeService
    {
        [Inject]
        public SyncService(UncaughtExceptionResource uncaughtExceptionResource,
            DeleteUserService deleteUserService,
            InitialSyncService initialSyncService,
            TimelineSyncService timelineSyncService,
            TimelineDispatcherService timelineDispatcherService,
            UploadService uploadService,
            DbHouseKeeper dbHouseKeeper,
            PreviewCleanupService previewCleanupService,
            PseudoConflictResolverService pseudoConflictResolverService)
            : base(uncaughtExceptionResource, Constants.ServicePollingInterval, ThreadPriority.Normal)
        {
            // Components are handed to the base class in this order, with user deletion first and
            // the house keeper after the timeline and upload work. Reordering here changes the
            // sequence the base class receives.
            Components = new IServiceComponent[] { deleteUserService, timelineSyncService, uploadService, initialSyncService, timelineDispatcherService, dbHouseKeeper, previewCleanupService, pseudoConflictResolverService };
        }
    }
}
