/*
 * Stores a per-user timeline cursor, which is the Id of the first timeline event the timeline
 * client returns, in UserPersistence. GetCursorForUser asks the client for a single entry and
 * returns its Id, or null when nothing comes back. SyncUser passes that cursor along when it marks
 * a user as synced. InitTimelineId fills LastTimelineId only while it is still unset. The
 * InitTimelineId overloads chain down to the UserData form, and the persistence overloads let a
 * caller pass a different instance than the injected one.
 */
using TorneTor.Common.Config;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using log4net;
using System;

namespace TorneTor.Resource
{
    public class UserResource
    {
        private readonly UserPersistence userPersistence;
        private readonly TimelineRestClient timelineRestClient;
        private readonly SettingsResource settingsResource;

        public UserResource(UserPersistence userPersistence, TimelineRestClient timelineRestClient, SettingsResource settingsResource)
        {
            this.userPersistence = userPersistence;
            this.timelineRestClient = timelineRestClient;
            this.settingsResource = settingsResource;
        }

        public void UnSyncUser(string userId)
        {
            userPersistence.UnSyncUser(userId);
        }

        public void SyncUser(string userId)
        {
            userPersistence.SyncUser(userId, GetCursorForUser(userId));
        }

        public void InitTimelineId(string userId)
        {
            InitTimelineId(userPersistence, userId);
        }

        public void InitTimelineId(UserPersistence _userPersistence, string userId)
        {
            InitTimelineId(_userPersistence, _userPersistence.LoadUser(userId));
        }

        public void InitTimelineId(UserPersistence _userPersistence, UserData user)
        {
            // A missing user, or a LastTimelineId that is already set, leaves the stored data
            // unchanged, so repeated calls never move an existing cursor.
            if (user != null && user.LastTimelineId == null)
            {
                _userPersistence.UpdateLastTimelineId(user.Id, GetCursorForUser(user.Id));
            }
        }

        private string GetCursorForUser(String userId)
        {
            TimelineSearchResults timelineSearchResults = timelineRestClient.GetTimelineEvents(userId, DateTime.MinValue, 0, 1, null);
            // A null result or an empty Entries list gives null, and callers store that null as
            // the cursor without checking it.
            if (timelineSearchResults != null && timelineSearchResults.Entries.Count > 0)
            {
                return timelineSearchResults.Entries[0].Id;
            }
            return null;
        }
    }
}
