using System;
using System.Collections.Generic;
using TorneTor.Resource;
using TorneTor.Rest.Clients.OAuth;
using Ninject;
using RestSharp;

namespace TorneTor.Rest.Clients.Timeline
{
    public interface ITimelineRestClient
    {
        /// <summary>
        /// At most <paramref name="rows"/> events of the given types after the event
        /// <paramref name="lastTimelineId"/> (from the start when null), oldest first.
        /// </summary>
        TimelineSearchResults Scroll(string userId, string lastTimelineId, List<string> types, int rows);

        int MaxRows { get; }
    }

    public class TimelineRestClient : AuthenticatedRestClient, ITimelineRestClient
    {
        [Inject]
        public TimelineRestClient(IOAuthInfoProvider oAuthInfoProvider, SettingsResource settingsResource) : base(oAuthInfoProvider, settingsResource)
        {
        }

        public int MaxRows
        {
            get { return 100; }
        }

        public TimelineSearchResults Scroll(string userId, string lastTimelineId, List<string> types, int rows)
        {
            var request = NewRequest("timeline", Method.GET);
            AddQuery(request, "after", lastTimelineId);
            AddQuery(request, "types", types);
            AddQuery(request, "rows", rows);
            return Execute<TimelineSearchResults>(userId, request);
        }

        /// <summary>
        /// Events since <paramref name="from"/>, newest first, paged by offset and limit; all types
        /// when <paramref name="types"/> is null.
        /// </summary>
        public TimelineSearchResults GetTimelineEvents(string userId, DateTime from, int offset, int limit, List<string> types)
        {
            var request = NewRequest("timeline/events", Method.GET);
            AddQuery(request, "from", from);
            AddQuery(request, "offset", offset);
            AddQuery(request, "limit", limit);
            AddQuery(request, "types", types);
            return Execute<TimelineSearchResults>(userId, request);
        }
    }
}
