/*
 * Keeps queued file transfers in a FileTransfer table via Dapper, keyed by transfer Id and indexed
 * by entity and by direction. The constructor creates the table and both indexes if they are
 * missing. After that, methods insert transfers, check whether an entity has one, change statuses
 * and pull work lists ordered by priority. Dapper passes the direction and status enums as their
 * integer values.
 */
namespace TorneTor.Persistence.FileTransfer
{
    using System.Collections.Generic;
    using System.Data;

    using TorneTor.Persistence.Db;

    using Dapper;

    using Ninject;

    public class FileTransferPersistenceDb : FileTransferPersistence
    {
        private readonly DbConnectionProvider connectionProvider;

        [Inject]
        public FileTransferPersistenceDb(DbConnectionProvider connectionProvider)
        {
            this.connectionProvider = connectionProvider;

            this.EnsureTableExists();
        }

        private void EnsureTableExists()
        {
            EnsureTableExists(this.connectionProvider.GetConnection());
        }

        public static void EnsureTableExists(IDbConnection connection)
        {
            // Priority defaults to 0 when a row is inserted without it.
            connection.Execute("CREATE TABLE IF NOT EXISTS FileTransfer ( Id VARCHAR(36) PRIMARY KEY, EntityId VARCHAR(36), Direction INTEGER, Status INTEGER, Priority INTEGER NOT NULL DEFAULT 0 )");
            connection.Execute("CREATE INDEX IF NOT EXISTS EntityIndex ON FileTransfer (EntityId);");
            connection.Execute("CREATE INDEX IF NOT EXISTS DirectionIndex ON FileTransfer (Direction);");
        }

        public void Store(FileTransfer transfer)
        {
            // This is a positional insert that relies on the column order Id, EntityId, Direction,
            // Status, Priority. Inserting an Id that is already present violates the primary key,
            // and the call throws.
            this.connectionProvider.GetConnection().Execute("INSERT INTO FileTransfer VALUES (@Id, @EntityId, @Direction, @Status, @Priority)", transfer);
        }

        public void Delete(string id)
        {
            this.connectionProvider.GetConnection().Execute("DELETE FROM FileTransfer WHERE Id = @Id", new { Id = id });
        }

        public void DeleteForEntity(string entityId, FileTransferDirection direction, FileTransferStatus status)
        {
            // Removes only rows that match all three of entity, direction and status, so the
            // entity's other transfers stay.
            this.connectionProvider.GetConnection().Execute("DELETE FROM FileTransfer WHERE EntityId=@EntityId AND Direction=@Direction AND Status=@Status", new { Direction = direction, Status = status, EntityId = entityId });
        }

        public bool HasTransfer(string entityId, FileTransferDirection direction)
        {
            // ExecuteScalar yields null when no row matches. Any matching row gives true, whatever
            // its status.
            return this.connectionProvider.GetConnection().ExecuteScalar("SELECT 1 FROM FileTransfer WHERE EntityId=@EntityId AND Direction=@Direction", new { Direction = direction, EntityId = entityId }) != null;
        }

        public bool HasTransfer(string entityId, FileTransferDirection direction, FileTransferStatus status)
        {
            return this.connectionProvider.GetConnection().ExecuteScalar("SELECT 1 FROM FileTransfer WHERE EntityId=@EntityId AND Direction=@Direction AND Status=@Status", new { Direction = direction, Status = status, EntityId = entityId }) != null;
        }

        public bool UpdateStatus(string id, FileTransferStatus status)
        {
            // The Status <> @Status guard means that setting a transfer to the status it already
            // has changes no row and returns false. An unknown id also returns false.
            return this.connectionProvider.GetConnection().Execute("UPDATE FileTransfer SET Status=@Status WHERE Id=@Id AND Status <> @Status", new { Id = id, Status = status }) > 0;
        }

        public int UpdateAllStates(FileTransferStatus status)
        {
            // Returns how many rows actually changed; rows already in the target status are not
            // counted.
            return this.connectionProvider.GetConnection().Execute("UPDATE FileTransfer SET Status=@Status WHERE Status <> @Status", new { Status = status });
        }

        public IEnumerable<FileTransfer> LoadTransfers(FileTransferStatus status)
        {
            // Groups transfers in the given status by EntityId. A group is kept only if the
            // Direction reported for it equals the group's lowest Direction, and the result is
            // ordered by Priority, highest first.
            return this.connectionProvider.GetConnection().Query<FileTransfer>("SELECT * FROM FileTransfer WHERE Status = @Status GROUP BY EntityId HAVING Direction = min(Direction) ORDER BY Priority DESC", new { Status = status }, buffered: true);
        }

        public long CountByDirection(FileTransferDirection direction)
        {
            return this.connectionProvider.GetConnection().ExecuteScalar<long>("SELECT COUNT(*) FROM FileTransfer WHERE Direction = @Direction", new { Direction = direction });
        }

        public void DeleteAll()
        {
            this.connectionProvider.GetConnection().Execute("DELETE FROM FileTransfer");
        }

        /// <summary>
        /// Each read of this property runs a fresh COUNT query.
        /// </summary>
        public long Count => this.connectionProvider.GetConnection().ExecuteScalar<long>("SELECT COUNT(*) FROM FileTransfer");
    }
}
