/*
 * Reports the timeline types it dispatches and handles batches of timeline entries.
 */
using System.Collections.Generic;
using TorneTor.Rest.Clients.Timeline;

namespace TorneTor.Service.Sync
{
    public interface DispatcherService
    {
        List<string> GetDispatchedTypes();
        void HandleEvents(IEnumerable<TimelineEntry> entries);
    }
}
