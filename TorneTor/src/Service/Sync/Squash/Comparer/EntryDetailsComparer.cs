/*
 * Equality comparer for timeline entries: two entries are equal when their user ids and each
 * configured string detail match, and the hash code is built from those same values.
 */
using System.Collections.Generic;
using TorneTor.Rest.Clients.Timeline;

namespace TorneTor.Service.Sync.Squash.Comparer
{
    internal class EntryDetailsComparer : IEqualityComparer<TimelineEntry>
    {
        private readonly IEnumerable<string> details;

        public EntryDetailsComparer(IEnumerable<string> details)
        {
            this.details = details;
        }

        /// <summary>
        /// Copies the params array into a new list, so later changes to the caller's array have no
        /// effect.
        /// </summary>
        public EntryDetailsComparer(params string[] details)
            : this(new List<string>(details))
        {}

        public bool Equals(TimelineEntry e1, TimelineEntry e2)
        {
            return e1.UserId == e2.UserId
                   && DetailsEqual(e1, e2);
        }

        private bool DetailsEqual(TimelineEntry e1, TimelineEntry e2)
        {
            foreach (var detail in details)
            {
                if (e1.GetStringDetail(detail) != e2.GetStringDetail(detail))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Hashes the same fields that Equals compares, so equal entries get equal hashes. Null
        /// values are skipped, so a null user id adds nothing: 17 stays 17 before the details are
        /// mixed in.
        /// </summary>
        public int GetHashCode(TimelineEntry entry)
        {
            // Combine hash codes like in com.google.common.base.Objects of Google's Guava libraries

            int hashCode = 17;
            if (entry.UserId != null)
            {
                hashCode = (hashCode*23) + entry.UserId.GetHashCode();
            }

            // Add all details of TimelineEntry
            foreach (string detail in details)
            {
                var stringDetail = entry.GetStringDetail(detail);
                if (stringDetail != null)
                {
                    hashCode = (hashCode*23) + stringDetail.GetHashCode();
                }
            }

            return hashCode;
        }
    }
}
