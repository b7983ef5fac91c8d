namespace TorneTor.Migration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using TorneTor.Resource;

    using log4net;

    using Ninject;

    /// <summary>
    /// The central resource for data migration.
    /// 
    /// Please make sure to use migrate data in upating manner, ie. <code>Folder.HasShareLinks |= IsSharedFolderRoot</code> instead of <code>Folder.HasShareLinks = IsSharedFolderRoot</code>=.
    /// This is necessary, since <see cref="MigrationResource"/> gets only run a single time and afterwards not anymore when updating.
    /// </summary>
    public class MigrationResource
    {
        private readonly SettingsResource settingsResource;

        private int isMigrationRunning;

        #region Logger

        private ILog logger = LogManager.GetLogger(typeof(MigrationResource));

        #endregion Logger

        #region Steps

        private readonly List<IDataMigrationStep> stepsAvailable = new List<IDataMigrationStep>();

        #endregion Steps

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationResource"/> class.
        /// </summary>
        /// <param name="settingsResource">The settings resource.</param>
        /// <param name="metadataUpdateStep">The metadata update step.</param>
        /// <param name="removeDeletedSharedFoldersStep">The remove deleted shared folders step.</param>
        /// <param name="deleteLogFilesStep">The delete log files step.</param>
        [Inject]
        public MigrationResource(SettingsResource settingsResource, MetadataUpdateStep metadataUpdateStep, RemoveDeletedSharedFoldersStep removeDeletedSharedFoldersStep, DeleteLogFilesStep deleteLogFilesStep)
        {
            this.settingsResource = settingsResource;

            this.stepsAvailable.Add(metadataUpdateStep);
            this.stepsAvailable.Add(removeDeletedSharedFoldersStep);
            this.stepsAvailable.Add(deleteLogFilesStep);
        }

        /// <summary>
        /// Runs the migration.
        /// </summary>
        public void RunAsync()
        {
            Task.Run(() => this.Run());
        }


        /// <summary>
        /// Runs the migration.
        /// </summary>
        public void Run()
        {
            // Only the caller that swaps 0 to 1 runs the migration; a concurrent call sees 1 and
            // returns without touching the settings.
            if (Interlocked.Exchange(ref this.isMigrationRunning, 1) == 1)
            {
                this.logger.Warn("Migration is already in progress. Not starting again.");
                return;
            }

            // Any exception from a step is logged and swallowed; the level stays at the last
            // finished step.
            try
            {
                this.PerformDataMigration();
            }
            catch (Exception e)
            {
                this.logger.Error("Error while performing data migration", e);
            }

            // The flag is cleared after the catch, so a failed migration can be started again
            // later.
            Interlocked.Exchange(ref this.isMigrationRunning, 0);
        }

        private void PerformDataMigration()
        {
            // Max throws on an empty list, so at least one step must be registered.
            var highestDataMigrationLevel = this.stepsAvailable.Select(step => step.DataMigrationLevel).Max();

            var dataMigrationLevel = this.settingsResource.DataMigrationLevel;

            // A stored level equal to the highest means nothing is pending.
            if (dataMigrationLevel == highestDataMigrationLevel)
            {
                this.logger.InfoFormat("Data is up to date with version '{0}', no migration needed.", highestDataMigrationLevel);
            }
            else if (dataMigrationLevel >= 0)
            {
                this.logger.InfoFormat("Performaing data migration from '{0}' -> '{1}'.", dataMigrationLevel, highestDataMigrationLevel);
                this.Migrate(dataMigrationLevel);
            }
            else
            {
                this.logger.InfoFormat("Fresh installation, not performing any data migration. Setting data migration level to '{0}'.", highestDataMigrationLevel);
                // A fresh installation skips every step by jumping straight to the highest level.
                this.settingsResource.DataMigrationLevel = highestDataMigrationLevel;
            }
        }

        private void Migrate(int dataMigrationLevel)
        {
            // Sorting by level makes steps run in ascending order whatever order they were added
            // in.
            this.stepsAvailable.Sort((x, y) => x.DataMigrationLevel.CompareTo(y.DataMigrationLevel));

            foreach (var dataMigrationStep in this.stepsAvailable)
            {
                // Only steps above the stored level run: with a stored level of 1 and steps 1, 2
                // and 3, steps 2 and 3 run.
                if (dataMigrationStep.DataMigrationLevel > dataMigrationLevel)
                {
                    this.logger.DebugFormat("Executing data migration step to '{0}' by running '{1}'.",
                        dataMigrationStep.DataMigrationLevel,
                        dataMigrationStep.GetType().Name);

                    // If a step throws, its level is not saved, so that step runs again on the
                    // next migration.
                    dataMigrationStep.Run();

                    // Ensure, that in a (abortion) case of migration, it will be continued at that step.
                    this.settingsResource.DataMigrationLevel = dataMigrationStep.DataMigrationLevel;

                    this.logger.DebugFormat("Data migration step '{0}' finished.", dataMigrationStep.GetType().Name);
                }
            }
        }
    }
}
