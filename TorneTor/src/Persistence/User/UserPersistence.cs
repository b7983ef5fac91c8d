/*
 * Persists UserData records by id and email, with sync state, status, role, default marking and
 * the last timeline id. Users can be listed by tenant, by email or by sync state.
 */
using System.Collections.Generic;
using TorneTor.Rest.Clients.User;

namespace TorneTor.Persistence.User
{
    public interface UserPersistence
    {
        long Count { get; }

        void StoreUser(UserData user);

        /// <summary>
        /// Takes an email and returns a single UserData, while LoadByEmail returns every match as a
        /// sequence.
        /// </summary>
        UserData GetAnyUser(string email);

        IEnumerable<string> GetEmailAddresses();

        void SetAsDefault(string id, string email);

        bool HasDifferentUserThanForTenant(string userId, string tenantId);

        UserData LoadUser(string id);

        List<UserData> LoadAllUsers();

        List<UserData> LoadAllSyncingUsers();

        List<UserData> LoadByTenantId(string tenantId);

        List<UserData> LoadUnsyncableUsers();

        IEnumerable<UserData> LoadByEmail(string email);

        void SyncUser(string id, string lastEvent);

        void UnSyncUser(string id);

        void Delete(string id);

        bool UpdateLastTimelineId(string userId, string timelineId);

        void SetStatus(string userId, string status);

        void SetStatusByEmail(string email, string status);

        void SetRole(string userId, string role);

        void DeleteAll();
    }
}
