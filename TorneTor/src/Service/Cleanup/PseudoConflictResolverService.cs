/*
 * Clears conflicts that involve no rename. Each poll loads every registry entry flagged with a
 * conflict and looks up its local conflict entry by backend and parent id. If the conflict
 * document's file is not locked, it loads all entries sharing that entity id. When none of them is
 * marked renamed, the conflict counts as a pseudo conflict and every entry is reverted through the
 * shell communication service. Unlocked documents are retried on later polls, because nothing here
 * is remembered between calls.
 */
using TorneTor.Communication.Shell;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Common.Config;
using TorneTor.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Service.Cleanup
{
    public class PseudoConflictResolverService : IServiceComponent
    {

        private readonly RegistryPersistence registryPersistence;
        private readonly ShellCommunicationService shellCommunicationService;
        private readonly FileUtils fileUtils;
        CompactLogger compactLogger;
        private ILog logger = LogManager.GetLogger(typeof(PseudoConflictResolverService));

        public PseudoConflictResolverService(RegistryPersistence registryPersistence, ShellCommunicationService shellCommunicationService, FileUtils fileUtils)
        {
            this.registryPersistence = registryPersistence;
            this.shellCommunicationService = shellCommunicationService;
            this.fileUtils = fileUtils;

            // Fallback used when the polling interval cannot be turned into a cycle count.
            int cycle = 180;
            try
            {
                // Number of polls per hour, e.g. a 20 s interval gives 3600 / 20 = 180; an
                // interval that rounds to 0 s throws and keeps the fallback.
                cycle = 3600 / Convert.ToInt32(Constants.ServicePollingInterval.TotalSeconds);
            }
            catch (Exception)
            {
            }

            compactLogger = new CompactLogger(logger, cycle);
        }

        public void DoWork()
        {
            var affectedDocuments = getConflictDocuments();
            foreach (var document in affectedDocuments)
            {
                compactLogger.DebugFormat("Conflict: backendId {0}, entityId {1}, filename {2}.", document.BackendId, document.EntityId, Obfuscator.Path(document.FileName));
                // Entries without a backend or parent id cannot be matched to a local conflict
                // entry and are only logged.
                if (document.BackendId != null && document.ParentId != null)
                {
                    var localConflictEntry = registryPersistence.GetLocalConflictEntry(document.BackendId, document.ParentId);
                    if (localConflictEntry != null)
                    {
                        string filePath = DataPathUtils.GetDocumentFilePath(localConflictEntry.UserId, localConflictEntry.EntityId);
                        // A locked document file skips this conflict for this poll; it is checked
                        // again on the next DoWork call.
                        if (!fileUtils.isDocumentLocked(filePath))
                        {
                            List<RegistryEntry> entries = registryPersistence.LoadByEntityId(localConflictEntry.EntityId).ToList();
                            if (entries == null || entries.Count <= 0)
                            {
                                compactLogger.Error("Conflict found without conflict documents.");

                            }
                            else if (isPseudoConflict(entries))
                            {
                                compactLogger.DebugFormat("Local conflict document was not changed. BackendId: {0}, EntityId: {1}, Filepath: {2}", localConflictEntry.BackendId, localConflictEntry.EntityId, Obfuscator.Path(filePath));
                                try
                                {
                                    // Reverts run in list order; if one throws, the ones before it
                                    // stay reverted and the rest are skipped.
                                    entries.ForEach(e => { shellCommunicationService.RevertChanges(e); });
                                } catch (Exception ex)
                                {
                                    logger.ErrorFormat("An error occurred for conflict BackendId: {0}, EntityId: {1}, Filepath: {2}", localConflictEntry.BackendId, localConflictEntry.EntityId, Obfuscator.Path(filePath), ex);
                                }
                            }
                        }
                    }
                }
            }
        }

        private List<RegistryEntry> getConflictDocuments()
        {
            return registryPersistence.GetAllEntriesWithConflicts().ToList();
        }

        /// <summary>
        /// A single entry carrying the RENAMED flag makes the conflict real; an empty list would
        /// count as pseudo, but the caller handles that case first.
        /// </summary>
        private bool isPseudoConflict(IEnumerable<RegistryEntry> entries)
        {
            return !entries.Any(e => e.ChangeType.HasFlag(RegistryChangeType.RENAMED));
        }
    }
}
