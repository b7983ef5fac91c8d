using System;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Runtime.CompilerServices;
using TorneTor.Common.Config;
using TorneTor.Persistence.Db.Update;
using TorneTor.Utils;

namespace TorneTor.Persistence.Db
{
    /// <summary>
    /// A class for centralizing the creation and initialization of connections to the SQLite database.
    /// </summary>
    /// <remarks>
    /// SQLite version >= 3.7.0 required for jouranlling and wal
    /// </remarks>
    public class SQLiteDbConnectionFactory : DbConnectionFactory
    {
        /// <summary>
        /// Highest schema version this build knows. A new database is stamped with it directly, and
        /// an existing one is upgraded step by step until it reaches it.
        /// </summary>
        private const int DB_VERSION = 21;

        private readonly string dbFile;

        public string ConnectionString => GetConnectionStringForFile(dbFile);

        /// <summary>
        /// Default Timeout is the time in seconds a command waits on a locked database before it
        /// fails.
        /// </summary>
        private static string GetConnectionStringForFile(string dbFile) => $"Data Source={dbFile};Version=3;Default Timeout={Constants.DbTimeoutSeconds}";

        /// <summary>
        /// Gets an instance of the factory. Uses the default database file name and location.
        /// </summary>
        public SQLiteDbConnectionFactory() : this(DataPathUtils.DatabasePath)
        {
        }

        /// <summary>
        /// Returns an instance of the factory, using the specified dbFile
        /// </summary>
        /// <param name="dbFile"></param>
        public SQLiteDbConnectionFactory(string dbFile)
        {
            this.dbFile = dbFile;
            // Runs in the constructor, so every factory has finished creating or upgrading the
            // file before it hands out any connection.
            EnsureDbUpToDate();
        }

        /// <summary>
        /// Creates a new connection to the database. Each time it is called, returns a new connection, ready to be used.
        /// </summary>
        /// <returns>An open SQLite connection</returns>
        public DbConnection Create() => CreateSQLiteConnection();

        private SQLiteConnection CreateSQLiteConnection() => CreateSQLiteConnection(ConnectionString);

        private static SQLiteConnection CreateSQLiteConnection(string connectionString)
        {
            var connection = new SQLiteConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Synchronized locks on the instance, so two factories for the same file can still check
        /// or upgrade it at the same time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void EnsureDbUpToDate()
        {
            // If the file doesn't exist, initialize a blank database and create all recent database tables
            if (!File.Exists(dbFile))
            {
                CreateDatabase(dbFile, DB_VERSION);
            }
            else
            {
                // Now we know the DB exists, but may be out of date. Check the table version against last known.
                var existingDbVersion = GetExistingDatabaseUserVersion();
                // A newer client may already have changed the schema, and there are no downgrade
                // steps, so opening the file is refused.
                if (existingDbVersion > DB_VERSION) throw new InvalidDbVersionException($"Your database is version {existingDbVersion} but app requires <= {DB_VERSION}");

                // if migration is required, get all updates and execute them
                if (existingDbVersion < DB_VERSION)
                    try
                    {
                        // Throws UnsupportedDatabaseVersionException when the update scripts do
                        // not form an unbroken chain from the stored version to DB_VERSION.
                        var updates = DbUpdateContext.GetUpdates(existingDbVersion, DB_VERSION);
                        UpdateExistingDb(updates);
                    }
                    catch (UnsupportedDatabaseVersionException)
                    {
                        // The exception is rethrown as is. Other exceptions are not caught here,
                        // so they also reach the caller.
                        throw; // UI-triggered exception; do not log.
                    }
            }

            // Call pragmas at the end, after all updates or setup scripts are completed.
            using var connection = CreateSQLiteConnection();
            // The journal mode is set on every start, including when no update ran, so a change to
            // DbUseWAL takes effect on the next launch.
            ApplyPragmas(connection);
        }

        /// <summary>
        /// The file is built under a temporary name and then moved into place. If creation fails
        /// part way, dbFile stays missing and the next start tries again.
        /// </summary>
        private static void CreateDatabase(string dbFile, int latestDbVersion)
        {
            // GetDirectoryName returns null for a bare root path, and CreateDirectory throws on
            // that.
            Directory.CreateDirectory(Path.GetDirectoryName(dbFile));
            var tempDbFile = CreateTempDbPath(dbFile);
            // Removes a temporary file left behind by an earlier run that failed. Deleting a file
            // that does not exist does not throw.
            File.Delete(tempDbFile);

            SQLiteConnection.CreateFile(tempDbFile);

            using (var connection = CreateSQLiteConnection(GetConnectionStringForFile(tempDbFile)))
            {
                // Only the version number is set here. No tables are created, so a new database
                // skips every update script.
                SetDatabaseUserVersion(connection, latestDbVersion);
            }

            // Pooled connections can keep the temporary file open, and File.Move cannot rename a
            // file that is still open.
            SQLiteConnection.ClearAllPools();

            try
            {
                File.Move(tempDbFile, dbFile);
            }
            catch
            {
                // If the renaming fails, clean up
                GC.Collect(); // some garbage collection may be necessary
                // Finalizers release any SQLite handles that were not disposed. If the second Move
                // also fails, its exception reaches the caller.
                GC.WaitForPendingFinalizers();
                File.Move(tempDbFile, dbFile);
            }
        }

        private static string CreateTempDbPath(string dbFilePath)
        {
            // For example, C:\data\sync.db becomes C:\data\~sync.db.
            return Path.Combine(Path.GetDirectoryName(dbFilePath), $"~{Path.GetFileName(dbFilePath)}");
        }

        private void UpdateExistingDb(System.Collections.Generic.IEnumerable<DbUpdate> updates)
        {
            // All steps share one connection, and each step has its own transaction. If step N
            // fails, steps before it stay committed, and the next start resumes from step N.
            using var connection = CreateSQLiteConnection();
            foreach (var update in updates)
            {
                RunUpdateScriptTransactional(connection, update);
            }
        }

        private static void ApplyPragmas(SQLiteConnection connection)
        {
            using var command = new SQLiteCommand(Constants.DbUseWAL ? "PRAGMA journal_mode=WAL;" : "PRAGMA journal_mode=DELETE;", connection);
            command.ExecuteNonQuery();
        }

        private static void RunUpdateScriptTransactional(SQLiteConnection connection, DbUpdate update)
        {
            using var transaction = connection.BeginTransaction();
            try
            {
                update.Connection = connection;
                update.Run();
                // The version is written inside the same transaction as the step, so the schema
                // and the version number can never disagree after a commit or a rollback.
                SetDatabaseUserVersion(connection, update.GetVersion());
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        private static void SetDatabaseUserVersion(SQLiteConnection connection, long version)
        {
            using var command = new SQLiteCommand($"PRAGMA user_version = {version}", connection);
            command.ExecuteNonQuery();
        }

        private long GetExistingDatabaseUserVersion()
        {
            using var connection = CreateSQLiteConnection();
            using var command = new SQLiteCommand($"PRAGMA user_version", connection);
            var version = command.ExecuteScalar();
            // A new SQLite file reports user_version 0, not null. The null case falls back to 0 as
            // well.
            return (long)(version ?? 0);
        }
    }
}
