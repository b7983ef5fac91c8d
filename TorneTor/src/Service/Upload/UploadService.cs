/*
 * Each DoWork pass loads the ids of registry entries that are due for syncing, filtered by a fixed
 * sync delay and the auto-upload setting, and handles them one at a time. For each id the entry is
 * reloaded and sent by its type to the document, folder or collection upload service. Failures are
 * sorted into two kinds. Permanent failures mark the entry synced with an error code and may raise
 * a folder-error notification. Temporary failures are only logged and leave the entry's status as
 * it was. The entity's sync status is refreshed after every entry that reaches the try block.
 */
using TorneTor.Common.Config;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Exceptions;
using log4net;
using Ninject;
using System;
using System.Collections.Generic;

namespace TorneTor.Service.Upload
{
    public class UploadService : IServiceComponent
    {
        private readonly ILog logger = LogManager.GetLogger(typeof(UploadService));

        private readonly RegistryPersistence registryPersistence;
        private readonly UploadDocumentService uploadDocumentService;
        private readonly UploadFolderService uploadFolderService;
        private readonly UploadCollectionService uploadCollectionService;

        private readonly SettingsResource settingsResource;
        private readonly SyncStatusResource syncStatusResource;
        /// <summary>
        /// Static, so every instance shares it; on each pass it goes to LoadEntryIdsToSync together
        /// with the current AutoUploadChanges setting.
        /// </summary>
        private static TimeSpan syncDelay = Constants.SyncDelay;

        [Inject]
        public UploadService(RegistryPersistence registryPersistence,
            UploadDocumentService uploadDocumentService,
            UploadCollectionService uploadCollectionService,
            UploadFolderService uploadFolderService,
            SyncStatusResource syncStatusResource,
            SettingsResource settingsResource)
        {
            this.registryPersistence = registryPersistence;
            this.uploadDocumentService = uploadDocumentService;
            this.uploadFolderService = uploadFolderService;
            this.uploadCollectionService = uploadCollectionService;
            this.settingsResource = settingsResource;
            this.syncStatusResource = syncStatusResource;
        }

        private void HandleRegistryChange(string entryId)
        {
            // The entry is reloaded by id instead of reusing the listing, so an entry deleted, or
            // flagged UPLOADING, after the ids were loaded is skipped here.
            RegistryEntry entry = registryPersistence.LoadById(entryId);
            if(entry == null || entry.Status.HasFlag(RegistryStatus.UPLOADING))
            {
                return;
            }

            try
            {
                HandleRegistryChangeWhileRunning(entry);
            }
            catch (PermanentException e)
            {
                logger.WarnFormat("Received a permanent exception while handling changes for entry '{0}': {1}", entryId, e);

                RegistryStatus errorCode = e.GetErrorCode();
                // A permanent failure is recorded as SYNCED plus the error code rather than left
                // pending.
                registryPersistence.UpdateStatus(entry.EntityId, RegistryStatus.SYNCED, errorCode);

                if (errorCode.HasFolderError())
                {
                    Notifications.OnFolderErrorHandler?.Invoke(errorCode, entry.FileName, entry.FileName);
                }
            }
            catch (TemporaryException e)
            {
                logger.Warn(e.Message, e);
            }
            finally
            {
                // Runs after success and after both caught kinds, but not for the early return
                // above, where no entry was handled.
                syncStatusResource.UpdateSyncStatusByEntityId(entry.EntityId);
            }
        }

        /// <summary>
        /// Turns failures into the two kinds the caller understands. Only a PermanentException that
        /// is not a connection error passes through unchanged.
        /// </summary>
        private void HandleRegistryChangeWhileRunning(RegistryEntry entry)
        {
            logger.DebugFormat("Trying to handle change '{0}' for registry entry with id '{1}' (EntityId: '{2}', BackendId: '{3}', CollectionId: '{4}').",
                entry.ChangeType, entry.Id, entry.EntityId, entry.BackendId, entry.CollectionId);

            try
            {
                ProcessRegistryEntry(entry);
            }
            catch (InvalidOperationException e)
            {
                throw new TemporaryException("The operation could not be completed. This might have been caused by a regular service shutdown.", e);
            }
            catch (TooManyRequestsException e)
            {
                throw new TemporaryException("The client performed too many requests.", e);
            }
            catch (Exception e) when (!(e is PermanentException) || ConnectivityTracker.IsConnectionError(e))
            {
                throw new TemporaryException(string.Format("Unable to handle registry {0} event.", entry.Id), e);
            }
            finally
            {
                logger.DebugFormat("Handling change '{0}' for registry entry with id '{1}' finished.", entry.ChangeType, entry.Id);
            }
        }

        private void ProcessRegistryEntry(RegistryEntry entry)
        {
            switch (entry.FileType)
            {
                case RegistryType.FILE:
                    uploadDocumentService.SyncRegistryEntry(entry);
                    break;
                case RegistryType.FOLDER:
                    uploadFolderService.SyncRegistryEntry(entry);
                    break;
                case RegistryType.COLLECTION:
                    uploadCollectionService.SyncRegistryEntry(entry);
                    break;
                // Unknown types are only logged, and the entry's status is left untouched.
                default:
                    logger.DebugFormat("Cannot sync registry type '{0}' for entry '{1}'", entry.FileType, entry.Id);
                    break;
            }
        }

        public void DoWork()
        {
            ProcessElements(registryPersistence.LoadEntryIdsToSync(syncDelay, settingsResource.AutoUploadChanges));
        }

        private void ProcessElements(IEnumerable<string> elementsToSync)
        {
            // Both exception kinds are caught inside HandleRegistryChange, so one such failure
            // does not stop the remaining ids.
            foreach (string entryId in elementsToSync)
            {
                HandleRegistryChange(entryId);
            }
        }
    }
}
