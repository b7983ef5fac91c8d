using System;
using System.Collections.Generic;

namespace TorneTor.Rest.Clients.Timeline
{
    /// <summary>
    /// One event of the server's timeline. Details holds the event's data under kebab-case keys
    /// ("document-id", "collection", "folder", ...).
    /// </summary>
    public class TimelineEntry
    {
        public string Id { get; set; }

        public string UserId { get; set; }

        public string Type { get; set; }

        public string Creator { get; set; }

        public DateTime Timestamp { get; set; }

        public Dictionary<string, object> Details { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Null when the detail is missing or not a string.
        /// </summary>
        public string GetStringDetail(string key)
        {
            return Details != null && Details.TryGetValue(key, out var value) ? value as string : null;
        }
    }

    public class TimelineSearchResults
    {
        public List<TimelineEntry> Entries { get; set; } = new List<TimelineEntry>();
    }
}
