using TorneTor.Common.Config;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Delete;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Utils;
using log4net;
using Ninject;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace TorneTor.Service.Cleanup
{
    /// <summary>
    /// Removes local data at the cleanup interval, also while offline. Documents whose local copy
    /// was marked for removal (an unsynced branch in cloud view) become cloud-only once they have
    /// no pending change; in cloud view so do documents not used for the cleanup delay (hours). In
    /// no-sync mode the delay is the no-sync cleanup delay, and without one the local copies go at
    /// once. Then the data files of documents scheduled for local deletion are deleted.
    /// </summary>
    public class LocalCleanupService : CompositeService, IServiceComponent
    {
        private const int DELETION_BATCH_SIZE = 500;

        private static readonly ILog logger = LogManager.GetLogger(typeof(LocalCleanupService));

        private readonly DbExecutor dbExecutor;
        private readonly RegistryPersistence registryPersistence;
        private readonly LocalDeletePersistence localDeletePersistence;
        private readonly SettingsResource settingsResource;
        private readonly SyncStatusResource syncStatusResource;

        [Inject]
        public LocalCleanupService(UncaughtExceptionResource uncaughtExceptionResource,
            DbExecutor dbExecutor,
            RegistryPersistence registryPersistence,
            LocalDeletePersistence localDeletePersistence,
            SettingsResource settingsResource,
            SyncStatusResource syncStatusResource)
            : base(uncaughtExceptionResource, Constants.CleanupInterval, ThreadPriority.Lowest)
        {
            this.dbExecutor = dbExecutor;
            this.registryPersistence = registryPersistence;
            this.localDeletePersistence = localDeletePersistence;
            this.settingsResource = settingsResource;
            this.syncStatusResource = syncStatusResource;
            Components = new IServiceComponent[] { this };
        }

        public void DoWork()
        {
            RemoveLocalCopies(registryPersistence.LoadEntityIdsByStatus(RegistryStatus.SYNCED_CLEAR)
                .Where(entityId => registryPersistence.LoadByEntityId(entityId).All(e => e.ChangeType == RegistryChangeType.NONE))
                .ToList());

            var delayInHours = GetCleanupDelayInHours();
            if (delayInHours >= 0)
            {
                RemoveLocalCopies(registryPersistence.GetUnchangedSyncedDocuments(DateTime.Now.AddHours(-delayInHours)).ToList());
            }

            DeleteScheduledFiles();
        }

        private void RemoveLocalCopies(List<string> entityIds)
        {
            if (!entityIds.Any())
            {
                return;
            }
            logger.DebugFormat("Removing {0} local copies.", entityIds.Count);
            dbExecutor.ExecuteTransactional<RegistryPersistence>(_registryPersistence =>
            {
                foreach (var entityId in entityIds)
                {
                    // Scheduled first: the deletion record is read from the registry rows.
                    _registryPersistence.ScheduleDocumentsForDeletionByEntityId(entityId);
                    _registryPersistence.UpdateStatusByEntityId(entityId, RegistryStatus.SYNCED_CLEAR, RegistryStatus.REMOTE);
                }
            });
            syncStatusResource.UpdateSyncStatusByEntityIds(entityIds);
        }

        /// <summary>
        /// -1 when no local copy is to be removed.
        /// </summary>
        private int GetCleanupDelayInHours()
        {
            if (AppEnvironmentUtils.GetNoSyncMode())
            {
                return Math.Max(AppEnvironmentUtils.GetNoSyncCloudViewCleanupDelay(), 0);
            }
            if (settingsResource.UseCloudView && settingsResource.CloudViewCleanupDelay > 0)
            {
                return settingsResource.CloudViewCleanupDelay;
            }
            return -1;
        }

        /// <summary>
        /// A file that is still the local copy of a registry entry (one in another place, or
        /// downloaded again meanwhile) is kept; a file that can't be deleted now is tried again
        /// next time.
        /// </summary>
        private void DeleteScheduledFiles()
        {
            foreach (var deletion in localDeletePersistence.GetLocalDeletions(DELETION_BATCH_SIZE).ToList())
            {
                var stillInUse = registryPersistence.LoadByEntityId(deletion.EntityId).Any(e => !e.Status.HasFlag(RegistryStatus.REMOTE));
                var path = DataPathUtils.GetDataFilePath(deletion.FileType, deletion.UserId, deletion.EntityId);
                try
                {
                    if (!stillInUse && path != null && File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    localDeletePersistence.Delete(deletion.EntityId);
                }
                catch (IOException e)
                {
                    logger.WarnFormat("Local file of '{0}' could not be deleted: {1}", deletion.EntityId, e.Message);
                }
                catch (UnauthorizedAccessException e)
                {
                    logger.WarnFormat("Local file of '{0}' could not be deleted: {1}", deletion.EntityId, e.Message);
                }
            }
        }
    }
}
