/*
 * Works through stored timeline entries, applies them locally through the dispatcher configuration
 * and records each entry's status in timeline persistence. DoWork retries FAILED entries before it
 * takes NEW ones. HandleEvents passes each batch through a squasher, marks redundant entries
 * SKIPPED and sends the rest to HandleEvent, checking connectivity before every entry.
 * HandleTimelineEvent turns the dispatch outcome into FINISHED, SKIPPED or FAILED in a finally
 * block and rethrows failures. The first failing entry therefore ends the batch, and later entries
 * keep their status until the next pass.
 */
using TorneTor.Persistence.Timeline;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Exceptions;
using log4net;
using Ninject;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Service.Sync
{
    public class TimelineDispatcherService : IServiceComponent, DispatcherService
    {
        private readonly TimelinePersistence timelinePersistence;
        private readonly ConnectivityTracker connectivityTracker;
        private readonly DispatcherConfiguration dispatcherConfiguration;

        private ILog logger = LogManager.GetLogger(typeof(TimelineDispatcherService));

        [Inject]
        public TimelineDispatcherService(TimelinePersistence timelinePersistence, ConnectivityTracker connectivityTracker, DispatcherConfiguration dispatcherConfiguration)
        {
            this.timelinePersistence = timelinePersistence;
            this.connectivityTracker = connectivityTracker;
            this.dispatcherConfiguration = dispatcherConfiguration;

            // Runs once at construction, before any DoWork call, so stored entry states are reset
            // before the first pass.
            timelinePersistence.ResetTimelineEntryStates();
        }

        public void DoWork()
        {
            try
            {
                // A connection error in the FAILED batch surfaces as NotConnectedException and
                // skips the NEW batch too. Other errors are caught inside HandleEvents, so the NEW
                // batch still runs.
                HandleEvents(timelinePersistence.GetEventsWithStatus(TimelineEntryStatus.FAILED));
                HandleEvents(timelinePersistence.GetEventsWithStatus(TimelineEntryStatus.NEW));
            }
            catch (NotConnectedException)
            {
                logger.Debug("Skip handling timeline events as we're not connected to the internet.");
            }
        }

        public void HandleEvents(IEnumerable<TimelineEntry> entries)
        {
            // An empty batch is skipped without creating a squasher or logging.
            var entriesCount = entries.Count();
            if (entriesCount > 0)
            {
                logger.DebugFormat("Start handling {0} events...", entriesCount);
                var squasher = new Squash.TimelineEntrySquasher();
                try
                {

                    // Apply yields pairs of an entry and a flag, where true means the squasher
                    // judged the entry redundant.
                    foreach (var entry in squasher.Apply(entries))
                    {
                        // Checked before each entry, so a connection lost mid-batch stops the loop
                        // before the next dispatch.
                        connectivityTracker.ThrowIfNotConnected();
                        if (entry.Item2)
                        {
                            logger.DebugFormat("Skipping event '{0}' ('{1}') as it was found to be redundant.", entry.Item1.Id, entry.Item1.Type);
                            timelinePersistence.UpdateEventStatus(entry.Item1.Id, TimelineEntryStatus.SKIPPED);
                        }
                        else
                        {
                            HandleEvent(entry.Item1);
                        }
                    }
                }
                catch (Exception e) when (ConnectivityTracker.IsConnectionError(e))
                {
                    // Connection errors are rethrown as NotConnectedException, so DoWork logs them
                    // at debug level and ends this pass.
                    throw new NotConnectedException(e.Message, e);
                }
                catch (Exception e)
                {
                    // Any other exception ends the batch. Rate limits and temporary errors are
                    // logged at debug level, everything else as an error.
                    if (e is TemporaryException || e is TooManyRequestsException)
                    {
                        logger.Debug("Handling timeline events failed.");
                    }
                    else
                    {
                        logger.Error("Cannot handle timeline events.", e);
                    }
                }
            }
        }

        private void HandleEvent(TimelineEntry entry)
        {
            // Dispatches only when the update to STARTED reports success; a false result leaves
            // the entry as it was.
            if (SetProcessingStarted(entry))
            {
                logger.DebugFormat("Handling timeline event '{0}': {1} (DocumentId: {2}, FolderId: {3}, CollectionId: {4})", entry.Id, entry.Type, GetDetailOrNull(entry, "document-id"), GetDetailOrNull(entry, "folder"), GetDetailOrNull(entry, "collection"));
                HandleTimelineEvent(entry, entry.UserId);
            }
        }

        private void HandleTimelineEvent(TimelineEntry entry, string userId)
        {
            // Every catch overwrites NEW. It stays NEW only if a catch block itself throws, for
            // example inside SkipObsoleteEvents, and then NEW is what finally stores.
            TimelineEntryStatus status = TimelineEntryStatus.NEW;
            var start = DateTime.Now;
            try
            {
                dispatcherConfiguration.Dispatch(entry, userId);
                status = TimelineEntryStatus.FINISHED;
            }
            catch (Resource.FolderDeletedExeption e)
            {
                logger.WarnFormat("The target folder for {0} has been deleted ({1}). Skipping.", entry, e.Message);
                status = TimelineEntryStatus.SKIPPED;
            }
            catch (Rest.Exceptions.NotFoundException e)
            {
                // file was not found on the server, event is obsolete and will not be processed 
                logger.WarnFormat("Unable to find remote data for event {0} ({1}). Skipping.", entry, e.Message);
                // A missing remote item may mean the document was removed later, in which case
                // SkipObsoleteEvents skips the stored events in between.
                SkipObsoleteEvents(entry);
                status = TimelineEntryStatus.SKIPPED;
            }
            catch (Rest.Exceptions.TooManyRequestsException)
            {
                logger.Warn("The client performed too many requests.");
                status = TimelineEntryStatus.FAILED;
                // Rethrown after setting FAILED so HandleEvents stops the batch; finally still
                // stores the status first.
                throw;
            }
            catch (TemporaryException e)
            {
                logger.InfoFormat("The event cannot be processed at this point in time: '{0}'.", e.Message);
                status = TimelineEntryStatus.FAILED;
                throw;
            }
            catch (Exception e)
            {
                logger.Error("Unable to process event " + entry, e);
                status = TimelineEntryStatus.FAILED;
                throw;
            }
            finally
            {
                logger.DebugFormat("Finished processing timeline entry '{0}' with status '{1}' in {2}ms.", entry.Id, status, (DateTime.Now).Subtract(start).TotalMilliseconds);

                // Runs on success and on failure, so the stored status always matches the outcome
                // chosen above.
                SetProcessingEndedWithStatus(entry, status);
            }
        }

        /// <summary>
        /// Leaves removal events alone. For any other entry it searches for a later removal event,
        /// first by document id and then by collection id. If one exists, this document's events
        /// from this entry's timestamp up to that removal are marked SKIPPED.
        /// </summary>
        private void SkipObsoleteEvents(TimelineEntry entry)
        {
            var documentId = GetDetailOrNull(entry, "document-id");
            var collectionId = GetDetailOrNull(entry, "collection");
            if (!IsDocumentRemovedEvent(entry))
            {
                TimelineEntry nextEvent = null;
                if (documentId != null)
                {
                    nextEvent = timelinePersistence.FindNextDocumentEventWithType(documentId, entry.Timestamp, TimelineEvents.DOCUMENT_REMOVED_EVENTS);
                }

                if (nextEvent == null && collectionId != null)
                {
                    nextEvent = timelinePersistence.FindNextCollectionEventWithType(collectionId, entry.Timestamp, TimelineEvents.DOCUMENT_REMOVED_EVENTS);
                }

                if (nextEvent != null)
                {
                    logger.Info("Event " + entry + " terminated, because document is already removed.");
                    // Only entries with a document id are marked. When the match came through the
                    // collection and the entry has no document id, nothing is updated.
                    MarkEntriesAsSkipped(entry, entry.Timestamp, nextEvent.Timestamp);
                }
            }
        }

        private bool SetProcessingStarted(TimelineEntry entry)
        {
            return timelinePersistence.UpdateEventStatus(entry.Id, TimelineEntryStatus.STARTED);
        }

        private bool SetProcessingEndedWithStatus(TimelineEntry entry, TimelineEntryStatus status)
        {
            return timelinePersistence.UpdateEventStatus(entry.Id, status);
        }

        private void MarkEntriesAsSkipped(TimelineEntry entry, DateTime start, DateTime end)
        {
            var documentId = GetDetailOrNull(entry, "document-id");
            if (documentId != null)
            {
                timelinePersistence.UpdateEventStatusesForDocumentIdBetween(documentId, start, end, TimelineEntryStatus.SKIPPED);
            }
        }

        private bool IsDocumentRemovedEvent(TimelineEntry entry)
        {
            return TimelineEvents.DOCUMENT_REMOVED_EVENTS.Contains(entry.Type);
        }

        private static string GetDetailOrNull(TimelineEntry entry, string key)
        {
            // The cast throws InvalidCastException if the detail exists but is not a string.
            return entry.Details.ContainsKey(key) ? (string)entry.Details[key] : null;
        }

        public List<string> GetDispatchedTypes()
        {
            return dispatcherConfiguration.GetDispatchedTypes();
        }
    }
}
