/*
 * Keeps user accounts in a SQLite User table through Dapper, with one row per Id and possibly
 * several rows per email. The constructor creates the table, and the other methods read or change
 * rows by id, email or tenant. Within an email one row can be marked IsDefault, and email lookups
 * and full listings sort that row first. SyncUser sets the Syncing flag and LastTimelineId
 * together when a user starts syncing.
 */
using TorneTor.Persistence.Db;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using Dapper;
using Ninject;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace TorneTor.Persistence.User
{
    public class UserPersistenceDb : UserPersistence
    {
        private readonly DbConnectionProvider connectionProvider;

        [Inject]
        public UserPersistenceDb(DbConnectionProvider connectionProvider) {
            this.connectionProvider = connectionProvider;
            this.EnsureTableExists();
        }

        private void EnsureTableExists() {
            SqlMapper.Execute(connectionProvider.GetConnection(), "CREATE TABLE IF NOT EXISTS User " +
                "( Id VARCHAR(36) PRIMARY KEY, Email VARCHAR(256), TenantId VARCHAR(36), IsDefault INTEGER, Syncing INTEGER, LastTimelineId VARCHAR(36), Role VARCHAR(36), Status VARCHAR(36))");
        }

        public UserData GetAnyUser(string email)
        {
            // Returns the default row for the email when there is one, otherwise any matching row,
            // or null when the email has no rows.
            var users = SqlMapper.Query<UserData>(connectionProvider.GetConnection(), "SELECT * FROM User WHERE Email = @Email ORDER BY IsDefault DESC LIMIT 1",new { Email = email });
            if (!users.Any()) return null;

            return users.First();
        }

        public IEnumerable<string> GetEmailAddresses()
        {
            // DISTINCT returns each email once, even when several user rows share it.
            return SqlMapper.Query<string>(connectionProvider.GetConnection(), "SELECT DISTINCT Email FROM User");
        }

        public void SetStatusByEmail(string email, string status) {
            SqlMapper.Execute(connectionProvider.GetConnection(), "UPDATE User SET Status = @Status WHERE Email = @Email", new { Email = email, Status = status });
        }

        public void StoreUser(UserData user) {
            // INSERT OR IGNORE keeps an existing row with the same Id unchanged; LastTimelineId is
            // not written here, so new rows start without one.
            SqlMapper.Execute(connectionProvider.GetConnection(), "INSERT OR IGNORE INTO User (Id, Email, TenantId, IsDefault, Syncing, Role, Status) VALUES (@Id, @Email, @TenantId, @IsDefault, @Syncing, @Role, @Status)", user);
        }

        public void SetAsDefault(string id, string email) {
            // Sets IsDefault to 1 on the given id and 0 on every other row with that email, which
            // leaves at most one default per email; if the id is not among that email's rows, all
            // of them become 0.
            SqlMapper.Execute(this.connectionProvider.GetConnection(), "UPDATE User SET IsDefault = CASE WHEN Id = @USER_ID THEN 1 ELSE 0 END WHERE Email = @EMAIL", new { USER_ID = id, EMAIL = email });
        }

        public void SyncUser(string id, string lastEvent) {
            // The Syncing <> 1 condition makes this do nothing for a user who is already syncing,
            // so that user's LastTimelineId is kept rather than overwritten by lastEvent.
            SqlMapper.Execute(this.connectionProvider.GetConnection(), "UPDATE User SET Syncing = 1, LastTimelineId = @LastTimelineId WHERE Id = @USER_ID AND Syncing <> 1", new { USER_ID = id, LastTimelineId = lastEvent });
        }

        public void UnSyncUser(string id) {
            SqlMapper.Execute(this.connectionProvider.GetConnection(), "UPDATE User SET Syncing = 0 WHERE Id = @USER_ID", new { USER_ID = id });
        }

        public bool HasDifferentUserThanForTenant(string userId, string tenantId) {
            // True when at least one other user row has the same tenant; the row for userId itself
            // is excluded.
            return SqlMapper.ExecuteScalar(this.connectionProvider.GetConnection(), "SELECT 1 FROM User WHERE TenantId = @TenantId AND Id != @Id LIMIT 1", new { TenantId = tenantId, Id = userId }) != null;
        }

        public List<UserData> LoadAllUsers() {
            return SqlMapper.Query<UserData>(connectionProvider.GetConnection(), "SELECT * FROM User ORDER BY IsDefault DESC").ToList();
        }


        public List<UserData> LoadAllSyncingUsers() {
            return SqlMapper.Query<UserData>(connectionProvider.GetConnection(), "SELECT * FROM User WHERE Syncing = 1 ORDER BY IsDefault DESC").ToList();
        }

        public List<UserData> LoadByTenantId(string tenantId) {
            return SqlMapper.Query<UserData>(connectionProvider.GetConnection(), "SELECT * FROM User WHERE TenantId = @TENANT_ID", new { TENANT_ID = tenantId }).ToList();
        }

        public IEnumerable<UserData> LoadByEmail(string email)
        {
            return SqlMapper.Query<UserData>(connectionProvider.GetConnection(), "SELECT * FROM User WHERE Email = @Email", new { Email = email });
        }

        public List<UserData> LoadUnsyncableUsers()
        {
            // A user counts as unsyncable when the status is deleted, blocked or logout, or when
            // the role is guest.
            return SqlMapper.Query<UserData>(connectionProvider.GetConnection(), "SELECT * FROM User WHERE Status = @Deleted OR Status = @Blocked OR Status = @Logout OR Role = @Guest", new { Deleted = "deleted", Blocked = "blocked", Logout = "logout", Guest = "guest"}).ToList();
        }

        public void Delete(string id)
        {
            SqlMapper.Execute(this.connectionProvider.GetConnection(), "DELETE FROM User WHERE Id = @ID", new { ID = id });
        }

        public bool UpdateLastTimelineId(string userId, string timelineId)
        {
            // Id is the primary key, so at most one row changes, and the result is false when no
            // user has that id.
            return SqlMapper.Execute(connectionProvider.GetConnection(), "UPDATE User SET LastTimelineId = @LastTimelineId WHERE Id = @Id", new { LastTimelineId = timelineId, Id = userId }) == 1;
        }

        public UserData LoadUser(string id)
        {
            // Returns null when no user has the id.
            return SqlMapper.Query<UserData>(connectionProvider.GetConnection(), "SELECT * FROM User WHERE Id = @Id", new { Id = id }).FirstOrDefault();
        }

        public void SetStatus(string userId, string status)
        {
            SqlMapper.Execute(connectionProvider.GetConnection(), "UPDATE User SET Status = @Status WHERE Id = @Id", new { Status = status, Id = userId });
        }

        public void SetRole(string userId, string role)
        {
            SqlMapper.Execute(connectionProvider.GetConnection(), "UPDATE User SET Role = @Role WHERE Id = @Id", new { Role = role, Id = userId });
        }

        public void DeleteAll() {
            SqlMapper.Execute(connectionProvider.GetConnection(), "DELETE FROM User");
        }

        public long Count
        {
            get
            {
                // COUNT(*) counts every row, so several rows for one email each add to the total.
                return SqlMapper.ExecuteScalar<long>(connectionProvider.GetConnection(), "SELECT COUNT(*) FROM User");
            }
        }

    } // UserPersistenceDb
} // TorneTor.Persistence.User
