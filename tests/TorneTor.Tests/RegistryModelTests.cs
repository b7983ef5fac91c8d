/*
 * Checks that registry rows keep their meaning through the database upgrade, and how
 * RegistryPersistence writes changes back. One test builds a version 4 database by hand, lets
 * SQLiteDbConnectionFactory upgrade it and reads the raw columns. The other two store a document
 * through the kernel's persistence and change its checksum in SQL behind the loaded object. They
 * then update and reload to see which columns the update wrote. The helpers open a short-lived
 * connection for each step, so each step sees what the previous one committed.
 */
using System.Data.SQLite;
using System.IO;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Utils;
using Xunit;

namespace TorneTor.Tests
{
    /// <summary>
    /// RegistryEntry's change tracking as RegistryPersistenceDb writes it.
    /// </summary>
    public class RegistryModelTests : IClassFixture<TestKernel>
    {
        private readonly TestKernel kernel;
        private readonly RegistryPersistence registry;

        public RegistryModelTests(TestKernel kernel)
        {
            this.kernel = kernel;
            // Taken from the kernel, so entries land in the same database file that
            // SetChecksumBehindTheEntrysBack edits.
            registry = kernel.Get<RegistryPersistence>();
        }

        [Fact]
        public void UpgradedEntriesKeepTheirMeaningInTheModel()
        {
            // A separate file lets the upgrade run on rows this test controls and leaves the
            // kernel's database alone.
            var dbFile = Path.Combine(kernel.DataRoot, "v4.db");
            // Values follow the column order of the first CREATE: Id, BackendId, EntityId,
            // Version, FileName, DisplayName, CollectionId, PrevCollectionId, ParentId, FileType,
            // ChangeType, Checksum, SyncConfirmed, RunningState, LastModified, IconOverlayStatus,
            // UserId, FilePath. Rows new1 and new2 share a parent and both lack a BackendId.
            Execute(dbFile,
                "CREATE TABLE Registry (Id VARCHAR(36) PRIMARY KEY, BackendId VARCHAR(36),EntityId VARCHAR(36),Version INTEGER, FileName VARCHAR(256), DisplayName VARCHAR(256), CollectionId VARCHAR(36), PrevCollectionId VARCHAR(36), ParentId VARCHAR(36), FileType INTEGER, ChangeType INTEGER, Checksum VARCHAR(255), SyncConfirmed INTEGER, RunningState INTEGER, LastModified TIMESTAMP,IconOverlayStatus INTEGER,UserId VARCHAR(36), FilePath VARCHAR(260))",
                "CREATE TABLE CollectionSync (Id VARCHAR(36) PRIMARY KEY, Name VARCHAR(255), Path VARCHAR(260), UserId VARCHAR(36), SyncStatus INTEGER, Status INTEGER, Shared INTEGER)",
                "CREATE TABLE Tenant (Id VARCHAR(36) PRIMARY KEY, Name VARCHAR(255), Expired INTEGER, Sync INTEGER)",
                "CREATE TABLE Settings (Key VARCHAR(256) PRIMARY KEY, Value TEXT)",
                "CREATE TABLE Events (Id VARCHAR(36) PRIMARY KEY, UserId VARCHAR(36), Type VARCHAR(255), Status INTEGER, CreationDate TIMESTAMP, Details TEXT)",
                "CREATE TABLE FileTransfer (Id VARCHAR(36) PRIMARY KEY, EntityId VARCHAR(36), Direction INTEGER, UploadDate TIMESTAMP, VersionDate TIMESTAMP, Status INTEGER)",
                "INSERT INTO Tenant VALUES ('t1', 'Tenant', 0, 1)",
                "INSERT INTO Registry VALUES ('tenant', 't1', 'e0', 1, 'tenant', 'tenant', NULL, NULL, NULL, 3, 0, NULL, 0, 0, '2020-01-01 00:00:00', 0, 'u1', 'tenant')",
                "INSERT INTO Registry VALUES ('running', 'd1', 'e1', 1, 'a.txt', 'a.txt', NULL, NULL, 'tenant', 0, 0, NULL, 1, -100, '2020-01-01 00:00:00', 0, 'u1', 'tenant/a.txt')",
                "INSERT INTO Registry VALUES ('failed', 'd2', 'e2', 1, 'b.txt', 'b.txt', NULL, NULL, 'tenant', 0, 0, NULL, 0, -401, '2020-01-01 00:00:00', 0, 'u1', 'tenant/b.txt')",
                "INSERT INTO Registry VALUES ('new1', NULL, 'e3', 1, 'c.txt', 'c.txt', NULL, NULL, 'tenant', 0, 0, NULL, 0, 0, '2020-01-01 00:00:00', 0, 'u1', 'tenant/c.txt')",
                "INSERT INTO Registry VALUES ('new2', NULL, 'e4', 1, 'd.txt', 'd.txt', NULL, NULL, 'tenant', 0, 0, NULL, 0, 0, '2020-01-01 00:00:00', 0, 'u1', 'tenant/d.txt')",
                "PRAGMA user_version = 4");

            // Constructing the factory upgrades the file from version 4, and the assertions then
            // read the result with plain SQL.
            new SQLiteDbConnectionFactory(dbFile);

            // The tenant row was stored with FileType 3 and must read as RegistryType.TENANT after
            // the upgrade.
            Assert.Equal(RegistryType.TENANT, (RegistryType)Scalar(dbFile, "SELECT FileType FROM Registry WHERE Id = 'tenant'"));
            Assert.True(Status(dbFile, "tenant").HasFlag(RegistryStatus.SYNCED));
            // The running row had SyncConfirmed 1, RunningState -100 and a BackendId. After the
            // upgrade its Status must combine SYNC_CONFIRMED, RUNNING and EXISTS_IN_BACKEND, with
            // no error.
            var running = Status(dbFile, "running");
            Assert.True(running.HasFlag(RegistryStatus.SYNC_CONFIRMED) && running.HasFlag(RegistryStatus.RUNNING) && running.HasFlag(RegistryStatus.EXISTS_IN_BACKEND));
            Assert.False(running.HasError());
            // RunningState -401 on the failed row must come out as a Status that has an error.
            Assert.True(Status(dbFile, "failed").HasError());
            // Two documents not uploaded yet (no BackendId) in one folder are no duplicates.
            Assert.Equal(2L, Scalar(dbFile, "SELECT COUNT(*) FROM Registry WHERE Id IN ('new1', 'new2')"));
        }

        [Fact]
        public void UpdateOfALoadedEntryStoresOnlyTheChangedColumns()
        {
            var stored = StoreDocument("a.txt");
            // The entry is loaded before the checksum changes, so the object still holds
            // "original".
            var loaded = registry.LoadRegistry(stored.Id);
            SetChecksumBehindTheEntrysBack(stored.Id, "written elsewhere");

            // Only Status changes on the loaded object. If the update wrote every column, the
            // stale checksum would overwrite the one set in SQL.
            loaded.Status |= RegistryStatus.SYNCED;
            Assert.True(registry.UpdateEntry(loaded));

            var reloaded = registry.LoadRegistry(stored.Id);
            Assert.True(reloaded.Status.HasFlag(RegistryStatus.SYNCED));
            // The checksum written in SQL survives, which shows the update wrote Status alone.
            Assert.Equal("written elsewhere", reloaded.Checksum);
        }

        [Fact]
        public void CloneWritesEveryPropertyItSets()
        {
            var stored = StoreDocument("b.txt");
            // The test expects a clone to have every property it sets marked for writing, so the
            // update below writes the stale checksum back.
            var clone = registry.LoadRegistry(stored.Id).Clone();
            SetChecksumBehindTheEntrysBack(stored.Id, "written elsewhere");

            Assert.True(registry.UpdateEntry(clone));

            // The stale "original" value has replaced the one written in SQL.
            Assert.Equal("original", registry.LoadRegistry(stored.Id).Checksum);
        }

        private RegistryEntry StoreDocument(string name)
        {
            // "original" is the checksum value both update tests compare against.
            var entry = new RegistryEntry { FileName = name, FilePath = name, FileType = RegistryType.DOCUMENT, Checksum = "original" };
            registry.StoreRegistry(entry);
            return entry;
        }

        private static RegistryStatus Status(string dbFile, string id)
        {
            return (RegistryStatus)Scalar(dbFile, $"SELECT Status FROM Registry WHERE Id = '{id}'");
        }

        private static long Scalar(string dbFile, string query)
        {
            using (var connection = new SQLiteConnection("Data Source=" + dbFile))
            using (var command = new SQLiteCommand(query, connection))
            {
                connection.Open();
                // Callers pass only queries that return an integer, and the cast to long depends
                // on that.
                return (long)command.ExecuteScalar();
            }
        }

        private static void Execute(string dbFile, params string[] statements)
        {
            using (var connection = new SQLiteConnection("Data Source=" + dbFile))
            {
                connection.Open();
                foreach (var statement in statements)
                {
                    new SQLiteCommand(statement, connection).ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Writes straight to the kernel's database file, bypassing RegistryPersistence, so an
        /// object already loaded does not see the change.
        /// </summary>
        private static void SetChecksumBehindTheEntrysBack(string id, string checksum)
        {
            using (var connection = new SQLiteConnection("Data Source=" + DataPathUtils.DatabasePath))
            using (var command = new SQLiteCommand("UPDATE Registry SET Checksum = @Checksum WHERE Id = @Id", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@Checksum", checksum);
                command.Parameters.AddWithValue("@Id", id);
                command.ExecuteNonQuery();
            }
        }
    }
}
