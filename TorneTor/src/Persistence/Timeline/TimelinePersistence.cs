/*
 * Keeps TimelineEntry events per user, each with a TimelineEntryStatus among NEW, STARTED,
 * FINISHED, SKIPPED and FAILED. Callers can query events by status, document or collection, and
 * update statuses one at a time or over a time range.
 */
using System;
using System.Collections.Generic;
using TorneTor.Rest.Clients.Timeline;

namespace TorneTor.Persistence.Timeline
{
    public enum TimelineEntryStatus
    {
        NEW,
        STARTED,
        FINISHED,
        SKIPPED,
        FAILED
    }

    public interface TimelinePersistence
    {
        void StoreTimelineEntries(List<TimelineEntry> entries, string userId);

        DateTime? GetLastEventTimeForUser(string userId);

        void DeleteTimelineEntry(string id);

        List<TimelineEntry> GetEventsWithStatus(TimelineEntryStatus status);

        List<TimelineEntry> GetEventsNotWithStatus(TimelineEntryStatus status);

        List<TimelineEntry> GetEventsWithDocumentId(string documentId);

        /// <summary>
        /// Searches from startDate for the next event of a document whose type is in the given
        /// array; the collection variant does the same by collection id.
        /// </summary>
        TimelineEntry FindNextDocumentEventWithType(string documentId, DateTime startDate, string[] types);

        TimelineEntry FindNextCollectionEventWithType(string collectionId, DateTime startDate, string[] types);

        bool UpdateEventStatus(string id, TimelineEntryStatus status);

        void UpdateEventStatusesForDocumentIdBetween(string documentId, DateTime start, DateTime end, TimelineEntryStatus status);

        void ResetTimelineEntryStates();

        void CleanUpEvents();

        void DeleteAll();
    }
}
