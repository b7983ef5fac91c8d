/*
 * Lists the timeline entry types it handles and dispatches one entry for a given user.
 */
using System.Collections.Generic;
using TorneTor.Rest.Clients.Timeline;

namespace TorneTor.Service.Sync
{
    public interface DispatcherConfiguration
    {
        List<string> GetDispatchedTypes();
        void Dispatch(TimelineEntry entry, string userId);
    }
}
