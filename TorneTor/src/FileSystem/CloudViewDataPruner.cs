/*
 * Trims cloud view entries in the registry database once their count rises above an upper
 * threshold, removing enough to get back down to a lower threshold. Prune counts the entries and,
 * if needed, hands the surplus to RemoveEntries. RemoveEntries walks the candidate folder IDs from
 * the read-only persistence and clears one folder at a time, each in its own transaction, until
 * the surplus is covered or the candidates run out. Cancellation is checked before the walk starts
 * and before each folder, so a cancelled run leaves the folders cleared so far committed.
 */
using System.Linq;
using System.Threading;
using TorneTor.Common.Config;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using log4net;
using Ninject;
using Constants = TorneTor.Common.Config.Constants;

namespace TorneTor.FileSystem
{
    /// <summary>
    /// When the threshold for existing entries is reached, will delete a large portion per time to reduce the necessity to do database cleanups (VACUUM) too often.
    /// </summary>
    public class CloudViewDataPruner
    {
        private ILog logger = LogManager.GetLogger(typeof(CloudViewDataPruner));

        private readonly RegistryPersistence readOnlyRegistryPersistence;

        private readonly int CLOUD_VIEW_ENTRY_UPPER_THRESHOLD = Constants.CloudViewUpperEntryThreshold;
        private readonly int CLOUD_VIEW_ENTRY_LOWER_THRESHOLD = Constants.CloudViewLowerEntryThreshold;
        private readonly DbExecutor dbExecutor;

        [Inject]
        public CloudViewDataPruner(
            RegistryPersistence registryPersistence,
            DbExecutor dbExecutor
            )
        {
            this.readOnlyRegistryPersistence = registryPersistence;
            this.dbExecutor = dbExecutor;
        }

        public void Prune(CancellationToken token)
        {
            // Nothing is removed unless the count is strictly above the upper threshold; a count
            // equal to it is left alone.
            var existingEntryCount = readOnlyRegistryPersistence.CountCloudViewEntries();
            if (existingEntryCount > CLOUD_VIEW_ENTRY_UPPER_THRESHOLD)
            {
                // The target is measured against the lower threshold, not the upper one. For
                // example, with thresholds of 1000 and 800 and a count of 1050, 250 entries are
                // requested for removal.
                RemoveEntries(existingEntryCount - CLOUD_VIEW_ENTRY_LOWER_THRESHOLD, token);
            }
        }

        private void RemoveEntries(long entriesToRemove, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            logger.DebugFormat("Trying to remove {0} cloud view entries from DB.", entriesToRemove);
            long alreadyRemoved = 0;
            // ToList reads every candidate ID before any folder is cleared, so the sequence is
            // complete before the per-folder transactions begin changing the data.
            foreach (var entry in readOnlyRegistryPersistence.GetCloudEntryIdsToPrune().ToList())
            {
                token.ThrowIfCancellationRequested();

                alreadyRemoved += ClearCloudViewFolder(entry);
                // Whole folders are cleared, so the total can overshoot the target. With 250
                // requested and folders holding 200 and 120 entries, 320 are removed before the
                // loop stops.
                if (alreadyRemoved >= entriesToRemove)
                {
                    break;
                }
            }
            logger.DebugFormat("Clearing folders contents removed {0} entries.", alreadyRemoved);
        }

        private int ClearCloudViewFolder(string cloudEntryId)
        {
            int removedEntriesInFolder = 0;

            // The count and the status change run in one transaction on the RegistryPersistence
            // handed to the lambda, not on the read-only field. The captured local carries the
            // count back out.
            dbExecutor.ExecuteTransactional<RegistryPersistence>(_registryPersistence => {
                removedEntriesInFolder = _registryPersistence.ClearCloudViewContent(cloudEntryId);
                // The status is updated only when the folder actually lost entries, so folders
                // that were already empty keep their status.
                if (removedEntriesInFolder > 0) _registryPersistence.UpdateStatusById(cloudEntryId, Model.Registry.RegistryStatus.RegisteredInCloudView, Model.Registry.RegistryStatus.CloudViewPopulated);
            });

            return removedEntriesInFolder;
        }
    }
}
