/*
 * Keeps downloads and uploads as FileTransfer rows in FileTransferPersistence and runs them on
 * background tasks. QueueDownload, QueueUpload and EnsureDownloadExists store an IDLE row. Each
 * DoWork pass then hands IDLE rows to StartTransfer, which marks the row RUNNING, sets running
 * flags on the registry entries and launches RunTransfer. RunTransfer performs the transfer, picks
 * the outcome by exception type, and in its finally clears the flags and frees the document's
 * slot. Three in-memory dictionaries hold what lives only while the process runs: waiting download
 * tasks, running transfers and blocked users.
 */
using TorneTor.Common.Config;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;
using Ninject;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UiTransferDirection = TorneTor.Model.Transfer.FileTransferDirection;
using UiTransferStatus = TorneTor.Model.Transfer.FileTransferStatus;

namespace TorneTor.Service.Transfer
{
    /// <summary>
    /// Queue of document downloads and uploads. The queue is kept in FileTransferPersistence, so it
    /// survives a restart; each interval the service starts queued transfers, highest priority
    /// first, until MaxConcurrentTransfers run at once, and at most one per document. A transfer
    /// that fails is queued again, one that is cancelled or refused for good is dropped. A user
    /// whose download ran out of disk space gets no downloads until the space is back.
    /// </summary>
    public class FileTransferService : CompositeService, IServiceComponent
    {
        /// <summary>
        /// Stored in FileTransfer.Priority; higher values are started first.
        /// </summary>
        public enum Priority
        {
            /// <summary>
            /// Queue stores these values as ints, so renumbering them changes the meaning of rows
            /// already in the queue.
            /// </summary>
            DEFAULT = 0,
            HIGH = 1
        }

        private static readonly ILog logger = LogManager.GetLogger(typeof(FileTransferService));

        private readonly FileTransferPersistence fileTransferPersistence;
        private readonly RegistryPersistence registryPersistence;
        private readonly FileDownloader fileDownloader;
        private readonly FileUploader fileUploader;
        private readonly FileUtils fileUtils;
        private readonly SettingsResource settingsResource;
        private readonly SyncStatusResource syncStatusResource;

        // Completed with the local data path when the download of the document is done.
        private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> downloadTasks = new ConcurrentDictionary<string, TaskCompletionSource<string>>();
        /// <summary>
        /// Keyed by entity id only, so a document has one slot whatever the direction: its upload
        /// and its download never run at once. The Count here is what DoWork compares with
        /// MaxConcurrentTransfers.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> runningTransfers = new ConcurrentDictionary<string, Task>();
        /// <summary>
        /// Only DISK_SPACE_EXCEEDED is ever added, and UnblockUsersWithEnoughDiskSpace removes all
        /// users together.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileTransferBlockedReason> blockedUsers = new ConcurrentDictionary<string, FileTransferBlockedReason>();

        [Inject]
        public FileTransferService(UncaughtExceptionResource uncaughtExceptionResource,
            FileTransferPersistence fileTransferPersistence,
            RegistryPersistence registryPersistence,
            FileDownloader fileDownloader,
            FileUploader fileUploader,
            FileUtils fileUtils,
            SettingsResource settingsResource,
            SyncStatusResource syncStatusResource)
            : base(uncaughtExceptionResource, Constants.FileTransferInterval, ThreadPriority.BelowNormal)
        {
            this.fileTransferPersistence = fileTransferPersistence;
            this.registryPersistence = registryPersistence;
            this.fileDownloader = fileDownloader;
            this.fileUploader = fileUploader;
            this.fileUtils = fileUtils;
            this.settingsResource = settingsResource;
            this.syncStatusResource = syncStatusResource;
            Components = new IServiceComponent[] { this };

            // Transfers that were running when the client last stopped are queued again.
            fileTransferPersistence.UpdateAllStates(FileTransferStatus.IDLE);
            // DoWork loads only IDLE rows, hence the reset of all rows just above. The registry's
            // running states are also reset, and entries still marked DOWNLOADING are turned back,
            // so none shows a transfer that no longer runs.
            registryPersistence.ResetRunningStates();
            foreach (var entityId in registryPersistence.LoadEntityIdsByStatus(RegistryStatus.DOWNLOADING).ToList())
            {
                registryPersistence.UpdateStatusByEntityId(entityId, RegistryStatus.DOWNLOADING, RegistryStatus.NONE);
            }
        }

        public Task<string> QueueDownload(string entityId)
        {
            return QueueDownload(entityId, Priority.DEFAULT);
        }

        /// <summary>
        /// The task ends with the path of the downloaded data file. A document that is already
        /// queued for download is not queued twice; its task is returned.
        /// </summary>
        public Task<string> QueueDownload(string entityId, Priority priority)
        {
            // GetOrAdd gives every caller for the same document one shared TaskCompletionSource.
            // RunContinuationsAsynchronously keeps their continuations off the transfer task that
            // completes it.
            var downloadTask = downloadTasks.GetOrAdd(entityId, _ => new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously));
            // If a download row already exists, Queue stores nothing, but the shared task is still
            // returned, so a second call just waits for the first download.
            Queue(registryPersistence, fileTransferPersistence, entityId, FileTransferDirection.DOWN, priority);
            RequestRun();
            return downloadTask.Task;
        }

        public void QueueUpload(string entityId, Priority priority)
        {
            Queue(registryPersistence, fileTransferPersistence, entityId, FileTransferDirection.UP, priority);
            RequestRun();
        }

        /// <summary>
        /// Queues a download with the caller's persistence, so it joins the caller's transaction.
        /// </summary>
        public void EnsureDownloadExists(RegistryPersistence registryPersistence, FileTransferPersistence fileTransferPersistence, string entityId)
        {
            // No RequestRun and no TaskCompletionSource here. The row is started by a later DoWork
            // pass, and a task for it is made on demand by GetExistingTaskForEntity.
            Queue(registryPersistence, fileTransferPersistence, entityId, FileTransferDirection.DOWN, Priority.DEFAULT);
        }

        /// <summary>
        /// The task of a download that is queued or running, else null.
        /// </summary>
        public Task<string> GetExistingTaskForEntity(string entityId)
        {
            if (downloadTasks.TryGetValue(entityId, out var downloadTask))
            {
                return downloadTask.Task;
            }
            // Covers a download that has a row but no task, such as one queued through
            // EnsureDownloadExists or left over from before a restart. The task made here is
            // completed by RunTransfer like any other.
            if (fileTransferPersistence.HasTransfer(entityId, FileTransferDirection.DOWN))
            {
                return downloadTasks.GetOrAdd(entityId, _ => new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            }
            return null;
        }

        public bool IsTransferBlockedDueToDiskSpaceLimitation(string userId)
        {
            // A null user id is never blocked, and a reason other than disk space does not count.
            return userId != null && blockedUsers.TryGetValue(userId, out var reason) && reason == FileTransferBlockedReason.DISK_SPACE_EXCEEDED;
        }

        /// <summary>
        /// True while a transfer in that direction is queued or running for the document.
        /// </summary>
        public bool IsTransfering(string entityId, FileTransferDirection direction)
        {
            return fileTransferPersistence.HasTransfer(entityId, direction);
        }

        public void DoWork()
        {
            UnblockUsersWithEnoughDiskSpace();

            // ToList takes a snapshot, so the status changes StartTransfer writes do not disturb
            // this loop.
            foreach (var transfer in fileTransferPersistence.LoadTransfers(FileTransferStatus.IDLE).ToList())
            {
                // Checked before each start. For example, with a limit of 3 and 2 running, one
                // more row starts and the pass ends at the next row.
                if (runningTransfers.Count >= Constants.MaxConcurrentTransfers)
                {
                    return;
                }
                // A second row of a document that is already transferring, such as its upload
                // while its download runs, waits for a later pass.
                if (!runningTransfers.ContainsKey(transfer.EntityId))
                {
                    StartTransfer(transfer);
                }
            }
        }

        private void Queue(RegistryPersistence registryPersistence, FileTransferPersistence fileTransferPersistence, string entityId, FileTransferDirection direction, Priority priority)
        {
            // There is one row per document and direction. A repeated request adds nothing, so a
            // DEFAULT row stays DEFAULT even when asked for again with HIGH.
            if (fileTransferPersistence.HasTransfer(entityId, direction))
            {
                return;
            }
            fileTransferPersistence.Store(new FileTransfer
            {
                Id = Uuid.GenerateNew(),
                EntityId = entityId,
                Direction = direction,
                Status = FileTransferStatus.IDLE,
                Priority = (int)priority
            });

            var entries = registryPersistence.LoadByEntityId(entityId).ToList();
            if (entries.Any())
            {
                // A document can have several registry entries. The first supplies the file name
                // and user, and every entry contributes its VFS path. With no entries the row is
                // stored anyway but the UI is not told, and StartTransfer later drops it.
                Notifications.OnNewFileTransfer?.Invoke(entityId, entries.First().FileName, entries.Select(DataPathUtils.GetVFSPath).ToList(), entries.First().UserId, ToUiDirection(direction));
            }
        }

        private void StartTransfer(FileTransfer transfer)
        {
            // A row whose document has no registry entry left is deleted, and any waiting download
            // task is cancelled.
            var entries = registryPersistence.LoadByEntityId(transfer.EntityId).ToList();
            if (!entries.Any())
            {
                logger.InfoFormat("Dropping {0} transfer of '{1}' as the document is gone.", transfer.Direction, transfer.EntityId);
                DropTransfer(transfer);
                return;
            }

            var context = new FileTransferContext(transfer, entries);
            // A blocked download stays IDLE and takes no slot, so it is skipped on every pass
            // until the block is lifted.
            if (transfer.Direction == FileTransferDirection.DOWN && IsTransferBlockedDueToDiskSpaceLimitation(context.UserId))
            {
                return;
            }
            // When the row cannot be set to RUNNING, the transfer is skipped before anything else
            // has changed.
            if (!fileTransferPersistence.UpdateStatus(transfer.Id, FileTransferStatus.RUNNING))
            {
                return;
            }

            // Downloads add DOWNLOADING to RUNNING. The same value goes to RunTransfer, so its
            // finally removes exactly the flags set here.
            var runningStates = transfer.Direction == FileTransferDirection.DOWN ? RegistryStatus.RUNNING | RegistryStatus.DOWNLOADING : RegistryStatus.RUNNING;
            registryPersistence.UpdateStatusByEntityId(transfer.EntityId, RegistryStatus.NONE, runningStates);
            syncStatusResource.UpdateSyncStatusByEntityId(transfer.EntityId);
            Notifications.OnUpdatedFileTransfer?.Invoke(transfer.EntityId, ToUiDirection(transfer.Direction),
                transfer.Direction == FileTransferDirection.DOWN ? UiTransferStatus.IN_PROGRESS_DOWN : UiTransferStatus.IN_PROGRESS_UP);

            // Registered before it starts, so a transfer that ends at once still unregisters.
            var transferTask = new Task(() => RunTransfer(transfer, context, runningStates));
            runningTransfers[transfer.EntityId] = transferTask;
            // Start schedules the task on the default scheduler, so DoWork moves on to the next
            // row without waiting.
            transferTask.Start();
        }

        private void RunTransfer(FileTransfer transfer, FileTransferContext context, RegistryStatus runningStates)
        {
            try
            {
                if (transfer.Direction == FileTransferDirection.DOWN)
                {
                    fileDownloader.DownloadDocument(context);
                }
                else
                {
                    fileUploader.UploadDocument(context);
                }
                // The row is deleted only after success. A process that stops mid-transfer leaves
                // it RUNNING, and the constructor sets it back to IDLE on the next start.
                fileTransferPersistence.Delete(transfer.Id);
                Notifications.OnUpdatedFileTransfer?.Invoke(transfer.EntityId, ToUiDirection(transfer.Direction), UiTransferStatus.COMPLETED);
                if (transfer.Direction == FileTransferDirection.DOWN && downloadTasks.TryRemove(transfer.EntityId, out var downloadTask))
                {
                    // Waiting callers receive the path held by the context once the download is
                    // done.
                    downloadTask.TrySetResult(context.InternalFilePath);
                }
            }
            catch (FileTransferCancelledException)
            {
                logger.InfoFormat("The {0} transfer of '{1}' was cancelled.", transfer.Direction, transfer.EntityId);
                DropTransfer(transfer);
            }
            catch (FileTransferOutOfDiskSpaceException e)
            {
                // TryAdd makes the warning and balloon appear once per user, even when several
                // downloads hit the limit before the block is lifted.
                if (blockedUsers.TryAdd(context.UserId, FileTransferBlockedReason.DISK_SPACE_EXCEEDED))
                {
                    logger.WarnFormat("Downloads of user '{0}' are held back until there is enough disk space.", context.UserId);
                    Notifications.ShowInfoBalloonTip?.Invoke(Messages.NotEnoughDiskSpaceLeftOnDevice);
                }
                // The row returns to IDLE instead of being dropped, so the transfer resumes once
                // space is freed. Current waiters get the exception now, and a later QueueDownload
                // returns a fresh task for the same row.
                fileTransferPersistence.UpdateStatus(transfer.Id, FileTransferStatus.IDLE);
                if (downloadTasks.TryRemove(transfer.EntityId, out var downloadTask))
                {
                    downloadTask.TrySetException(e);
                }
            }
            catch (PermanentException e)
            {
                logger.WarnFormat("The {0} transfer of '{1}' failed for good: {2}", transfer.Direction, transfer.EntityId, e);
                // The entry records the failure's error code, and the row is deleted, so this
                // transfer is not retried.
                registryPersistence.UpdateStatus(transfer.EntityId, RegistryStatus.SYNCED, e.GetErrorCode());
                DropTransfer(transfer);
            }
            catch (ForbiddenException e)
            {
                // The entry keeps the error until it is resolved, so it is not queued again.
                logger.WarnFormat("The {0} transfer of '{1}' was refused: {2}", transfer.Direction, transfer.EntityId, e.Message);
                // A permission-related refusal marks the entry PermissionDenied, and any other
                // refusal marks it ERROR.
                registryPersistence.UpdateStatus(transfer.EntityId, RegistryStatus.NONE, e.IsPermissionRelated() ? RegistryStatus.PermissionDenied : RegistryStatus.ERROR);
                DropTransfer(transfer);
            }
            catch (NotFoundException) when (transfer.Direction == FileTransferDirection.DOWN)
            {
                // Applies only to downloads. An upload's NotFoundException falls through to the
                // general catch and is retried.
                logger.InfoFormat("Dropping the download of '{0}' as the document is gone on the server.", transfer.EntityId);
                DropTransfer(transfer);
            }
            catch (Exception e)
            {
                // Connection errors and TemporaryException are expected while offline, so they are
                // logged at debug level. Anything else is logged as an error with its stack. Both
                // kinds are retried.
                if (ConnectivityTracker.IsConnectionError(e) || e is TemporaryException)
                {
                    logger.DebugFormat("The {0} transfer of '{1}' failed and is retried later: {2}", transfer.Direction, transfer.EntityId, e.Message);
                }
                else
                {
                    logger.Error(string.Format("The {0} transfer of '{1}' failed and is retried later.", transfer.Direction, transfer.EntityId), e);
                }
                // Back to IDLE, the row is picked up by a later pass. A pending download task
                // stays pending, so its callers keep waiting across retries.
                fileTransferPersistence.UpdateStatus(transfer.Id, FileTransferStatus.IDLE);
            }
            finally
            {
                // Runs on every outcome, so no entry keeps the running flags. The slot is freed
                // only after that, so DoWork cannot start the document again while the flags are
                // still set.
                registryPersistence.UpdateStatusByEntityId(transfer.EntityId, runningStates, RegistryStatus.NONE);
                runningTransfers.TryRemove(transfer.EntityId, out _);
                syncStatusResource.UpdateSyncStatusByEntityId(transfer.EntityId);
            }
        }

        private void DropTransfer(FileTransfer transfer)
        {
            // Deleting the row ends all retries. Callers waiting on a download see their task
            // cancelled.
            fileTransferPersistence.Delete(transfer.Id);
            Notifications.OnUpdatedFileTransfer?.Invoke(transfer.EntityId, ToUiDirection(transfer.Direction),
                transfer.Direction == FileTransferDirection.DOWN ? UiTransferStatus.ABORTED_DOWN : UiTransferStatus.ABORTED_UP);
            if (transfer.Direction == FileTransferDirection.DOWN && downloadTasks.TryRemove(transfer.EntityId, out var downloadTask))
            {
                downloadTask.TrySetCanceled();
            }
        }

        /// <summary>
        /// The block ends once the data folder has more free space than the threshold.
        /// </summary>
        private void UnblockUsersWithEnoughDiskSpace()
        {
            // Skips the disk query in the usual case, when nobody is blocked.
            if (blockedUsers.IsEmpty)
            {
                return;
            }
            ulong availableSpace;
            try
            {
                availableSpace = fileUtils.GetAvailableFreeSpaceOnPath(DataPathUtils.GetDocumentDataPath());
            }
            catch (Win32Exception e)
            {
                logger.WarnFormat("The available disk space could not be determined: {0}", e.Message);
                // When the free space cannot be read, users stay blocked and the check is tried
                // again on the next pass.
                return;
            }
            // The threshold is converted from MB to bytes with long arithmetic to avoid int
            // overflow. For example, 500 MB gives 500 × 1024 × 1024 = 524,288,000 bytes, and free
            // space must be strictly greater than that.
            if (availableSpace > (ulong)(settingsResource.MinimalSpaceLeftOnDeviceThresholdInMB * 1024L * 1024L))
            {
                logger.Info("Enough disk space is available again; downloads go on.");
                // All users are unblocked at once, because the check is made on the one shared
                // data path, not per user.
                blockedUsers.Clear();
            }
        }

        private static UiTransferDirection ToUiDirection(FileTransferDirection direction)
        {
            // Every direction other than DOWN maps to UP.
            return direction == FileTransferDirection.DOWN ? UiTransferDirection.DOWN : UiTransferDirection.UP;
        }
    }
}
