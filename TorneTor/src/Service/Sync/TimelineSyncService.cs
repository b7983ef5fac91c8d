/*
 * Pulls new timeline entries from the server for each relevant user and stores them for
 * TimelineDispatcherService to apply. DoWork returns at once while the static pause flag is set.
 * Otherwise it pages through each user's timeline from their last stored id, asking only for the
 * types the dispatcher configuration handles. Each page is saved together with the new cursor in
 * one transaction. Failures are caught per user, and old events are cleaned up after every pass.
 */
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Timeline;
using TorneTor.Persistence.User;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Clients.User;
using TorneTor.Rest.Exceptions;
using log4net;
using Ninject;
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Service.Sync
{
    public class TimelineSyncService : IServiceComponent
    {
        private ILog logger = LogManager.GetLogger(typeof(TimelineSyncService));

        private readonly UserPersistence userPersistence;
        private readonly TimelinePersistence timelinePersistence;
        private readonly DispatcherConfiguration dispatcherConfiguration;
        private readonly RegistryPersistence registryPersistence;
        private readonly SettingsResource settingsResource;
        private ITimelineRestClient timelineRestClient;
        private readonly ConnectivityTracker connectivityTracker;
        private readonly DbExecutor dbExecutor;
        /// <summary>
        /// Static, so Pause and Resume affect every instance. DoWork checks it once at the start,
        /// so a pass already running finishes.
        /// </summary>
        private static bool pauseTimelineSync = false;

        [Inject]
        public TimelineSyncService(ITimelineRestClient timelineRestClient, UserPersistence userPersistence, TimelinePersistence timelinePersistence, RegistryPersistence registryPersistence, DispatcherConfiguration dispatcherConfiguration, SettingsResource settingsResource, ConnectivityTracker connectivityTracker, DbExecutor dbExecutor)
        {
            this.timelineRestClient = timelineRestClient;
            this.userPersistence = userPersistence;
            this.timelinePersistence = timelinePersistence;
            this.registryPersistence = registryPersistence;
            this.dispatcherConfiguration = dispatcherConfiguration;
            this.connectivityTracker = connectivityTracker;
            this.settingsResource = settingsResource;
            this.dbExecutor = dbExecutor;
        }

        public void DoWork()
        {
            if (pauseTimelineSync)
            {
                return;
            }
            else
            {
                foreach (var user in GetUsers())
                {
                    try
                    {
                        SyncTimelineEventsForUser(user);
                    }
                    catch (NotConnectedException)
                    {
                        // Marks the backend unreachable for other components; later users in the
                        // same pass are still tried.
                        this.connectivityTracker.IsConnectedToBackend = false;
                        logger.Debug("Cannot retrieve new timeline events since we're not connected to the internet.");
                    }
                    catch (System.Exception e)
                    {
                        logger.Error(e);
                    }
                }

                // Runs after all users, whatever their outcome.
                CleanUp();
            }
        }

        private void SyncTimelineEventsForUser(UserData user)
        {
            TimelineSearchResults result = null;
            // Keeps fetching while a page is full. With MaxRows 100 and 237 new events the pages
            // are 100, 100 and 37; with exactly 200, a third, empty page ends the loop.
            do
            {
                result = timelineRestClient.Scroll(user.Id, user.LastTimelineId, dispatcherConfiguration.GetDispatchedTypes(), timelineRestClient.MaxRows);
                // A null or empty page ends paging for this user without moving the cursor.
                if (result == null || result.Entries.Count == 0)
                {
                    break;
                }

                var lastId = result.Entries.Last().Id;
                // Entries and the new LastTimelineId go through one ExecuteTransactional call, so
                // stored events and the cursor move together. The lambda parameters are the
                // instances the executor supplies and hide the injected fields.
                dbExecutor.ExecuteTransactional((TimelinePersistence timelinePersistence, UserPersistence userPersistence) =>
                {
                    timelinePersistence.StoreTimelineEntries(result.Entries, user.Id);
                    userPersistence.UpdateLastTimelineId(user.Id, lastId);
                });
                // The in-memory cursor advances only after the transaction returns, so the next
                // Scroll starts after this page.
                user.LastTimelineId = lastId;
            }
            while (result.Entries.Count == timelineRestClient.MaxRows);
        }

        private void CleanUp()
        {
            timelinePersistence.CleanUpEvents();
        }

        private List<UserData> GetUsers()
        {
            // In cloud view every stored user with status "active" is synced; otherwise the
            // persistence's own syncing-user query decides.
            if (settingsResource.UseCloudView)
            {
                // ToList fixes the user set before the loop starts.
                return GetCloudViewUsers().ToList();
            }
            else
            {
                return GetSyncingUsers().ToList();
            }
        }

        private IEnumerable<UserData> GetSyncingUsers()
        {
            return userPersistence.LoadAllSyncingUsers();
        }

        private IEnumerable<UserData> GetCloudViewUsers()
        {
            var users = userPersistence.LoadAllUsers();
            var syncingUsers = users.Where(u => u.Status == "active");
            return syncingUsers;
        }

        public static void Pause()
        {
            TimelineSyncService.pauseTimelineSync = true;
        }

        public static void Resume()
        {
            TimelineSyncService.pauseTimelineSync = false;
        }
    }
}
