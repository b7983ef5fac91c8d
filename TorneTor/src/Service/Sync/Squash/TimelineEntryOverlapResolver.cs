/*
 * Marks timeline entries that a later entry makes redundant. The squasher walks the entries from
 * last to first and passes each one to an ordered list of checkers. Each checker remembers the
 * start events it has seen, compared with its own comparer, and reports a later-visited entry as
 * redundant when its type is a following type and an equal start event is remembered. The first
 * checker that reports redundancy decides, and the checkers after it never see that entry. Result
 * pairs come back in the original input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Service.Sync.Squash.Comparer;

namespace TorneTor.Service.Sync.Squash
{
    /// <summary>
    /// Keeps, per comparer key, the start events already visited and flags entries whose type
    /// follows such a start event.
    /// </summary>
    internal class TimelineEntryRedundancyChecker
    {
        /// <summary>
        /// Uses the given comparer, so "contains" means equal user id and equal configured details,
        /// not reference equality.
        /// </summary>
        private readonly ISet<TimelineEntry> startEvents;

        private readonly string startEventType;

        private readonly ISet<string> followingEventTypes;

        public TimelineEntryRedundancyChecker(IEqualityComparer<TimelineEntry> comparer, string startEventType,
            ISet<string> followingEventTypes)
        {
            startEvents = new HashSet<TimelineEntry>(comparer);
            this.startEventType = startEventType;
            this.followingEventTypes = followingEventTypes;
        }

        public TimelineEntryRedundancyChecker(IEqualityComparer<TimelineEntry> comparer, string startEventType,
            string followingEventType) : this(comparer, startEventType, new HashSet<string>() {followingEventType})
        {}

        /// <summary>
        /// The start type is also the only following type, so among equal-keyed events of this type
        /// only the first one visited is not redundant.
        /// </summary>
        public TimelineEntryRedundancyChecker(IEqualityComparer<TimelineEntry> comparer, string startEventType)
            : this(comparer, startEventType, startEventType)
        {}

        /// <summary>
        /// Checks redundancy before recording, so an entry of a type that is both start and
        /// following type is compared against earlier-visited events only and then stored. A
        /// redundant entry returns early and is never stored.
        /// </summary>
        public bool IsRedundant(TimelineEntry entry)
        {
            if (followingEventTypes.Contains(entry.Type) && startEvents.Contains(entry))
            {
                return true;
            }
            if (startEventType == entry.Type)
            {
                startEvents.Add(entry);
            }
            return false;
        }
    }


    /// <summary>
    /// Flags redundant timeline entries using a fixed, ordered set of checkers held by the
    /// instance.
    /// </summary>
    public class TimelineEntrySquasher
    {
        /// <summary>
        /// Document events are keyed by document id, collection membership events also by
        /// collection, and folder and collection events by their own ids; the user id is always
        /// part of the key.
        /// </summary>
        private static readonly EntryDetailsComparer documentIdComparer = new EntryDetailsComparer("document-id");

        private static readonly EntryDetailsComparer documentIdAndCollectionIdComparer =
            new EntryDetailsComparer("document-id", "collection");

        private static readonly EntryDetailsComparer folderIdComparer = new EntryDetailsComparer("folder");
        private static readonly EntryDetailsComparer collectionIdComparer = new EntryDetailsComparer("collection");

        /// <summary>
        /// Order matters because IsRedundant stops at the first checker that flags an entry. An
        /// entry caught by the delete checker is therefore never recorded as a rename or
        /// new-version start event.
        /// </summary>
        private readonly List<TimelineEntryRedundancyChecker> redundancyCheckers = new List<TimelineEntryRedundancyChecker>()
        {
            // Start with DELETE, because it "overrules" all other events. In particular, this is important for RENAME + DELETE.
            new TimelineEntryRedundancyChecker(
                comparer: documentIdComparer,
                startEventType: "document-deleted",
                followingEventTypes: new HashSet<string>() {
                    "document-renamed",
                    "document-new-version-uploaded",
                    "document-reverted",
                    "document-lock-added",
                    "document-lock-removed",
                    "document-ownership-changed",
                    "document-added-to-collection",
                    "document-removed-from-collection",
                    "document-moved-to-folder",
                    "document-added-to-folder",
                    "document-removed-from-folder"
                }),
            new TimelineEntryRedundancyChecker(
                comparer: documentIdComparer,
                startEventType: "document-new-version-uploaded",
                followingEventTypes: new HashSet<string>() {
                    "document-new-version-uploaded",
                    "document-renamed",
                    "document-reverted"
                }),

            // Cannot start with DOCUMENT_NEW_VERSION_UPLOADED earlier because we must be able to filter out latter events after a DOCUMENT_RENAME event.
            new TimelineEntryRedundancyChecker(
                comparer: documentIdComparer,
                startEventType: "document-renamed"),
            new TimelineEntryRedundancyChecker(
                comparer: documentIdAndCollectionIdComparer,
                startEventType: "document-removed-from-collection",
                followingEventTypes: new HashSet<string>() {
                    "document-added-to-collection",
                    "document-added-to-folder",
                    "document-moved-to-folder"
                }),
            new TimelineEntryRedundancyChecker(
                comparer: documentIdAndCollectionIdComparer,
                startEventType: "document-moved-to-folder",
                followingEventTypes: new HashSet<string>() {
                    "document-moved-to-folder",
                    "document-added-to-folder"
                }),

            // Start with DELETE, because it "overrules" all other events.
            new TimelineEntryRedundancyChecker(
                comparer: folderIdComparer,
                startEventType: "folder-deleted",
                followingEventTypes: new HashSet<string>() {
                    "folder-moved",
                    "folder-renamed",
                    "folder-shared",
                    "folder-unshared"
                }),
            new TimelineEntryRedundancyChecker(comparer: folderIdComparer,
                startEventType: "folder-renamed"),
            new TimelineEntryRedundancyChecker(comparer: folderIdComparer,
                startEventType: "folder-moved"),
            new TimelineEntryRedundancyChecker(comparer: folderIdComparer,
                startEventType: "folder-shared"),
            new TimelineEntryRedundancyChecker(comparer: folderIdComparer,
                startEventType: "folder-unshared"),

            new TimelineEntryRedundancyChecker(comparer: collectionIdComparer,
                startEventType: "collection-shared"),
            new TimelineEntryRedundancyChecker(comparer: collectionIdComparer,
                startEventType: "collection-unshared"),
        };

        /// <summary>
        /// Example: input renamed A, renamed A, deleted A. Deleted A is visited first and recorded,
        /// then both renames match it in the delete checker, giving true, true, false. The first
        /// Reverse buffers the entries and Select runs the checkers as the result is enumerated.
        /// </summary>
        public IEnumerable<Tuple<TimelineEntry, bool>> Apply(IEnumerable<TimelineEntry> entries)
        {
            return entries
                .Reverse() // Reverse since it is easier and more efficient to add them in reverse order
                .Select(e => AddRedundancyInformation(e)) // Attach redundancy information
                .Reverse(); // Reverse back such that order is as before
        }

        private Tuple<TimelineEntry, bool> AddRedundancyInformation(TimelineEntry e)
        {
            return Tuple.Create(e, IsRedundant(e));
        }

        /// <summary>
        /// Returns true on the first checker that flags the entry, so any checker after it neither
        /// tests nor records the entry.
        /// </summary>
        private bool IsRedundant(TimelineEntry e)
        {
            foreach (var c in redundancyCheckers)
            {
                if (c.IsRedundant(e))
                {
                    return true;
                }
            }
            return false; // Found no redundancy
        }
    }
}
