/*
 * Starts, stops, pauses and resumes the background services of one signed-in user. Start refreshes
 * tenant data, may switch to no-sync (cloud view) mode, and rechecks ignore patterns. It then
 * brings up the shell server, the sync, user sync, transfer and cleanup services, and the virtual
 * file system mount, and finally starts migration asynchronously. Connectivity events from
 * ConnectivityTracker pause the sync, transfer and user sync services when the connection drops
 * and resume them when it returns. Registry and settings updates go through the shared DbExecutor.
 */
using TorneTor.FileSystem;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource;
using TorneTor.Service.Cleanup;
using TorneTor.Service.Sync;
using TorneTor.Service.Transfer;
using TorneTor.Service.User;
using TorneTor.Utils;
using log4net;
using Ninject;
using System;
using System.Linq;
using TorneTor.Migration;
using TorneTor.Communication.Shell;

namespace TorneTor.Service
{
    public class UserServices
    {
        readonly ShellCommunicationServer shellCommunicationServer;
        readonly SyncService syncService;
        readonly UserSyncService userSyncService;
        readonly MountResource mountResource;
        readonly FileTransferService fileTransferService;
        readonly SyncResource syncResource;
        readonly MigrationResource migrationResource;
        readonly SettingsResource settingsResource;
        readonly DbExecutor dbExecutor;
        readonly LocalCleanupService localCleanupService;

        private ILog logger = LogManager.GetLogger(typeof(UserServices));

        /// <summary>
        /// The tracker is not stored, only subscribed to, so connectivity changes reach this object
        /// from the moment it is built.
        /// </summary>
        [Inject]
        public UserServices(ShellCommunicationServer shellCommunicationServer, SyncService syncService, UserSyncService userSyncService, MountResource mountResource, ConnectivityTracker connectivityTracker, LocalCleanupService localCleanupService, FileTransferService fileTransferService, SyncResource syncResource, MigrationResource migrationResource, SettingsResource settingsResource, DbExecutor dbExecutor)
        {
            this.shellCommunicationServer = shellCommunicationServer;
            this.syncService = syncService;
            this.userSyncService = userSyncService;
            this.mountResource = mountResource;
            this.fileTransferService = fileTransferService;
            this.syncResource = syncResource;
            this.migrationResource = migrationResource;
            this.settingsResource = settingsResource;
            this.dbExecutor = dbExecutor;
            this.localCleanupService = localCleanupService;

            connectivityTracker.OnConnectivityChanged += OnConnectivityChanged;
        }

        /// <summary>
        /// A failed tenant data refresh is only logged, so startup continues. Any other exception
        /// is logged as fatal and rethrown. Services started before the failure are not stopped
        /// here.
        /// </summary>
        public void Start()
        {
            try { 
                UpdateTenantData();
                // No-sync mode is applied only when the environment asks for it and cloud view is
                // not already on.
                if (AppEnvironmentUtils.GetNoSyncMode() && !settingsResource.UseCloudView)
                {
                    ActivateNoSyncMode();
                }
                UpdateIgnoreState();
                shellCommunicationServer.Start(); // server must be started before services trigger any explorer updates
                syncService.Start();
                userSyncService.Start();
                fileTransferService.Start();
                localCleanupService.Start();
                mountResource.Init();
                mountResource.MountVFS();
                migrationResource.RunAsync();
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to start user services.", e);
                throw;
            }
        }

        /// <summary>
        /// Turns on cloud view and then, in one transaction across all local users, updates every
        /// collection entry that has the NotSynced status flag to OK. Entries of other registry
        /// types are left unchanged.
        /// </summary>
        private void ActivateNoSyncMode()
        {
            syncResource.ActivateCloudView();
            dbExecutor.ExecuteTransactional<RegistryPersistence, UserPersistence>((_registryPersistence, _userPersistence) =>
            {
                var users = _userPersistence.LoadAllUsers();

                foreach (var user in users)
                {
                    var entries = _registryPersistence.LoadByUserIdRegistryType(user.Id, RegistryType.COLLECTION);
                    foreach (var entry in entries)
                    {
                        if (entry.Status.HasFlag(RegistryStatus.NotSynced))
                        {
                            //will start a processing when updated
                            _registryPersistence.UpdateStatusById(entry.Id, RegistryStatus.NotSynced,RegistryStatus.OK);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Compares the ignore patterns from the environment with the ones stored in settings. A
        /// null environment list counts as unchanged, while a null stored list counts as changed.
        /// SequenceEqual also depends on order, so stored ["*.tmp"] against ["*.tmp", "*.bak"]
        /// counts as a change, and so would the same patterns in another order. Only on a change
        /// are registry ignore states recomputed and the new patterns saved, so the next start
        /// skips the scan.
        /// </summary>
        private void UpdateIgnoreState()
        {
            var changed = false;

            var ignoredFiles = AppEnvironmentUtils.RegistryCustomIgnoredFiles;
            if (ignoredFiles != null)
            {
                if (settingsResource.IgnoreFilePatterns == null || !ignoredFiles.SequenceEqual(settingsResource.IgnoreFilePatterns))
                {
                    changed = true;
                    logger.Info("File ignore patterns have changed. Will check registry entries.");
                }
            }

            var ignoredFolders = AppEnvironmentUtils.RegistryCustomIgnoredFolders;
            if (ignoredFolders != null)
            {
                if (settingsResource.IgnoreFolderPatterns == null || !ignoredFolders.SequenceEqual(settingsResource.IgnoreFolderPatterns))
                {
                    changed = true;
                    logger.Info("Folder ignore patterns have changed. Will check registry entries.");
                }
            }

            if (!changed)
            {
                return;
            }

            logger.Info("Checking registry for changed ignore states...");
            dbExecutor.Execute<RegistryPersistence>(_persistence => _persistence.UpdateIgnoreState());
            settingsResource.IgnoreFilePatterns = AppEnvironmentUtils.RegistryCustomIgnoredFiles;
            settingsResource.IgnoreFolderPatterns = AppEnvironmentUtils.RegistryCustomIgnoredFolders;
        }

        private void UpdateTenantData()
        {
            try
            {
                syncResource.UpdateTenantData();
            }
            catch (Exception e)
            {
                logger.Error("Unable to update tenant data", e);
            }
        }

        /// <summary>
        /// Stops the services roughly in reverse order of Start. The shell server stops after the
        /// services, and the VFS is unmounted before the mount resource shuts down. The first
        /// exception is logged as fatal and rethrown, and the remaining steps are skipped.
        /// </summary>
        public void Stop()
        {
            try
            {
                userSyncService.Stop();
                syncService.Stop();
                fileTransferService.Stop();
                localCleanupService.Stop();
                shellCommunicationServer.Stop();
                mountResource.UnmountVFS();
                mountResource.ShutDown();
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to stop user services.", e);
                throw;
            }
        }

        /// <summary>
        /// true resumes and false pauses. Only sync, file transfer and user sync are affected;
        /// cleanup, the shell server and the mount keep running.
        /// </summary>
        private void OnConnectivityChanged(bool isConnected)
        {
            if (isConnected)
            {
                Resume();
            }
            else
            {
                Pause();
            }
        }

        private void Pause()
        {
            syncService.Pause();
            fileTransferService.Pause();
            userSyncService.Pause();
        }

        private void Resume()
        {
            syncService.Resume();
            fileTransferService.Resume();
            userSyncService.Resume();
        }
    }
}
