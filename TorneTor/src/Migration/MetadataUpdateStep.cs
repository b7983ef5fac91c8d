/*
 * Adds lock and ownership flags to the registry entries of every syncing user. For each user it
 * loads the backend ids of entries marked EXISTS_IN_BACKEND and splits them into batches of
 * PAGE_SIZE. For each batch it fetches lock metadata through the documents REST client. For each
 * returned document it passes EXISTS_IN_BACKEND plus the flags from GetStatesToAdd to
 * UpdateStatusByBackendId. A failing batch is logged and skipped, so later batches and users still
 * run.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using log4net;
using System.Collections.Generic;

namespace TorneTor.Migration
{
    /// <summary>
    /// Adds lock and ownership information to documents.
    /// </summary>
    public class MetadataUpdateStep : IDataMigrationStep
    {
        public int DataMigrationLevel => 1;

        /// <summary>
        /// Serves as both the batch size and the page size of the REST request, so one request at
        /// offset 0 can hold a whole batch.
        /// </summary>
        private const int PAGE_SIZE = 100;

        private readonly DocumentsRestClient documentsRestClient;
        private readonly RegistryPersistence registryPersistence;
        private readonly UserPersistence userPersistence;

        private ILog logger = LogManager.GetLogger(typeof(MetadataUpdateStep));

        public MetadataUpdateStep(RegistryPersistence registryPersistence, UserPersistence userPersistence, DocumentsRestClient documentsRestClient)
        {
            this.registryPersistence = registryPersistence;
            this.userPersistence = userPersistence;
            this.documentsRestClient = documentsRestClient;
        }

        public void Run()
        {
            foreach (var user in userPersistence.LoadAllSyncingUsers())
            {
                logger.DebugFormat("Starting metadata fetching for user '{0}'...", user.Id);

                Run(user.Id);

                logger.DebugFormat("Fetching metadata for user '{0}' completed.", user.Id);
            }
        }

        private void Run(string userId)
        {
            var backendIdBatches = BatchUtils.Batch(registryPersistence.LoadBackendIdsByUserIdAndStatus(userId, RegistryStatus.EXISTS_IN_BACKEND), PAGE_SIZE);
            foreach (IEnumerable<string> batch in backendIdBatches)
            {
                try
                {
                    // The try is per batch, so a REST or persistence error loses only this batch's
                    // updates.
                    ProcessBatchForUser(userId, batch);
                }
                catch (System.Exception e)
                {
                    logger.ErrorFormat("Processing batch for user user '{0}' failed: {1}", userId, e);
                }
            }
        }

        private void ProcessBatchForUser(string userId, IEnumerable<string> batch)
        {
            // The request asks for the ids of this batch only, starting at offset 0 with PAGE_SIZE
            // results.
            foreach (var documentMetadata in documentsRestClient.Get<DocumentLockMetadata>(userId, null, batch, null, 0, PAGE_SIZE).Documents)
            {
                registryPersistence.UpdateStatusByBackendId(documentMetadata.Id, RegistryStatus.EXISTS_IN_BACKEND, GetStatesToAdd(userId, documentMetadata));
            }
        }

        /// <summary>
        /// Starts from NO_STATE and ORs in flags. A null Locks list counts as unlocked because of
        /// the ?. and == true check. Example: Locks contains "create-new-version", LockedBy is the
        /// user and Owner is someone else; the result is CLOUD_VIEW_V5_LOCKED |
        /// CLOUD_VIEW_V5_LOCKED_SELF. If the user were also the owner, CLOUD_VIEW_V5_OWNER would be
        /// added.
        /// </summary>
        private static RegistryStatus GetStatesToAdd<T>(string userId, T metadata) where T : IDocumentLockMetadata, IDocumentBasicMetadata
        {
            RegistryStatus status = RegistryStatus.NO_STATE;

            if (metadata.Locks?.Contains("create-new-version") == true)
            {
                status |= RegistryStatus.CLOUD_VIEW_V5_LOCKED;
                if (metadata.LockedBy == userId)
                {
                    status |= RegistryStatus.CLOUD_VIEW_V5_LOCKED_SELF;
                }
            }

            if (metadata.Owner == userId)
            {
                status |= RegistryStatus.CLOUD_VIEW_V5_OWNER;
            }

            return status;
        }
    }
}
