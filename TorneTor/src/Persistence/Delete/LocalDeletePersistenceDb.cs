/*
 * Stores pending local deletions in a LocalDelete table through Dapper, keyed by entity id. The
 * constructor creates the table when it is missing, so the schema exists before any read or write.
 * After that, callers store entries, page through them and remove them one entity at a time.
 */
namespace TorneTor.Persistence.Delete
{
    using System.Collections.Generic;
    using System.Data;

    using TorneTor.Model.Registry;
    using TorneTor.Persistence.Db;

    using Dapper;

    using Ninject;

    public class LocalDeletePersistenceDb : LocalDeletePersistence
    {
        private readonly DbConnectionProvider connectionProvider;

        [Inject]
        public LocalDeletePersistenceDb(DbConnectionProvider connectionProvider)
        {
            this.connectionProvider = connectionProvider;
            this.EnsureTableExists();
        }

        private void EnsureTableExists()
        {
            // Runs table creation on the provider's connection. The static overload lets other
            // code create the same table on any connection.
            EnsureTableExists(this.connectionProvider.GetConnection());
        }

        public static void EnsureTableExists(IDbConnection connection)
        {
            connection.Execute("CREATE TABLE IF NOT EXISTS LocalDelete (EntityId VARCHAR(36) PRIMARY KEY, UserId VARCHAR(36), FileType INTEGER)");
        }

        public IEnumerable<LocalDeletion> GetLocalDeletions(int limit)
        {
            // Returns at most limit rows in no stated order. With buffered set, all rows are
            // loaded into memory before returning.
            return this.connectionProvider.GetConnection().Query<LocalDeletion>("SELECT * FROM LocalDelete LIMIT @Limit", new { Limit = limit }, buffered: true);
        }

        public void Store(LocalDeletion deletion)
        {
            // Values are bound by position, so they must follow the column order EntityId, UserId,
            // FileType. A second deletion for an EntityId already stored is silently ignored and
            // the first row is kept.
            this.connectionProvider.GetConnection().Execute("INSERT OR IGNORE INTO LocalDelete VALUES (@EntityId, @UserId, @FileType)", deletion);
        }

        public void Delete(string entityId)
        {
            // Deleting an id that has no row affects nothing and raises no error.
            this.connectionProvider.GetConnection().Execute("DELETE FROM LocalDelete WHERE EntityId = @EntityId", new { EntityId = entityId });
        }
    }
}
