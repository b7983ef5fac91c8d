/*
 * Keeps the sync registry, one SQLite table of file, folder, collection and tenant entries, and
 * creates that table, its indexes and the two views Registry_Synced and Registry_CloudView when
 * the class is built. Entries are read in two ways: raw readers map columns by position through
 * LoadOne, and Dapper maps them by name. Both ways switch on change tracking, so UpdateEntry can
 * later write just the fields that changed. Paths are written lowercased, and subtree queries
 * match a LIKE pattern of path, directory separator and '%'. Status and ChangeType are bit sets
 * that most updates change with (value & ~remove) | add. A ScheduleDocumentsForDeletion* call only
 * sees rows still in Registry, so it has to run before the matching Delete* call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Model.Registry;
using TorneTor.FileSystem.Util;
using TorneTor.Persistence.Extensions;
using TorneTor.Persistence.Delete;
using Ninject;
using TorneTor.Utils;
using Dapper;
using System.Data.Common;

namespace TorneTor.Persistence.Registry
{
    /// <summary>
    /// Registry store behind RegistryPersistence and IRegistryPathCheck. It holds no rows in
    /// memory. Every method asks connectionProvider for the connection and runs one statement, so
    /// results always reflect the table as it is at call time. Entries handed out are plain
    /// objects, and changing one writes nothing until UpdateEntry is called with it.
    /// </summary>
    public class RegistryPersistenceDb : RegistryPersistence, IRegistryPathCheck
    {
        /// <summary>
        /// Creates the schema on the given connection. Every statement uses IF NOT EXISTS, so a
        /// second call on an existing database does nothing. An existing table is not altered,
        /// though, so a new column added to the CREATE TABLE text never reaches databases created
        /// earlier. The statements run one by one with no transaction around them.
        /// </summary>
        public static void EnsureTableExists(SQLiteConnection connection)
        {
            // The three UNIQUE constraints use ON CONFLICT FAIL, so a plain INSERT or UPDATE that
            // repeats a path (case-insensitive) or a backend id under the same parent or
            // collection with the same type raises an error. SQLite treats NULLs as distinct in
            // UNIQUE, so rows whose BackendId is still NULL never collide on the last two
            // constraints.
            using (var command = new SQLiteCommand(
                "CREATE TABLE IF NOT EXISTS Registry (Id VARCHAR(36) PRIMARY KEY, BackendId VARCHAR(36),EntityId VARCHAR(36),Version INTEGER, " +
                "FileName VARCHAR(256), DisplayName VARCHAR(256), CollectionId VARCHAR(36), PrevCollectionId VARCHAR(36), PrevFolderId VARCHAR(36), " +
                "ParentId VARCHAR(36), FileType INTEGER, ChangeType INTEGER, Checksum VARCHAR(255), Status INTEGER, LastModified TIMESTAMP," +
                "IconOverlayStatus INTEGER,UserId VARCHAR(36), FilePath VARCHAR(260), VersionDate TIMESTAMP, UploadDate TIMESTAMP, AccessDate TIMESTAMP, FileSize INTEGER, " +
                "UNIQUE (FilePath COLLATE NOCASE) ON CONFLICT FAIL, " +
                "UNIQUE(BackendId, ParentId, FileType) ON CONFLICT FAIL, " +
                "UNIQUE (BackendId, CollectionId, FileType) ON CONFLICT FAIL)", connection))
            {
                command.ExecuteNonQuery();
            }
            // These single-column indexes serve the equality and LIKE lookups used throughout the
            // class, on EntityId, FilePath, ParentId, BackendId, FileType and FileName.
            using (var command = new SQLiteCommand("CREATE INDEX IF NOT EXISTS EntityIndex ON Registry (EntityId);", connection))
            {
                command.ExecuteNonQuery();
            }
            using (var command = new SQLiteCommand("CREATE INDEX IF NOT EXISTS PathIndex ON Registry (FilePath);", connection))
            {
                command.ExecuteNonQuery();
            }
            using (var command = new SQLiteCommand("CREATE INDEX IF NOT EXISTS ParentIdIndex ON Registry (ParentId);", connection))
            {
                command.ExecuteNonQuery();
            }
            using (var command = new SQLiteCommand("CREATE INDEX IF NOT EXISTS BackendIdIndex ON Registry (BackendId);", connection))
            {
                command.ExecuteNonQuery();
            }
            using (var command = new SQLiteCommand("CREATE INDEX IF NOT EXISTS FileTypeIndex ON Registry (FileType);", connection))
            {
                command.ExecuteNonQuery();
            }
            using (var command = new SQLiteCommand("CREATE INDEX IF NOT EXISTS FileNameIndex ON Registry (FileName);", connection))
            {
                command.ExecuteNonQuery();
            }
            // The Registry_Synced view names this index with INDEXED BY. SQLite rejects a query on
            // the view if the index is missing, so the index has to exist before the view is used
            // and must not be renamed on its own.
            using (var command = new SQLiteCommand("CREATE INDEX IF NOT EXISTS FiletypeAndStatus ON Registry (FileType, Status);", connection))
            {
                command.ExecuteNonQuery();
            }
            // A row belongs to this view when its path is a folder or collection with the SYNCED
            // bit, or lies anywhere below one. It is matched through the separator-and-"%" prefix
            // ("\%" on Windows), so "c:\a"
            // covers "c:\a\b.txt" but not "c:\ab". When synced folders are nested, a row can match
            // more than one of them and show up more than once.
            string syncedSelect = $"CREATE VIEW IF NOT EXISTS Registry_Synced AS SELECT r.* FROM Registry AS s INDEXED BY FiletypeAndStatus JOIN Registry AS r ON (r.FilePath LIKE s.FilePath || '{System.IO.Path.DirectorySeparatorChar}%' OR r.FilePath = s.FilePath) WHERE s.Status & {(int)RegistryStatus.SYNCED} > 0 AND (s.FileType = {(int)RegistryType.FOLDER} OR s.FileType = {(int)RegistryType.COLLECTION})";
            // The view is created after FiletypeAndStatus because its text refers to that index.
            // Registry_CloudView below is built on this view, so this one has to come first.
            using (var command = new SQLiteCommand(syncedSelect, connection))
            {
                command.ExecuteNonQuery();
            }
            // An anti-join: LEFT JOIN to Registry_Synced and keep the rows where no match exists.
            // What remains are entries that have a backend id and do not lie in or under any
            // synced folder or collection. Duplicate matches in Registry_Synced do no harm here,
            // because only rows without a match are kept.
            using (var command = new SQLiteCommand("CREATE VIEW IF NOT EXISTS Registry_CloudView AS SELECT r.* FROM Registry AS r LEFT JOIN Registry_Synced AS s ON r.Id = s.Id WHERE s.Id IS NULL AND r.BackendId IS NOT NULL", connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Column positions in the order of the CREATE TABLE statement. LoadOneInto reads "SELECT
        /// *" results by these ordinals, so adding, removing or reordering a column means updating
        /// these constants and the INSERT VALUES lists in StoreRegistry and UpsertRegistry
        /// together.
        /// </summary>
        private const int ID_COLUMN = 0;
        private const int BACKEND_ID_COLUMN = 1;
        private const int ENTITY_ID_COLUMN = 2;
        private const int VERSION_COLUMN = 3;
        private const int FILENAME_COLUMN = 4;
        private const int DISPLAYNAME_COLUMN = 5;
        private const int COLLECTION_ID_COLUMN = 6;
        private const int PREV_COLLECTION_ID_COLUMN = 7;
        private const int PREV_FOLDER_ID_COLUMN = 8;
        private const int PARENT_ENTRY_ID_COLUMN = 9;
        private const int FILE_TYPE_COLUMN = 10;
        private const int CHANGE_TYPE_COLUMN = 11;
        private const int CHECKSUM_COLUMN = 12;
        private const int STATUS_COLUMN = 13;
        private const int LAST_MODIFIED_COLUMN = 14;
        private const int ICON_OVERLAY_SYNC_STATUS_COLUMN = 15;
        private const int USER_ID_COLUMN = 16;
        private const int FILE_PATH_COLUMN = 17;
        private const int VERSION_DATE_COLUMN = 18;
        private const int UPLOAD_DATE_COLUMN = 19;
        private const int ACCESS_DATE_COLUMN = 20;
        private const int FILE_SIZE_COLUMN = 21;

        /// <summary>
        /// The source of the SQLite connection for every query. The connection is fetched again on
        /// each call and never disposed here, so its lifetime belongs to the provider.
        /// </summary>
        private readonly DbConnectionProvider connectionProvider;

        /// <summary>
        /// Runs the schema setup for both Registry and LocalDelete on construction. Every method
        /// that follows can therefore assume the tables, indexes and views already exist.
        /// </summary>
        [Inject]
        public RegistryPersistenceDb(DbConnectionProvider connectionProvider)
        {
            this.connectionProvider = connectionProvider;
            // ensure table exists
            var connection = connectionProvider.GetConnection() as SQLiteConnection;
            EnsureTableExists(connection);
            // The LocalDelete table is the target of the ScheduleDocumentsForDeletion* INSERT ...
            // SELECT statements. Creating it here means those statements work even if nothing else
            // has set it up.
            LocalDeletePersistenceDb.EnsureTableExists(connection);
        }

        /// <summary>
        /// Counts every row of every type and user, including tenants, version files and ignored
        /// entries. It is not limited to the cloud view; see CountCloudViewEntries for that count.
        /// </summary>
        public long Count
        {
            get
            {
                return connectionProvider.GetConnection().ExecuteScalar<long>(
                    "SELECT count(*) FROM Registry"
                );
            }
        }

        /// <summary>
        /// Inserts a new row after PrepareRegistryInsert has filled any missing ids, lowered the
        /// path and stamped LastModified on the caller's object. Any PRIMARY KEY or UNIQUE conflict
        /// makes the insert throw. In that case IsTrackingChanges is not switched on.
        /// </summary>
        public void StoreRegistry(RegistryEntry registry)
        {
            PrepareRegistryInsert(registry);
            // VALUES is positional and Dapper binds each @name from the entry's property of that
            // name. The parameter order therefore has to match the column order of the CREATE
            // TABLE statement exactly.
            connectionProvider.GetConnection().Execute(
                "INSERT INTO Registry VALUES ( @Id, @BackendId, @EntityId, @Version, @FileName, @DisplayName, @CollectionId, @PrevCollectionId, @PrevFolderId, @ParentId, @FileType, @ChangeType, @Checksum, @Status, @LastModified, @IconOverlayStatus, @UserId, @FilePath, @VersionDate, @UploadDate, @AccessDate, @FileSize)",
                registry
            );
            // Tracking is switched on only after the row exists. Later property changes are then
            // recorded, and UpdateEntry writes just those changes instead of the whole row.
            registry.IsTrackingChanges = true;
        }

        /// <summary>
        /// Same as StoreRegistry, except that it replaces an existing row instead of failing on a
        /// conflict.
        /// </summary>
        public void UpsertRegistry(RegistryEntry registry)
        {
            PrepareRegistryInsert(registry);
            // The statement-level OR REPLACE overrides the table's ON CONFLICT FAIL. Besides a row
            // with the same Id, any other row that clashes on path, on (BackendId, ParentId,
            // FileType) or on (BackendId, CollectionId, FileType) is deleted before the new row
            // goes in.
            connectionProvider.GetConnection().Execute(
                "INSERT OR REPLACE INTO Registry VALUES ( @Id, @BackendId, @EntityId, @Version, @FileName, @DisplayName, @CollectionId, @PrevCollectionId, @PrevFolderId, @ParentId, @FileType, @ChangeType, @Checksum, @Status, @LastModified, @IconOverlayStatus, @UserId, @FilePath, @VersionDate, @UploadDate, @AccessDate, @FileSize)",
                registry
            );
            registry.IsTrackingChanges = true;
        }

        /// <summary>
        /// Changes the caller's entry in place before an insert. Id and EntityId get fresh values
        /// only when they are null, so a caller can preset them, for example to give a second
        /// location the same EntityId as an existing one.
        /// </summary>
        private static void PrepareRegistryInsert(RegistryEntry registry)
        {
            if (registry.Id == null)
            {
                registry.Id = Uuid.GenerateNew();
            }
            if (registry.EntityId == null)
            {
                registry.EntityId = Uuid.GenerateNew();
            }
            if (registry.FilePath != null)
            {
                // Equality lookups such as LoadByFilePath and GetStatusForPath compare against a
                // lowered argument. A path stored with capitals would not be found by them.
                registry.FilePath = registry.FilePath.ToLower();
            }
            // This local-time stamp is what LoadEntryIdsToSync compares with its delay cutoff. A
            // freshly inserted entry is therefore held back for the full sync delay.
            registry.LastModified = DateTime.Now;
        }

        /// <summary>
        /// Deletes the single row with this Id and reports whether one existed. Children are left
        /// alone, and nothing is scheduled in LocalDelete.
        /// </summary>
        public bool DeleteRegistry(string id)
        {
            using (var command = new SQLiteCommand("DELETE FROM Registry WHERE Id = @ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@ID", id);
                var affectedRows = command.ExecuteNonQuery();
                return affectedRows > 0;
            }
        }
        
        /// <summary>
        /// Writes only the fields the entry recorded as changed, and only when tracking was
        /// switched on by a load or store in this class. It returns true without touching the
        /// database when there is nothing to write. It returns false when no row with that Id
        /// exists.
        /// </summary>
        public bool UpdateEntry(RegistryEntry registry)
        {
            if (!registry.HasChanges())
            {
                return true;
            }
            // This runs before the command is built, so the entry already holds the lowered path
            // and the new LastModified when its fields and parameters are read.
            PrepareRegistryUpdate(registry);
            using (var command = new SQLiteCommand(connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.CommandText = $"UPDATE Registry SET {registry.CreateSqlUpdateFields()} WHERE Id=@WHERE_ID";
                registry.AddParametersToCommand(command);
                // The key has its own parameter name so it cannot clash with an Id parameter that
                // the entry may add for its SET list.
                command.Parameters.AddWithValue("@WHERE_ID", registry.Id);

                var result = (command.ExecuteNonQuery() > 0);
                // Changes are cleared even when no row matched. If ExecuteNonQuery throws, this
                // line is not reached and the changes stay pending for a later call.
                registry.ResetChanges();
                return result;
            }
        }

        /// <summary>
        /// Lowers the path only when the entry reports FilePath as changed, which leaves an
        /// untouched path as loaded. It always stamps LastModified, so every real update restarts
        /// the sync delay in LoadEntryIdsToSync.
        /// </summary>
        private static void PrepareRegistryUpdate(RegistryEntry registry)
        {
            // We currently store lowercase filepaths in db
            if (registry.HasChangedValue("FilePath") && registry.FilePath != null)
            {
                registry.FilePath = registry.FilePath.ToLower();
            }
            registry.LastModified = DateTime.Now;
        }

        /// <summary>
        /// Turns an entry back into a not-yet-uploaded one. BackendId and Checksum are cleared, and
        /// ChangeType is overwritten with CREATION alone, which drops any other change bits.
        /// LastModified is not touched, so the sync delay is not restarted.
        /// </summary>
        public void UnlinkFromBackendAndReCreate(string id)
        {
            connectionProvider.GetConnection().Execute(
                "UPDATE Registry SET BackendId = NULL, Checksum = NULL, ChangeType = @Created WHERE Id = @Id",
                new { Id = id, Created = RegistryChangeType.CREATION }
            );
        }

        /// <summary>
        /// Status flags are merged, not overwritten. Example: Status 0b0110, remove 0b0100, add
        /// 0b0001 gives (0b0110 &amp; ~0b0100) | 0b0001 = 0b0011. A bit in both masks ends up set
        /// because the add runs last. One EntityId can have several rows, and the returned count
        /// covers all of them.
        /// </summary>
        public int UpdateStatus(string entityId, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Status = (Status & ~@STATES_TO_REMOVE) | @STATES_TO_ADD WHERE EntityId = @ENTITY_ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@ENTITY_ID", entityId);
                command.Parameters.AddWithValue("@STATES_TO_REMOVE", statesToRemove);
                command.Parameters.AddWithValue("@STATES_TO_ADD", statesToAdd);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same mask merge as UpdateStatus, but keyed by the row Id, so it touches at most one row.
        /// </summary>
        public int UpdateStatusById(string id, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Status = (Status & ~@STATES_TO_REMOVE) | @STATES_TO_ADD WHERE Id = @ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@ID", id);
                command.Parameters.AddWithValue("@STATES_TO_REMOVE", statesToRemove);
                command.Parameters.AddWithValue("@STATES_TO_ADD", statesToAdd);
                return command.ExecuteNonQuery();
            }
        }

        // Updates the children with given type of the entry with the given id (which is a folder)
        // that have a backend id and are not deleted. Sets status states
        public int UpdateStatusForNotDeletedEntriesWithBackendId(string id, RegistryType type, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            // In SQLite, & binds tighter than = and >, so "ChangeType & @NotWithChange = 0" means
            // (ChangeType & DELETION) = 0. Rows without a BackendId, which have never been
            // uploaded, are left unchanged.
            return connectionProvider.GetConnection().Execute(
                @"UPDATE Registry SET Status = (Status & ~@StatesToRemove) | @StatesToAdd
                WHERE ParentId = @Id AND FileType = @Type AND (ChangeType & @NotWithChange = 0) AND BackendId IS NOT NULL",
                new
                {
                    Id = id,
                    StatesToAdd = statesToAdd,
                    StatesToRemove = statesToRemove,
                    Type = type,
                    NotWithChange = RegistryChangeType.DELETION
                }
            );
        }

        // Updates the UNSYNCED children with given type of the entry with the given id (which is a folder)
        // that have a backend id and are not deleted. Sets status states
        public int UpdateStatusForNotDeletedNotSyncedEntriesWithBackendId(string id, RegistryType type, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            // In addition to the previous method's filter, rows whose SYNCED bit is set are
            // skipped.
            return connectionProvider.GetConnection().Execute(
                @"UPDATE Registry SET Status = (Status & ~@StatesToRemove) | @StatesToAdd
                WHERE ParentId = @Id AND FileType = @Type AND (ChangeType & @NotWithChange = 0) AND BackendId IS NOT NULL 
                    AND Status & @Synced = 0",
                new
                {
                    Id = id,
                    StatesToAdd = statesToAdd,
                    StatesToRemove = statesToRemove,
                    Type = type,
                    NotWithChange = RegistryChangeType.DELETION,
                    Synced = RegistryStatus.SYNCED
                }
            );
        }

        /// <summary>
        /// Matches the path itself and everything below it. The separator-and-"%" suffix keeps sibling names
        /// that share the same start from matching.
        /// </summary>
        public int UpdateStatusByPrefix(string prefix, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            // Both the exact path and the prefix are lowered before binding. SQLite's LIKE is
            // already case-insensitive for ASCII, but the exact "=" is not, so the lowering
            // matters there.
            using (var command = new SQLiteCommand("UPDATE Registry SET Status = (Status & ~@STATES_TO_REMOVE) | @STATES_TO_ADD WHERE FilePath = @PATH OR FilePath LIKE @PREFIX", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@PATH", prefix.ToLower());
                command.Parameters.AddWithValue("@PREFIX", prefix.ToLower() + System.IO.Path.DirectorySeparatorChar + "%");
                command.Parameters.AddWithValue("@STATES_TO_REMOVE", statesToRemove);
                command.Parameters.AddWithValue("@STATES_TO_ADD", statesToAdd);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Narrows the prefix update to rows of exactly one FileType that share at least one bit
        /// with statusToMatch. A row with none of those bits is left unchanged even when it lies
        /// under the prefix.
        /// </summary>
        public int UpdateStatusByPrefix(string prefix, RegistryStatus statusToMatch, RegistryType type, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Status = (Status & ~@STATES_TO_REMOVE) | @STATES_TO_ADD WHERE (FilePath = @PATH OR FilePath LIKE @PREFIX) AND Status & @STATUS_TO_MATCH > 0 AND FileType = @FILE_TYPE", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@PATH", prefix.ToLower());
                command.Parameters.AddWithValue("@PREFIX", prefix.ToLower() + System.IO.Path.DirectorySeparatorChar + "%");
                command.Parameters.AddWithValue("@STATES_TO_REMOVE", statesToRemove);
                command.Parameters.AddWithValue("@STATES_TO_ADD", statesToAdd);
                command.Parameters.AddWithValue("@STATUS_TO_MATCH", statusToMatch);
                command.Parameters.AddWithValue("@FILE_TYPE", type);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Exact match on the lowered path only. Children under the path are not touched.
        /// </summary>
        public int UpdateStatusByPath(string path, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Status = (Status & ~@STATES_TO_REMOVE) | @STATES_TO_ADD WHERE FilePath = @PATH", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@PATH", path.ToLower());
                command.Parameters.AddWithValue("@STATES_TO_REMOVE", statesToRemove);
                command.Parameters.AddWithValue("@STATES_TO_ADD", statesToAdd);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One backend id can appear on several rows, such as a document in more than one
        /// collection or its version and conflict rows. All of them get the same mask.
        /// </summary>
        public int UpdateStatusByBackendId(string backendId, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Status = (Status & ~@STATES_TO_REMOVE) | @STATES_TO_ADD WHERE BackendId = @BACKEND_ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@BACKEND_ID", backendId);
                command.Parameters.AddWithValue("@STATES_TO_REMOVE", statesToRemove);
                command.Parameters.AddWithValue("@STATES_TO_ADD", statesToAdd);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// "IS" instead of "=" lets a null collectionId select rows whose CollectionId is NULL.
        /// With "=", a null would match nothing.
        /// </summary>
        public int UpdateStatusByBackendIdAndCollectionId(string backendId, string collectionId, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Status = (Status & ~@STATES_TO_REMOVE) | @STATES_TO_ADD WHERE BackendId = @BACKEND_ID AND CollectionId IS @COLLECTION_ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@BACKEND_ID", backendId);
                command.Parameters.AddWithValue("@COLLECTION_ID", collectionId);
                command.Parameters.AddWithValue("@STATES_TO_REMOVE", statesToRemove);
                command.Parameters.AddWithValue("@STATES_TO_ADD", statesToAdd);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Also uses IS, so passing null updates every row without a collection.
        /// </summary>
        public int UpdateStatusByCollectionId(string collectionId, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Status = (Status & ~@STATES_TO_REMOVE) | @STATES_TO_ADD WHERE CollectionId IS @COLLECTION_ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@COLLECTION_ID", collectionId);
                command.Parameters.AddWithValue("@STATES_TO_REMOVE", statesToRemove);
                command.Parameters.AddWithValue("@STATES_TO_ADD", statesToAdd);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The same IS comparison, limited to rows of one FileType.
        /// </summary>
        public int UpdateStatusByCollectionIdAndType(string collectionId, RegistryType type, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Status = (Status & ~@STATES_TO_REMOVE) | @STATES_TO_ADD WHERE CollectionId IS @COLLECTION_ID AND FileType = @FILE_TYPE", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@COLLECTION_ID", collectionId);
                command.Parameters.AddWithValue("@FILE_TYPE", type);
                command.Parameters.AddWithValue("@STATES_TO_REMOVE", statesToRemove);
                command.Parameters.AddWithValue("@STATES_TO_ADD", statesToAdd);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Covers the path itself and all descendants, like UpdateStatusByPrefix, but limited to
        /// one FileType and without a status pre-check.
        /// </summary>
        public int UpdateStatusByPrefixAndType(string prefix, RegistryType type, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Status = (Status & ~@STATES_TO_REMOVE) | @STATES_TO_ADD WHERE (FilePath = @PATH OR FilePath LIKE @PREFIX) AND FileType = @FILE_TYPE", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@PATH", prefix.ToLower());
                command.Parameters.AddWithValue("@PREFIX", prefix.ToLower() + System.IO.Path.DirectorySeparatorChar + "%");
                command.Parameters.AddWithValue("@FILE_TYPE", type);
                command.Parameters.AddWithValue("@STATES_TO_REMOVE", statesToRemove);
                command.Parameters.AddWithValue("@STATES_TO_ADD", statesToAdd);
                return command.ExecuteNonQuery();
            }
        }

        public int UpdateStatusByBackendIds(IEnumerable<string> backendIds, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            return connectionProvider.GetConnection().Execute(
                @"UPDATE Registry SET Status = (Status & ~@StatesToRemove) | @StatesToAdd
                WHERE BackendId IN @BackendIds",
                new
                {
                    BackendIds = backendIds,
                    StatesToRemove = statesToRemove,
                    StatesToAdd = statesToAdd
                }
            );
        }

        /// <summary>
        /// Applies the mask to every row owned by the user, of every type.
        /// </summary>
        public int UpdateStatusByUserId(string userId, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            return connectionProvider.GetConnection().Execute(
                @"UPDATE Registry SET Status = (Status & ~@StatesToRemove) | @StatesToAdd
                WHERE UserId = @UserId",
                new
                {
                    UserId = userId,
                    StatesToRemove = statesToRemove,
                    StatesToAdd = statesToAdd
                }
            );
        }

        /// <summary>
        /// Same as UpdateStatus; this one builds the statement through Dapper instead of a
        /// SQLiteCommand.
        /// </summary>
        public int UpdateStatusByEntityId(string entityId, RegistryStatus statesToRemove, RegistryStatus statesToAdd)
        {
            return connectionProvider.GetConnection().Execute(
                @"UPDATE Registry SET Status = (Status & ~@StatesToRemove) | @StatesToAdd
                WHERE EntityId = @EntityId",
                new
                {
                    EntityId = entityId,
                    StatesToRemove = statesToRemove,
                    StatesToAdd = statesToAdd
                }
            );
        }

        /// <summary>
        /// Besides merging change bits, this stamps LastModified with SQLite's local time. Changing
        /// the change type therefore restarts the sync delay checked by LoadEntryIdsToSync.
        /// </summary>
        public int UpdateChangeType(string entityId, RegistryChangeType changeToRemove, RegistryChangeType changeToAdd)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET ChangeType = (ChangeType & ~@CHANGE_TO_REMOVE) | @CHANGE_TO_ADD, LastModified = datetime('now', 'localtime') WHERE EntityId = @ENTITY_ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@ENTITY_ID", entityId);
                command.Parameters.AddWithValue("@CHANGE_TO_REMOVE", changeToRemove);
                command.Parameters.AddWithValue("@CHANGE_TO_ADD", changeToAdd);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rewrites the path prefix of every descendant; the entry at oldPath itself is not
        /// changed. Example: oldPath "c:\a" (length 4), newPath "c:\z", row "c:\a\b.txt".
        /// substr(path, 6) is "b.txt", so the row becomes "c:\z\" || "b.txt" = "c:\z\b.txt".
        /// LastModified is not touched.
        /// </summary>
        public int MoveChildren(string oldPath, string newPath)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Filepath = @NEWPATH || substr(Filepath, @OLDPATH_LENGTH) WHERE Filepath like @FILEPATH", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@FILEPATH", oldPath.ToLower() + System.IO.Path.DirectorySeparatorChar + "%");
                // SQLite's substr is 1-based. Length + 1 would start at the separator, and + 2
                // starts at the first character after it, which is why the new prefix carries its
                // own trailing separator.
                command.Parameters.AddWithValue("@OLDPATH_LENGTH", oldPath.Length + 2);
                command.Parameters.AddWithValue("@NEWPATH", newPath.ToLower() + System.IO.Path.DirectorySeparatorChar);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same path rewrite as MoveChildren, but it also overwrites CollectionId on every
        /// descendant, even ones that already had a collection, and stamps LastModified in local
        /// time.
        /// </summary>
        public int MoveChildrenAndUpdateCollectionId(string oldPath, string newPath, string collectionId)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Filepath = @NEWPATH || substr(Filepath, @OLDPATH_LENGTH), CollectionId = @COLLECTION_ID, LastModified = datetime('now', 'localtime') WHERE Filepath like @FILEPATH", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@FILEPATH", oldPath.ToLower() + System.IO.Path.DirectorySeparatorChar + "%");
                command.Parameters.AddWithValue("@OLDPATH_LENGTH", oldPath.Length + 2);
                command.Parameters.AddWithValue("@NEWPATH", newPath.ToLower() + System.IO.Path.DirectorySeparatorChar);
                command.Parameters.AddWithValue("@COLLECTION_ID", collectionId);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads by position through LoadOne and returns null when no row has this Id. The returned
        /// entry is already tracking changes.
        /// </summary>
        public RegistryEntry LoadRegistry(string id)
        {
            using (var command = new SQLiteCommand("SELECT * FROM Registry WHERE Id = @Id LIMIT 1", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@Id", id);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return LoadOne(reader);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the user's tenant row or null. If several tenant rows exist, LIMIT 1 returns
        /// whichever SQLite reads first.
        /// </summary>
        public RegistryEntry LoadTenantForUser(string userId)
        {
            using (var command = new SQLiteCommand("SELECT * FROM Registry WHERE UserId = @UserId AND FileType = @Tenant LIMIT 1", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@UserId", userId);
                command.Parameters.AddWithValue("@Tenant", RegistryType.TENANT);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return LoadOne(reader);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Dapper fills the entry by column name rather than by ordinal. ActivateChangeTracking
        /// lets a null result through, so a missing path returns null.
        /// </summary>
        public RegistryEntry LoadByFilePath(string filePath)
        {
            return ActivateChangeTracking(connectionProvider.GetConnection().QueryFirstOrDefault<RegistryEntry>(
                "SELECT * FROM Registry WHERE FilePath = @FilePath LIMIT 1",
                new { FilePath = filePath.ToLower() }
            ));
        }

        /// <summary>
        /// The argument is lowered and the comparison is also NOCASE, so a stored path with any
        /// casing is found.
        /// </summary>
        public bool HasPath(string path)
        {
            using (var command = new SQLiteCommand("SELECT 1 FROM Registry WHERE FilePath = @FilePath COLLATE NOCASE LIMIT 1", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@FilePath", path.ToLower());
                return command.ExecuteScalar() != null;
            }
        }

        public bool HasPath(string path, RegistryType type, RegistryStatus status)
        {
            using (var command = new SQLiteCommand("SELECT 1 FROM Registry WHERE FilePath = @FilePath AND Status & @Status > 0 AND FileType = @Type COLLATE NOCASE LIMIT 1", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@FilePath", path.ToLower());
                command.Parameters.AddWithValue("@Type", type);
                command.Parameters.AddWithValue("@Status", status);
                return command.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Returns the Ids of entries of the given type directly under parentId that have at least
        /// one FOLDER child. DISTINCT keeps an entry with several child folders from appearing more
        /// than once.
        /// </summary>
        public IEnumerable<string> GetChildEntryIdsWithSubfolders(string parentId, RegistryType type)
        {
            return connectionProvider.GetConnection().Query<string>(
              @"SELECT DISTINCT Parent.Id FROM Registry AS Child
                JOIN Registry AS Parent ON Child.ParentId = Parent.Id
                WHERE Child.FileType = @Folder AND Parent.ParentId = @ParentId AND Parent.FileType = @Type",
                new { Folder = RegistryType.FOLDER, ParentId = parentId, Type = type }
            );
        }

        /// <summary>
        /// Returns every descendant below the path, not the entry at the path itself. The pattern
        /// is not lowered, so it relies on LIKE's ASCII case-insensitivity to match the lowercase
        /// stored paths.
        /// </summary>
        public IEnumerable<RegistryEntry> GetAllChildEntries(string _parentPath)
        {
            return connectionProvider.GetConnection().Query<RegistryEntry>(
                "SELECT * FROM Registry WHERE FilePath LIKE @ParentPath",
                new
                {
                    ParentPath = _parentPath + System.IO.Path.DirectorySeparatorChar + "%",
                }
            ).Select(ActivateChangeTracking);
        }

        /// <summary>
        /// Moves an entry into or out of the ignored types and clears BackendId either way.
        /// Example: a FOLDER being ignored becomes IGNORED_DIRECTORY with ChangeType NONE and icon
        /// DISABLED. Un-ignoring it makes it FOLDER with ChangeType CREATION and icon CLOUD_ONLY,
        /// so LoadEntryIdsToSync picks it up for upload again. When un-ignored, any non-folder
        /// becomes DOCUMENT.
        /// </summary>
        public void SetIgnored(string _id, RegistryType _currentType, bool _ignore)
        {
            connectionProvider.GetConnection().Execute(
                "UPDATE Registry SET BackendId = NULL, ChangeType = @ChangeType, FileType = @FileType, IconOverlayStatus = @IconStatus WHERE Id = @ID",
                new
                {
                    ID = _id,
                    ChangeType = _ignore ? RegistryChangeType.NONE : RegistryChangeType.CREATION,
                    FileType = _ignore ? _currentType.IsFolder() ? RegistryType.IGNORED_DIRECTORY : RegistryType.IGNORED_FILE
                                       : _currentType.IsFolder() ? RegistryType.FOLDER : RegistryType.DOCUMENT,
                    IconStatus = _ignore ? IconStatus.DISABLED : IconStatus.CLOUD_ONLY
                }                
            );
        }

        /// <summary>
        /// Goes over every row and asks FileNameUtils.IsIgnoredEntry whether its path is ignored
        /// now, then flips the rows whose stored type disagrees. The updates run on the same
        /// connection while the reader is still open.
        /// </summary>
        public void UpdateIgnoreState()
        {
            using (var command = new SQLiteCommand("SELECT Id, FileType, FilePath, IconOverlayStatus FROM Registry", connectionProvider.GetConnection() as SQLiteConnection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var id = reader.GetString(0);
                    var type = (RegistryType)reader.GetInt32(1);
                    var path = reader.GetString(2);

                    // Only mismatches cause an update: a non-ignored type whose path is now
                    // ignored, or an ignored type whose path no longer is. Rows that already agree
                    // are not rewritten, so their LastModified and change bits stay as they were.
                    if (!type.IsIgnored() && FileNameUtils.IsIgnoredEntry(type, path))
                    {
                        SetIgnored(id, type, true);
                    }
                    else if (type.IsIgnored() && !FileNameUtils.IsIgnoredEntry(type, path))
                    {
                        SetIgnored(id, type, false);
                    }
                }
            }
        }

        /// <summary>
        /// Paths of folders and collections that sit directly under a root tenant (one with no
        /// parent) and do not have the SYNCED bit.
        /// </summary>
        public IEnumerable<string> GetCloudViewSharedRootPaths()
        {
            return connectionProvider.GetConnection().Query<string>(
                @"SELECT FilePath FROM Registry WHERE (FileType = @Folder OR FileType = @Collection) AND Status & @Synced = 0
                 AND ParentId IN (SELECT Id FROM Registry WHERE ParentId IS NULL AND FileType = @Tenant)",
                new
                {
                    Folder = RegistryType.FOLDER,
                    Collection = RegistryType.COLLECTION,
                    Tenant = RegistryType.TENANT,
                    Synced = RegistryStatus.SYNCED
                }
            );
        }

        /// <summary>
        /// tenantId is compared with the tenant row's BackendId, not its Id. The folders returned
        /// are the direct FOLDER children of that tenant.
        /// </summary>
        public IEnumerable<string> GetSharedFolderBackendIds(string tenantId)
        {
            return connectionProvider.GetConnection().Query<string>(
                @"SELECT BackendId FROM Registry WHERE FileType = @Folder
                 AND ParentId IN (SELECT Id FROM Registry WHERE BackendId = @TenantId AND FileType = @Tenant)",
                new
                {
                    Folder = RegistryType.FOLDER,
                    TenantId = tenantId,
                    Tenant = RegistryType.TENANT,
                }
            );
        }

        /// <summary>
        /// Direct FOLDER children of any tenant row owned by the user, returned with change
        /// tracking switched on.
        /// </summary>
        public IEnumerable<RegistryEntry> GetTopLevelFolderSharedFoldersForUser(string userId)
        {
            return connectionProvider.GetConnection().Query<RegistryEntry>(
                @"SELECT * FROM Registry WHERE FileType = @Folder
                 AND ParentId IN (SELECT Id FROM Registry WHERE UserId = @UserId AND FileType = @Tenant)",
                new
                {
                    Folder = RegistryType.FOLDER,
                    UserId = userId,
                    Tenant = RegistryType.TENANT,
                }
            ).Select(ActivateChangeTracking);
        }

        /// <summary>
        /// Detects whether another row, with a different Id, already holds this path in any casing.
        /// An entry never conflicts with its own row.
        /// </summary>
        public bool HasDifferentEntryWithPath(string id, string path)
        {
            using (var command = new SQLiteCommand("SELECT 1 FROM Registry WHERE Id != @Id AND FilePath = @FilePath COLLATE NOCASE LIMIT 1", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@Id", id);
                command.Parameters.AddWithValue("@FilePath", path.ToLower());
                return command.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Builds an entry from the reader's current row and switches on tracking. The reader must
        /// already be positioned with Read().
        /// </summary>
        private static RegistryEntry LoadOne(SQLiteDataReader reader)
        {
            var entry = new RegistryEntry();
            LoadOneInto(reader, entry);
            return ActivateChangeTracking(entry);
        }

        /// <summary>
        /// Reads by ordinal, so the query must be "SELECT *" on Registry with columns in table
        /// order. Id, Version, FileType, ChangeType, Status, LastModified, IconOverlayStatus and
        /// FileSize are read with non-null getters, while the others go through the *OrNull
        /// extensions.
        /// </summary>
        private static void LoadOneInto(SQLiteDataReader reader, RegistryEntry registry)
        {
            registry.Id = reader.GetString(ID_COLUMN);
            registry.BackendId = reader.GetStringOrNull(BACKEND_ID_COLUMN);
            registry.EntityId = reader.GetStringOrNull(ENTITY_ID_COLUMN);
            registry.Version = reader.GetInt32(VERSION_COLUMN);
            registry.FileName = reader.GetStringOrNull(FILENAME_COLUMN);
            registry.DisplayName = reader.GetStringOrNull(DISPLAYNAME_COLUMN);
            registry.CollectionId = reader.GetStringOrNull(COLLECTION_ID_COLUMN);
            registry.PrevCollectionId = reader.GetStringOrNull(PREV_COLLECTION_ID_COLUMN);
            registry.PrevFolderId = reader.GetStringOrNull(PREV_FOLDER_ID_COLUMN);
            registry.ParentId = reader.GetStringOrNull(PARENT_ENTRY_ID_COLUMN);
            registry.FileType = (RegistryType)reader.GetInt32(FILE_TYPE_COLUMN);
            registry.ChangeType = (RegistryChangeType)reader.GetInt32(CHANGE_TYPE_COLUMN);
            registry.Checksum = reader.GetStringOrNull(CHECKSUM_COLUMN);
            // Status is read as a 64-bit integer and then cast, while the other enum columns are
            // read as 32-bit.
            registry.Status = (RegistryStatus)reader.GetInt64(STATUS_COLUMN);
            registry.LastModified = reader.GetDateTime(LAST_MODIFIED_COLUMN);
            registry.IconOverlayStatus = (IconStatus)reader.GetInt32(ICON_OVERLAY_SYNC_STATUS_COLUMN);
            registry.UserId = reader.GetStringOrNull(USER_ID_COLUMN);
            registry.FilePath = reader.GetStringOrNull(FILE_PATH_COLUMN);
            registry.VersionDate = reader.GetDateTimeOrNull(VERSION_DATE_COLUMN);
            registry.UploadDate = reader.GetDateTimeOrNull(UPLOAD_DATE_COLUMN);
            registry.AccessDate = reader.GetDateTimeOrNull(ACCESS_DATE_COLUMN);
            registry.FileSize = reader.GetInt32(FILE_SIZE_COLUMN);
        }

        /// <summary>
        /// Returns the Ids of entries ready for upload or sync, oldest LastModified first. The
        /// result is gathered into a list, so the reader is closed before the caller starts working
        /// on the rows.
        /// </summary>
        public List<string> LoadEntryIdsToSync(TimeSpan syncDelay, bool autoSyncChanges)
        {
            // A row qualifies when its parent is absent or is a non-ignored row with a backend id,
            // and it is older than the cutoff, not a temp, version or ignored type, not RUNNING,
            // has no error bit and has a non-zero ChangeType. A row whose ChangeType is exactly
            // CHANGED also needs SYNC_CONFIRMED, or, when autoSyncChanges is set, a BackendId not
            // used by any version file.
            using (var command = new SQLiteCommand(
                @"SELECT R1.Id FROM Registry AS R1
                      LEFT JOIN Registry AS ParentEntry
                      ON R1.ParentId = ParentEntry.Id
                      WHERE (R1.ParentId IS NULL OR (ParentEntry.BackendId IS NOT NULL AND ParentEntry.FileType <> @IGNORED_FOLDER))
                      AND R1.LastModified < @SYNC_DELAY
                      AND R1.FileType <> @TEMP_FILE AND R1.FileType <> @IGNORED_FOLDER AND R1.FileType <> @VERSION_FILE
                      AND R1.FileType <> @IGNORED_DIRECTORY
                      AND (R1.Status & @RUNNING) = 0
                      AND (R1.Status & @ERROR_MASK) = 0
                      AND R1.ChangeType <> 0
                      AND (R1.ChangeType != @CHANGED OR (R1.Status & @SYNC_CONFIRMED) > 0 " +
                      (autoSyncChanges ? "OR R1.BackendId NOT IN (SELECT BackendId FROM Registry WHERE FileType = @VERSION_FILE AND BackendId IS NOT NULL)" : "") +
                      ") ORDER BY R1.LastModified ASC",
                connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@CHANGED", RegistryChangeType.CHANGED);
                command.Parameters.AddWithValue("@SYNC_CONFIRMED", RegistryStatus.SYNC_CONFIRMED);
                command.Parameters.AddWithValue("@RUNNING", RegistryStatus.RUNNING);
                // Any set bit in the upper 16 bits of the 32-bit Status keeps the row out of the
                // result until those bits are cleared.
                command.Parameters.AddWithValue("@ERROR_MASK", 0xFFFF0000u);
                // PrepareRegistryInsert and PrepareRegistryUpdate stamp LastModified with local
                // time, the updates with datetime('now', 'localtime') in whole seconds. The cutoff
                // uses DateTime.Now in that whole-second text, so a stamp of the cutoff's own
                // second does not count as older.
                command.Parameters.AddWithValue("@SYNC_DELAY", DateTime.Now.Subtract(syncDelay).ToString("yyyy-MM-dd HH:mm:ss"));
                command.Parameters.AddWithValue("@VERSION_FILE", RegistryType.VERSON_FILE);
                command.Parameters.AddWithValue("@TEMP_FILE", RegistryType.TEMP_FILE);
                command.Parameters.AddWithValue("@IGNORED_DIRECTORY", RegistryType.IGNORED_DIRECTORY);
                command.Parameters.AddWithValue("@IGNORED_FOLDER", RegistryType.IGNORED_FOLDER);
                // Unlike the iterator methods below, this collects every id before returning, so
                // the command and reader are disposed before the method returns.
                List<string> entries = new List<string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        entries.Add(reader.GetString(0));
                    }
                }
                return entries;
            }
        }

        /// <summary>
        /// An iterator: the query runs only when the result is enumerated, and the reader stays
        /// open on the shared connection until enumeration ends or the enumerator is disposed. A
        /// backend id can occur on several rows, such as collection copies, version files or
        /// conflicts.
        /// </summary>
        public IEnumerable<RegistryEntry> LoadByBackendId(string backendId)
        {
            using (var command = new SQLiteCommand("SELECT * FROM Registry WHERE BackendId=@BACKEND_ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@BACKEND_ID", backendId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return LoadOne(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Distinct non-null backend ids of the user's rows that share at least one bit with
        /// status.
        /// </summary>
        public IEnumerable<string> LoadBackendIdsByUserIdAndStatus(string userId, RegistryStatus status)
        {
            return connectionProvider.GetConnection().Query<string>(
                @"SELECT DISTINCT BackendId FROM Registry WHERE Status & @Status > 0 AND UserId = @UserId AND BackendId IS NOT NULL",
                new { Status = status, UserId = userId }
            );
        }

        /// <summary>
        /// Distinct non-null backend ids of one FileType with any of the given status bits, across
        /// all users.
        /// </summary>
        public IEnumerable<string> LoadBackendIdsByTypeAndStatus(RegistryType type, RegistryStatus status)
        {
            return connectionProvider.GetConnection().Query<string>(
                @"SELECT DISTINCT BackendId FROM Registry WHERE Status & @Status > 0 AND FileType = @Type AND BackendId IS NOT NULL",
                new { Status = status, Type = type }
            );
        }

        /// <summary>
        /// Same filter as LoadBackendIdsByTypeAndStatus, limited to direct children of parentId.
        /// </summary>
        public IEnumerable<string> LoadBackendIdsByParentIdTypeAndStatus(string parentId, RegistryType type, RegistryStatus status)
        {
            return connectionProvider.GetConnection().Query<string>(
                @"SELECT DISTINCT BackendId FROM Registry WHERE Status & @Status > 0
                AND FileType = @Type AND ParentId = @ParentId AND BackendId IS NOT NULL",
                new { ParentId = parentId, Status = status, Type = type }
            );
        }

        /// <summary>
        /// With no types passed, the FileType filter is left out and every type matches. Dapper
        /// still receives the empty Types value, but the statement never refers to it.
        /// </summary>
        public IEnumerable<string> LoadFilePathsByStatus(RegistryStatus status, params RegistryType[] types)
        {
            var statement = "SELECT DISTINCT FilePath FROM Registry WHERE Status & @Status > 0";
            if (types.Any())
            {
                statement += " AND FileType IN @Types";
            }
            return connectionProvider.GetConnection().Query<string>(statement,
                new { Status = status, Types = types }
            );
        }

        /// <summary>
        /// Matches rows strictly below rootPath, not rootPath itself, with the same optional type
        /// filter as the overload above.
        /// </summary>
        public IEnumerable<string> LoadFilePathsByStatus(string rootPath, RegistryStatus status, params RegistryType[] types)
        {
            var statement = "SELECT DISTINCT FilePath FROM Registry WHERE Status & @Status > 0 AND FilePath LIKE @Prefix";
            if (types.Any())
            {
                statement += " AND FileType IN @Types";
            }
            return connectionProvider.GetConnection().Query<string>(statement,
                new { Prefix = rootPath.ToLower() + System.IO.Path.DirectorySeparatorChar + "%", Status = status, Types = types }
            );
        }

        /// <summary>
        /// EntityIds are distinct, so one entity with several matching rows is returned once.
        /// </summary>
        public IEnumerable<string> LoadEntityIdsByTypeAndStatus(RegistryType type, RegistryStatus status)
        {
            return connectionProvider.GetConnection().Query<string>(
                "SELECT DISTINCT EntityId FROM Registry WHERE Status & @Status > 0 AND FileType = @Type",
                new { Status = status, Type = type }
            );
        }

        /// <summary>
        /// Distinct EntityIds of rows sharing any bit with status, across all types.
        /// </summary>
        public IEnumerable<string> LoadEntityIdsByStatus(RegistryStatus status)
        {
            return connectionProvider.GetConnection().Query<string>(
                "SELECT DISTINCT EntityId FROM Registry WHERE Status & @Status > 0", new { Status = status });
        }

        /// <summary>
        /// The icon status is compared with "=", not as a bit test, so it has to match exactly.
        /// </summary>
        public IEnumerable<string> LoadEntityIdsByIcon(IconStatus status)
        {
            return connectionProvider.GetConnection().Query<string>(
                "SELECT DISTINCT EntityId FROM Registry WHERE IconOverlayStatus = @Status", new { Status = status });
        }

        /// <summary>
        /// Distinct backend ids of one type strictly below prefix. A null BackendId can be part of
        /// the result here because no IS NOT NULL filter applies.
        /// </summary>
        public IEnumerable<string> LoadBackendIdsByPrefix(string prefix, RegistryType type)
        {
            return connectionProvider.GetConnection().Query<string>(
                "SELECT DISTINCT BackendId FROM Registry WHERE FilePath LIKE @Prefix AND FileType = @Type",
                new { Prefix = prefix.ToLower() + System.IO.Path.DirectorySeparatorChar + "%", Type = type }
            );
        }

        /// <summary>
        /// A row must lie strictly below prefix, have one of the types, and share at least one bit
        /// with both changeType and status.
        /// </summary>
        public IEnumerable<RegistryEntry> LoadByPrefixTypeChangeAndStatus(string prefix, IEnumerable<RegistryType> types,
            RegistryChangeType changeType, RegistryStatus status)
        {
            return connectionProvider.GetConnection().Query<RegistryEntry>(
                "SELECT * FROM Registry WHERE FilePath LIKE @Prefix AND FileType IN @Types AND ChangeType & @ChangeType > 0 AND Status & @Status > 0",
                new
                {
                    Prefix = prefix.ToLower() + System.IO.Path.DirectorySeparatorChar + "%",
                    Types = types,
                    ChangeType = changeType,
                    Status = status
                }
            ).Select(ActivateChangeTracking);
        }

        /// <summary>
        /// Lazy like the other overload: the reader stays open until the caller finishes
        /// enumerating.
        /// </summary>
        public IEnumerable<RegistryEntry> LoadByBackendId(string backendId, RegistryType type)
        {
            using (var command = new SQLiteCommand("SELECT * FROM Registry WHERE BackendId=@BACKEND_ID AND FileType = @FILE_TYPE", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@BACKEND_ID", backendId);
                command.Parameters.AddWithValue("@FILE_TYPE", type);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return LoadOne(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Existence check only. It reads one constant and no row data.
        /// </summary>
        public bool HasEntityId(string entityId)
        {
            using (var command = new SQLiteCommand("SELECT 1 FROM Registry WHERE EntityId=@ENTITY_ID LIMIT 1", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@ENTITY_ID", entityId);
                return command.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Overwrites the whole Status with the given value for every row of the entity, unlike
        /// UpdateStatus, which keeps the bits outside its masks.
        /// </summary>
        public int SetStatus(string entityId, RegistryStatus status)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Status=@STATUS WHERE EntityId=@ENTITY_ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@ENTITY_ID", entityId);
                command.Parameters.AddWithValue("@STATUS", status);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns null when no row has this backend id. With several rows, LIMIT 1 returns
        /// whichever SQLite reads first.
        /// </summary>
        public RegistryStatus? GetStatusByBackendId(string backendId)
        {
            return connectionProvider.GetConnection().ExecuteScalar<RegistryStatus?>(
                "SELECT Status FROM Registry WHERE BackendId = @BackendId LIMIT 1", new { BackendId = backendId });
        }

        /// <summary>
        /// A collection's own row has its BackendId equal to its CollectionId, which is how it is
        /// told apart from the documents and folders that carry the same CollectionId.
        /// </summary>
        public RegistryEntry LoadCollectionById(string collectionId)
        {
            return ActivateChangeTracking(connectionProvider.GetConnection().QueryFirstOrDefault<RegistryEntry>(
                "SELECT * FROM Registry WHERE BackendId = @CollectionId AND CollectionId = @CollectionId AND FileType = @Collection LIMIT 1",
                new { CollectionId = collectionId, Collection = RegistryType.COLLECTION }
            ));
        }

        /// <summary>
        /// First FOLDER row with this backend id, or null.
        /// </summary>
        public RegistryEntry LoadFolderById(string folderId)
        {
            return ActivateChangeTracking(connectionProvider.GetConnection().QueryFirstOrDefault<RegistryEntry>(
                "SELECT * FROM Registry WHERE BackendId = @FolderId AND FileType = @Folder LIMIT 1",
                new { FolderId = folderId, Folder = RegistryType.FOLDER }
            ));
        }

        /// <summary>
        /// Uses "=" on CollectionId, so a null collectionId finds nothing here, unlike the IS
        /// comparisons in the status updates.
        /// </summary>
        public RegistryEntry LoadByBackendIdAndCollectionId(string backendId, string collectionId)
        {
            using (var command = new SQLiteCommand("SELECT * FROM Registry WHERE BackendId = @BACKEND_ID AND CollectionId = @COLLECTION_ID LIMIT 1", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@BACKEND_ID", backendId);
                command.Parameters.AddWithValue("@COLLECTION_ID", collectionId);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return LoadOne(reader);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Uses "=" on ParentId, so root-level rows with a NULL ParentId are never returned.
        /// </summary>
        public RegistryEntry LoadByBackendIdAndParentId(string backendId, string parentId)
        {
            return ActivateChangeTracking(connectionProvider.GetConnection().QueryFirstOrDefault<RegistryEntry>(
                "SELECT * FROM Registry WHERE BackendId = @BackendId AND ParentId = @ParentId LIMIT 1",
                new { BackendId = backendId, ParentId = parentId }
            ));
        }

        /// <summary>
        /// Finds a row with this backend id strictly below pathPrefix, useful when the same backend
        /// object can appear under more than one local tree.
        /// </summary>
        public RegistryEntry LoadByBackendIdAndDirectoryPrefix(string backendId, string pathPrefix)
        {
            return ActivateChangeTracking(connectionProvider.GetConnection().QueryFirstOrDefault<RegistryEntry>(
                "SELECT * FROM Registry WHERE BackendId = @BackendId AND FilePath LIKE @PathPrefix LIMIT 1",
                new { BackendId = backendId, PathPrefix = pathPrefix.ToLower() + System.IO.Path.DirectorySeparatorChar + "%" }
            ));
        }

        /// <summary>
        /// Clears RUNNING on every row. Entries left marked as in progress become eligible again
        /// for LoadEntryIdsToSync, which skips RUNNING rows.
        /// </summary>
        public void ResetRunningStates()
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Status = Status & ~(@RUNNING)", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@RUNNING", RegistryStatus.RUNNING);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// First EntityId whose backend id matches and whose FileType is one of the given types, or
        /// null.
        /// </summary>
        public string GetEntityIdForBackendId(string backendId, IEnumerable<RegistryType> types)
        {
            return connectionProvider.GetConnection().ExecuteScalar<string>(
                @"SELECT EntityId FROM Registry WHERE BackendId = @BackendId AND FileType IN @FileTypes LIMIT 1",
                new { BackendId = backendId, FileTypes = types }
            );
        }

        /// <summary>
        /// Returns null both when the row is missing and when its EntityId is NULL.
        /// </summary>
        public string GetEntityIdForId(string id)
        {
            return connectionProvider.GetConnection().ExecuteScalar<string>(
                @"SELECT EntityId FROM Registry WHERE Id = @Id LIMIT 1",
                new { Id = id }
            );
        }

        /// <summary>
        /// Sets one checksum on every row of the entity and clears the given status bits, keeping
        /// the other bits.
        /// </summary>
        public int UpdateEntriesByEntityId(string entityId, string checksum, RegistryStatus stateToRemove)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Checksum = @CHECKSUM, Status = Status & ~(@STATES_TO_REMOVE) WHERE EntityId = @ENTITY_ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@CHECKSUM", checksum);
                command.Parameters.AddWithValue("@ENTITY_ID", entityId);
                command.Parameters.AddWithValue("@STATES_TO_REMOVE", stateToRemove);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes the same backend id, checksum and version to every row of the entity. If that
        /// gives two rows the same backend id under one parent or collection with the same type,
        /// the UNIQUE constraints make it fail.
        /// </summary>
        public int UpdateEntriesByEntityId(string entityId, string backendId, string checksum, long version)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET BackendId = @BACKEND_ID, Checksum = @CHECKSUM, Version = @VERSION WHERE EntityId = @ENTITY_ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@BACKEND_ID", backendId);
                command.Parameters.AddWithValue("@CHECKSUM", checksum);
                command.Parameters.AddWithValue("@VERSION", version);
                command.Parameters.AddWithValue("@ENTITY_ID", entityId);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Backend ids of direct children of one type. It has no NULL filter, so children not yet
        /// uploaded contribute nulls.
        /// </summary>
        public IEnumerable<string> GetBackendIdsForParent(string parentId, RegistryType type)
        {
            return connectionProvider.GetConnection().Query<string>(
                "SELECT BackendId FROM Registry WHERE ParentId = @ParentId AND FileType = @FileType", 
                new { ParentId = parentId, FileType = type }
            );
        }

        /// <summary>
        /// Exact, case-sensitive name match across all parents and users. These entries come back
        /// without change tracking switched on.
        /// </summary>
        public IEnumerable<RegistryEntry> LoadByName(string name)
        {
            return connectionProvider.GetConnection().Query<RegistryEntry>(
                "SELECT * FROM Registry WHERE FileName = @FileName", 
                new { FileName = name }
            );
        }

        /// <summary>
        /// For rows strictly below filePath whose ChangeType is exactly CHANGED, this sets
        /// SYNC_CONFIRMED, which lets LoadEntryIdsToSync release them. It also sets the DOWNLOADED
        /// icon on them.
        /// </summary>
        public void SetSyncConfirmedByPrefix(string filePath)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET Status = (Status | @SYNC_CONFIRMED), IconOverlayStatus = @OVERLAY_STATUS WHERE Filepath like @FILE_PATH AND ChangeType = @CHANGED", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@SYNC_CONFIRMED", RegistryStatus.SYNC_CONFIRMED);
                command.Parameters.AddWithValue("@OVERLAY_STATUS", IconStatus.DOWNLOADED);
                command.Parameters.AddWithValue("@FILE_PATH", filePath.ToLower() + System.IO.Path.DirectorySeparatorChar + "%");
                command.Parameters.AddWithValue("@CHANGED", RegistryChangeType.CHANGED);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Fills in collectionId only where descendants have none yet. Rows already in a collection
        /// keep theirs, in contrast to MoveChildrenAndUpdateCollectionId.
        /// </summary>
        public int AddCollectionIdToChildren(string path, string collectionId)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET CollectionId = @COLLECTION_ID WHERE Filepath like @FILEPATH AND CollectionId is null", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@FILEPATH", path.ToLower() + System.IO.Path.DirectorySeparatorChar + "%");
                command.Parameters.AddWithValue("@COLLECTION_ID", collectionId);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lazy iterator over direct children of any type, including deleted and ignored ones.
        /// </summary>
        public IEnumerable<RegistryEntry> LoadByParentId(string parentId)
        {
            using (var command = new SQLiteCommand("SELECT * FROM Registry WHERE ParentId = @PARENT_ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@PARENT_ID", parentId);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return LoadOne(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Direct children of one type, yielded lazily with the reader open during enumeration.
        /// </summary>
        public IEnumerable<RegistryEntry> LoadByParentId(string parentId, RegistryType type)
        {
            using (var command = new SQLiteCommand("SELECT * FROM Registry WHERE ParentId = @PARENT_ID AND FileType = @TYPE", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@PARENT_ID", parentId);
                command.Parameters.AddWithValue("@TYPE", type);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return LoadOne(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Counts DOCUMENT rows sharing the entity, meaning the number of places the same document
        /// is kept locally.
        /// </summary>
        public int CountLocationsForDocumentWithEntity(string entityId)
        {
            return connectionProvider.GetConnection().ExecuteScalar<int>(
                "SELECT Count(Id) FROM Registry WHERE EntityId = @EntityId AND FileType = @Document",
                new { EntityId = entityId, Document = RegistryType.DOCUMENT }
            );
        }

        /// <summary>
        /// Tenant rows with no parent, meaning the root of each account's tree.
        /// </summary>
        public IEnumerable<RegistryEntry> LoadTenants()
        {
            using (var command = new SQLiteCommand("SELECT * FROM Registry WHERE FileType = @TYPE AND ParentId IS NULL", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@TYPE", RegistryType.TENANT);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return LoadOne(reader);
                    }
                }
            }
        }

        /// <summary>
        /// All rows of one type owned by the user, yielded lazily.
        /// </summary>
        public IEnumerable<RegistryEntry> LoadByUserIdRegistryType(string userId, RegistryType type)
        {
            using (var command = new SQLiteCommand("SELECT * FROM Registry WHERE FileType = @TYPE AND UserId = @USERID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@USERID", userId);
                command.Parameters.AddWithValue("@TYPE", type);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return LoadOne(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Rows of type VERSON_FILE that carry the given document backend id.
        /// </summary>
        public IEnumerable<RegistryEntry> LoadVersionFiles(string backendId)
        {

            using (var command = new SQLiteCommand("SELECT * FROM Registry WHERE BackendId = @BACKEND_ID AND FileType = @TYPE", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@BACKEND_ID", backendId);
                command.Parameters.AddWithValue("@TYPE", RegistryType.VERSON_FILE);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return LoadOne(reader);
                    }
                }
            }
        }

        /// <summary>
        /// True when a CONFLICT row exists for the backend id. Non-generic ExecuteScalar returns
        /// null when no row matches.
        /// </summary>
        public bool HasConflict(string backendId)
        {
            return connectionProvider.GetConnection()
                .ExecuteScalar("SELECT 1 FROM Registry WHERE BackendId = @BackendId AND FileType = @FileType LIMIT 1", 
                    new { BackendId = backendId, FileType = RegistryType.CONFLICT }) != null;
        }

        /// <summary>
        /// Every CONFLICT row in the table, yielded lazily.
        /// </summary>
        public IEnumerable<RegistryEntry> GetAllEntriesWithConflicts()
        {
            using (var command = new SQLiteCommand("SELECT * FROM Registry WHERE FileType = @FileType", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@FileType", RegistryType.CONFLICT);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return LoadOne(reader);
                    }
                }
            }
        }

        /// <summary>
        /// The counterpart of a conflict row: the first row with the same backend id and parent
        /// that is not itself of type CONFLICT, or null.
        /// </summary>
        public RegistryEntry GetLocalConflictEntry(string backendId, string parentId)
        {
            using (var query = new SQLiteCommand("SELECT * FROM Registry WHERE BackendId = @BACKEND_ID AND ParentId = @PARENT_ID AND Filetype <> @CONFLICT_TYPE", connectionProvider.GetConnection() as SQLiteConnection))
            {
                query.Parameters.AddWithValue("@BACKEND_ID", backendId);
                query.Parameters.AddWithValue("@PARENT_ID", parentId);
                query.Parameters.AddWithValue("@CONFLICT_TYPE", RegistryType.CONFLICT);
                using (var reader = query.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return LoadOne(reader);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns one version-file row for the document under this parent, or null, despite the
        /// plural in its name.
        /// </summary>
        public RegistryEntry LoadVersionFilesForDocument(string backendId, string parentId)
        {
            using (var query = new SQLiteCommand("SELECT * FROM Registry WHERE BackendId = @BACKEND_ID AND ParentId = @PARENT_ID AND FileType = @TYPE", connectionProvider.GetConnection() as SQLiteConnection))
            {
                query.Parameters.AddWithValue("@BACKEND_ID", backendId);
                query.Parameters.AddWithValue("@PARENT_ID", parentId);
                query.Parameters.AddWithValue("@TYPE", RegistryType.VERSON_FILE);
                using (var reader = query.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return LoadOne(reader);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// True when the entry has at least one child without the DELETION bit. Children marked
        /// deleted do not count.
        /// </summary>
        public bool HasChildren(string registryId)
        {
            using (var query = new SQLiteCommand("SELECT Id FROM Registry WHERE ParentId = @PARENT_ID AND ChangeType & @DELETED = 0  LIMIT 1", connectionProvider.GetConnection() as SQLiteConnection))
            {
                query.Parameters.AddWithValue("@PARENT_ID", registryId);
                query.Parameters.AddWithValue("@DELETED", RegistryChangeType.DELETION);
                return query.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Sets the overlay on one row only. Parents and children are not adjusted.
        /// </summary>
        public void UpdateIconOverlayStatus(string id, IconStatus iconOverlayStatus)
        {
            using (var command = new SQLiteCommand(
                    "UPDATE Registry SET IconOverlayStatus = @ICON_OVERLAY_STATUS WHERE Id = @ID",
                    connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@ICON_OVERLAY_STATUS", iconOverlayStatus);
                command.Parameters.AddWithValue("@ID", id);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets the overlay on the path itself and on everything below it.
        /// </summary>
        public void UpdateIconOverlayStatusByPrefix(string path, IconStatus syncStatus)
        {
            connectionProvider.GetConnection().Execute(
                    "UPDATE Registry SET IconOverlayStatus = @IconOverlayStatus WHERE FilePath LIKE @Prefix OR FilePath = @Path",
                    new { IconOverlayStatus = syncStatus, Path = path.ToLower(), Prefix = path.ToLower() + System.IO.Path.DirectorySeparatorChar + "%" }
            );
        }

        /// <summary>
        /// Like the overload above, but only for rows that share at least one bit with
        /// registryStatus.
        /// </summary>
        public void UpdateIconOverlayStatusByPrefix(string path, RegistryStatus registryStatus, IconStatus syncStatus)
        {
            connectionProvider.GetConnection().Execute(
                    "UPDATE Registry SET IconOverlayStatus = @IconOverlayStatus WHERE (FilePath LIKE @Prefix OR FilePath = @Path) AND Status & @Status != 0",
                    new { IconOverlayStatus = syncStatus, Path = path.ToLower(), Prefix = path.ToLower() + System.IO.Path.DirectorySeparatorChar + "%", Status = registryStatus }
            );
        }

        /// <summary>
        /// Same lookup as LoadRegistry, without LIMIT, since Id is the primary key.
        /// </summary>
        public RegistryEntry LoadById(string entryId)
        {
            using (var command = new SQLiteCommand("SELECT * FROM Registry WHERE Id = @ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@ID", entryId);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return LoadOne(reader);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// All rows sharing one EntityId, yielded lazily.
        /// </summary>
        public IEnumerable<RegistryEntry> LoadByEntityId(string entityId)
        {
            using (var command = new SQLiteCommand("SELECT * FROM Registry WHERE EntityId = @ENTITY_ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@ENTITY_ID", entityId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return LoadOne(reader);
                    }
                }
            }

        }

        /// <summary>
        /// Looks only at FileType, not at Status: it returns true when any FOLDER row lies strictly
        /// below prefix.
        /// </summary>
        public bool ContainsSyncedFolder(string prefix)
        {
            return connectionProvider.GetConnection().ExecuteScalar(
                @"SELECT 1 FROM Registry WHERE FileType = @FileType AND FilePath LIKE @Prefix LIMIT 1",
                new { FileType = RegistryType.FOLDER, Prefix = prefix.ToLower() + System.IO.Path.DirectorySeparatorChar + "%" }
            ) != null;
        }

        /// <summary>
        /// Ids of synced-tree folders, collections and documents that have the NEW_REMOTE bit, a
        /// backend id and no DELETION bit. The rows come from Registry_Synced without DISTINCT, so
        /// an entry under nested synced folders can be yielded more than once.
        /// </summary>
        public IEnumerable<string> LoadEntryIdsForInitialSync()
        {
            using (var command = new SQLiteCommand(
                @"SELECT id FROM Registry_Synced WHERE FileType IN (@Folder, @Collection, @Document) AND (Status & @NeedsInitialSync > 0)
                AND BackendId IS NOT NULL AND (ChangeType & @Deleted = 0)", connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@NeedsInitialSync", RegistryStatus.NEW_REMOTE);
                command.Parameters.AddWithValue("@Collection", RegistryType.COLLECTION);
                command.Parameters.AddWithValue("@Folder", RegistryType.FOLDER);
                command.Parameters.AddWithValue("@Document", RegistryType.DOCUMENT);
                command.Parameters.AddWithValue("@Deleted", RegistryChangeType.DELETION);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return reader.GetString(0);
                    }
                }
            }
        }

        /// <summary>
        /// Backend ids of direct children of parentId that have a SYNCED folder somewhere below
        /// their own path.
        /// </summary>
        public IEnumerable<string> LoadBackendIdsWithSyncedSubfoldersByParent(string parentId)
        {
            return connectionProvider.GetConnection().Query<string>(
                $@"SELECT DISTINCT R1.BackendId FROM Registry AS R1 JOIN Registry AS R2 ON R2.FilePath LIKE R1.FilePath || '{System.IO.Path.DirectorySeparatorChar}%'
                  WHERE R1.ParentId = @ParentId AND R2.FileType = @Folder AND R2.Status & @Synced > 0 AND R1.BackendId IS NOT NULL",
                new { ParentId = parentId, Folder = RegistryType.FOLDER, Synced = RegistryStatus.SYNCED }
            );
        }

        /// <summary>
        /// Exact name match among the children of one parent, returned with change tracking
        /// switched on.
        /// </summary>
        public IEnumerable<RegistryEntry> LoadByNameAndParentId(string name, string parentId)
        {
            return connectionProvider.GetConnection().Query<RegistryEntry>(
                @"SELECT * FROM Registry WHERE FileName = @FileName AND ParentId = @ParentId",
                new { FileName = name, ParentId = parentId }
            ).Select(ActivateChangeTracking);
        }

        /// <summary>
        /// Keeps the row with registryId and deletes any other DOCUMENT rows that have the same
        /// backend id in the same collection.
        /// </summary>
        public void RemoveDuplicateOfDocumentInCollection(string registryId, string backendId, string collectionId)
        {
            connectionProvider.GetConnection().Execute(
                @"DELETE FROM Registry WHERE FileType = @Document AND BackendId = @BackendId AND CollectionId = @CollectionId AND Id != @Id",
                new { BackendId = backendId, CollectionId = collectionId, Id = registryId, Document = RegistryType.DOCUMENT }
            );
        }

        /// <summary>
        /// Deletes target-collection documents whose backend id also belongs to a document under
        /// srcPath. If the source documents are later given targetCollectionId, these rows would
        /// otherwise clash with UNIQUE(BackendId, CollectionId, FileType).
        /// </summary>
        public void RemoveDuplicateTargetDocumentsForMove(string srcPath, string targetCollectionId)
        {
            connectionProvider.GetConnection().Execute(
                @"DELETE FROM Registry WHERE CollectionId = @TargetCollectionId AND FileType = @Type
                    AND BackendId IN (SELECT BackendId FROM Registry WHERE FilePath LIKE @SrcPath AND FileType = @Type)",
                new
                {
                    TargetCollectionId = targetCollectionId,
                    SrcPath = srcPath.ToLower() + System.IO.Path.DirectorySeparatorChar + "%",
                    Type = RegistryType.DOCUMENT
                }
            );
        }

        /// <summary>
        /// Marks local copies, meaning documents below prefix without the REMOTE bit, by adding
        /// SYNCED_CLEAR. The rows themselves stay in the table.
        /// </summary>
        public void RemoveLocalCopyByPrefix(string prefix)
        {
            connectionProvider.GetConnection().Execute(
                @"UPDATE Registry SET Status = Status | @Unsync WHERE FileType = @Document AND Status & @Remote = 0 AND FilePath LIKE @Prefix",
                new
                {
                    Remote = RegistryStatus.REMOTE,
                    Unsync = RegistryStatus.SYNCED_CLEAR,
                    Document = RegistryType.DOCUMENT,
                    Prefix = prefix.ToLower() + System.IO.Path.DirectorySeparatorChar + "%"
                }
            );
        }

        /// <summary>
        /// Clears MOVED and the previous ids only if the row still sits under parentId. If the
        /// entry was moved again in the meantime, the bit stays and the newer move still gets
        /// synced.
        /// </summary>
        public void MarkAsMoved(string id, string parentId)
        {
            connectionProvider.GetConnection().Execute(
                @"UPDATE Registry SET ChangeType = ChangeType & ~@Moved, PrevCollectionId = NULL, PrevFolderId = NULL WHERE ParentId = @ParentId AND Id = @Id",
                new { Id = id, ParentId = parentId, Moved = RegistryChangeType.MOVED }
            );
        }

        /// <summary>
        /// Always stores the new version. The RENAMED bit is cleared only on rows whose FileName
        /// still equals the name that was sent, so a rename made in the meantime remains pending.
        /// </summary>
        public void MarkAsRenamed(string entityId, string fileName, long version)
        {
            connectionProvider.GetConnection().Execute(
                @"UPDATE Registry SET Version = @Version,
                 ChangeType = CASE WHEN FileName = @FileName THEN (ChangeType & ~@Renamed) ELSE ChangeType END
                 WHERE EntityId = @EntityId",
                new { EntityId = entityId, FileName = fileName, Version = version, Renamed = RegistryChangeType.RENAMED }
            );
        }

        /// <summary>
        /// Records the backend id and version on every row of the entity and clears CREATION, which
        /// ends the upload state that UnlinkFromBackendAndReCreate or SetIgnored had set.
        /// </summary>
        public void MarkAsUploaded(string entityId, string backendId, long version)
        {
            connectionProvider.GetConnection().Execute(
                @"UPDATE Registry SET Version = @Version, BackendId = @BackendId, ChangeType = ChangeType & ~@Created WHERE EntityId = @EntityId",
                new { EntityId = entityId, BackendId = backendId, Version = version, Created = RegistryChangeType.CREATION }
            );
        }

        /// <summary>
        /// Reads the status of the collection's own row, identified as in LoadCollectionById.
        /// Returns null if that row is missing.
        /// </summary>
        public RegistryStatus? GetCollectionStatus(string collectionId)
        {
            return connectionProvider.GetConnection().ExecuteScalar<RegistryStatus?>(
                @"SELECT Status FROM Registry WHERE BackendId = @CollectionId AND CollectionId = @CollectionId LIMIT 1",
                new { CollectionId = collectionId }
            );
        }

        /// <summary>
        /// Status of the row at the lowered path, or null when no such row exists.
        /// </summary>
        public RegistryStatus? GetStatusForPath(string path)
        {
            return connectionProvider.GetConnection().ExecuteScalar<RegistryStatus?>(
                 @"SELECT Status FROM Registry WHERE FilePath = @FilePath LIMIT 1",
                 new { FilePath = path.ToLower() }
             );
        }

        /// <summary>
        /// Distinct collections that hold at least one row sharing a bit with the given change
        /// type.
        /// </summary>
        public IEnumerable<string> GetCollectionIdsWithChangeType(RegistryChangeType change)
        {
            return connectionProvider.GetConnection().Query<string>(
                  @"SELECT DISTINCT Registry.CollectionId
                      FROM Registry WHERE Registry.ChangeType & @ChangeType != 0 AND Registry.CollectionId IS NOT NULL",
                  new { ChangeType = change }
            );
        }

        /// <summary>
        /// Overwrites all three metadata columns on every row of the entity. SetFileTime is the
        /// variant that keeps existing values when an argument is null.
        /// </summary>
        public void UpdateMetadata(string entityId, DateTime versionDate, DateTime uploadDate, long fileSize)
        {
            connectionProvider.GetConnection().Execute(
                @"UPDATE Registry SET VersionDate = @VersionDate, UploadDate = @UploadDate, FileSize = @FileSize WHERE EntityId = @EntityId",
                new { EntityId = entityId, VersionDate = versionDate, UploadDate = uploadDate, FileSize = fileSize }
            );
        }

        /// <summary>
        /// ExecuteScalar&lt;int&gt; yields 0 when no row matches, so the comparison with 1 turns
        /// "no row" into false.
        /// </summary>
        public bool CollectionContainsChange(string collectionId, RegistryChangeType change)
        {
            return connectionProvider.GetConnection().ExecuteScalar<int>(
                @"SELECT 1 FROM Registry WHERE FileType = @Document AND Registry.CollectionId = @CollectionId AND Registry.ChangeType & @ChangeType != 0 LIMIT 1",
                new { CollectionId = collectionId, ChangeType = change, Document = RegistryType.DOCUMENT }
            ) == 1;
        }

        /// <summary>
        /// Checks the path itself as well as its descendants, but only DOCUMENT rows count.
        /// </summary>
        public bool PathContainsChange(string pathPrefix, RegistryChangeType change)
        {
            return connectionProvider.GetConnection().ExecuteScalar<int>(
                @"SELECT 1 FROM Registry WHERE FileType = @Document AND (Registry.FilePath = @Path OR Registry.FilePath LIKE @Prefix) AND Registry.ChangeType & @ChangeType != 0 LIMIT 1",
                new { Path = pathPrefix.ToLower(), Prefix = pathPrefix.ToLower() + System.IO.Path.DirectorySeparatorChar + "%", ChangeType = change, Document = RegistryType.DOCUMENT }
            ) == 1;
        }

        /// <summary>
        /// Backend ids of child FOLDERs of parentId that have, somewhere below their path, a
        /// DOCUMENT sharing a bit with the given change type.
        /// </summary>
        public IEnumerable<string> GetChildFolderBackendIdsContainingChanges(string parentId, RegistryChangeType change)
        {
            return connectionProvider.GetConnection().Query<string>(
                $@"SELECT DISTINCT Child.BackendId FROM Registry AS Child
                JOIN Registry AS Ancestor ON Ancestor.FilePath LIKE Child.FilePath || '{System.IO.Path.DirectorySeparatorChar}%'
                WHERE Child.ParentId = @ParentId AND Child.FileType = @Folder AND Ancestor.ChangeType & @ChangeType > 0 AND Ancestor.FileType = @Document",
                new { ParentId = parentId, ChangeType = change, Folder = RegistryType.FOLDER, Document = RegistryType.DOCUMENT }
            );
        }

        /// <summary>
        /// True when any document outside the synced trees, as selected by Registry_CloudView, has
        /// one of the change bits.
        /// </summary>
        public bool CloudViewDocumentHasChange(RegistryChangeType change)
        {
            return connectionProvider.GetConnection().ExecuteScalar<int>(
                @"SELECT 1 FROM Registry_CloudView
                 WHERE FileType = @Document AND Registry_CloudView.ChangeType & @ChangeType != 0
                 LIMIT 1",
                new { ChangeType = change, Document = RegistryType.DOCUMENT, Synced = RegistryStatus.SYNCED }
            ) == 1;
        }

        /// <summary>
        /// Entity ids of cloud-view documents that have a local copy (no REMOTE bit), a backend id
        /// and no CREATION or CHANGED bit. They also must not have been used since the cutoff:
        /// AccessDate when it is set, otherwise LastModified.
        /// </summary>
        public IEnumerable<string> GetUnchangedSyncedDocuments(DateTime lastModifiedBefore)
        {
            return connectionProvider.GetConnection().Query<string>(
                @"SELECT DISTINCT EntityId FROM Registry_CloudView
                 WHERE FileType = @Document AND BackendId IS NOT NULL AND Status & @Remote = 0 AND ChangeType & @ChangeType = 0
                 AND ((AccessDate IS NULL AND LastModified < @LastModifiedBefore) OR (AccessDate IS NOT NULL AND AccessDate < @LastModifiedBefore))",
                new
                {
                    LastModifiedBefore = lastModifiedBefore,
                    ChangeType = RegistryChangeType.CREATION | RegistryChangeType.CHANGED,
                    Document = RegistryType.DOCUMENT,
                    Collection = RegistryType.COLLECTION,
                    Running = RegistryStatus.RUNNING,
                    Remote = RegistryStatus.REMOTE,
                    Synced = RegistryStatus.SYNCED
                }
            );
        }

        /// <summary>
        /// Looks for a document with this name below pathPrefix that is RUNNING and has no backend
        /// id yet, meaning a first upload in progress.
        /// </summary>
        public bool HasNewUploadingDocument(string pathPrefix, string fileName)
        {
            return connectionProvider.GetConnection().ExecuteScalar(
                @"SELECT 1 FROM Registry Where FilePath LIKE @Prefix AND FileName = @FileName AND Status & @Running != 0 AND FileType = @Document AND BackendId IS NULL LIMIT 1",
                new { Prefix = pathPrefix + System.IO.Path.DirectorySeparatorChar + "%", FileName = fileName, Running = RegistryStatus.RUNNING, Document = RegistryType.DOCUMENT }
            ) != null;
        }

        /// <summary>
        /// True when another entity already holds the name under the same parent (case-insensitive,
        /// with IS so a NULL parent matches NULL) or holds the exact lowered path. IS NOT keeps
        /// rows of notEntityId out of the check.
        /// </summary>
        public bool HasDifferentEntryWithName(string parentId, string fileName, string filePath, string notEntityId)
        {
            return connectionProvider.GetConnection().ExecuteScalar(
                @"SELECT 1 FROM Registry Where ((ParentId IS @ParentId AND FileName = @FileName COLLATE NOCASE) OR FilePath = @FilePath) AND EntityId IS NOT @NotEntityId LIMIT 1",
                new { ParentId = parentId, FileName = fileName, FilePath = filePath.ToLower(), NotEntityId = notEntityId }
            ) != null;
        }

        /// <summary>
        /// Collections in which the entity has rows. A document kept in two collections yields two
        /// ids.
        /// </summary>
        public IEnumerable<string> GetCollectionIdsForEntityId(string entityId)
        {
            return connectionProvider.GetConnection().Query<string>(
                @"SELECT CollectionId FROM Registry WHERE EntityId = @EntityId AND CollectionId IS NOT NULL",
                new { EntityId = entityId }
            );
        }

        /// <summary>
        /// Distinct collections of the given folders, looked up by their backend ids. The IN list
        /// is expanded by Dapper.
        /// </summary>
        public IEnumerable<string> GetCollectionIdsForFolderIds(IEnumerable<string> folderIds)
        {
            return connectionProvider.GetConnection().Query<string>(
                @"SELECT DISTINCT CollectionId FROM Registry WHERE BackendId IN @FolderIds AND FileType = @Folder",
                new
                {
                    FolderIds = folderIds,
                    Folder = RegistryType.FOLDER
                }
            );
        }

        /// <summary>
        /// Distinct overlay states of the non-deleted documents, folders and collections directly
        /// under the parent. A caller can derive a folder's combined icon from this short set.
        /// </summary>
        public IEnumerable<IconStatus> GetChildIconStates(string parentId)
        {
            return connectionProvider.GetConnection().Query<IconStatus>(
                @"SELECT DISTINCT IconOverlayStatus FROM Registry WHERE ParentId = @Id AND (FileType = @Document OR FileType = @Directory OR FileType = @Collection) AND ChangeType & (@Deleted) = 0",
                new
                {
                    Id = parentId,
                    Document = RegistryType.DOCUMENT,
                    Directory = RegistryType.FOLDER,
                    Collection = RegistryType.COLLECTION,
                    Deleted = RegistryChangeType.DELETION
                }
            );
        }


        /// <summary>
        /// Removes cloud-only documents below prefix: the REMOTE bit set, not RUNNING, and
        /// ChangeType exactly NONE. Documents with a local copy, a transfer under way or a pending
        /// change are kept.
        /// </summary>
        public void RemoveNotDownloadedCloudViewDocumentsByPrefix(string prefix)
        {
            connectionProvider.GetConnection().Execute(
                @"DELETE FROM Registry
                  WHERE FilePath LIKE @Prefix AND FileType = @Document AND Status & @Remote != 0 AND Status & @Running = 0 AND ChangeType = @ChangeType",
                new
                {
                    Prefix = prefix.ToLower() + System.IO.Path.DirectorySeparatorChar + "%",
                    Document = RegistryType.DOCUMENT,
                    Remote = RegistryStatus.REMOTE,
                    Running = RegistryStatus.RUNNING,
                    ChangeType = RegistryChangeType.NONE
                }
            );
        }

        /// <summary>
        /// Deletes direct children of id that are remote documents or any non-document type.
        /// Folders are deleted only when the correlated subquery finds no row under them. Example:
        /// a local document stays, a remote document goes, an empty folder goes, and a folder with
        /// children stays. Returns the number of rows deleted.
        /// </summary>
        public int ClearCloudViewContent(string id)
        {
            return connectionProvider.GetConnection().Execute(
                @"DELETE FROM Registry WHERE ParentId = @Id AND (FileType != @Document OR Status & @Remote > 0)
                AND (FileType != @Folder OR (SELECT 1 FROM Registry AS R2 WHERE R2.ParentId = Registry.Id LIMIT 1) IS NULL)",
                new { Id = id, Document = RegistryType.DOCUMENT, Folder = RegistryType.FOLDER, Remote = RegistryStatus.REMOTE }
            );
        }

        /// <summary>
        /// Parent ids of cloud-view documents and folders, grouped per parent with the parent whose
        /// newest child is oldest listed first. A caller can prune from the front of this list.
        /// </summary>
        public IEnumerable<string> GetCloudEntryIdsToPrune()
        {
            return connectionProvider.GetConnection().Query<string>(
                "SELECT ParentId FROM Registry_CloudView WHERE FileType = @Document OR FileType = @Folder GROUP BY ParentId ORDER BY max(LastModified) ASC",
                new { Document = RegistryType.DOCUMENT, Folder = RegistryType.FOLDER }
            );
        }

        /// <summary>
        /// Empties the Registry table. LocalDelete is not touched, so schedule deletions first if
        /// the files should be removed too.
        /// </summary>
        public void DeleteAll()
        {
            connectionProvider.GetConnection().Execute(
                "DELETE FROM Registry",
                null
            );
        }

        /// <summary>
        /// Removes every row of one user. Nothing is scheduled in LocalDelete.
        /// </summary>
        public void DeleteAllForUser(string userId)
        {
            connectionProvider.GetConnection().Execute(
                "DELETE FROM Registry WHERE UserId = @UserId",
                new { UserId = userId }
            );
        }

        /// <summary>
        /// Returns null when no row holds the lowered path.
        /// </summary>
        public RegistryType? GetFileType(string path)
        {
            return connectionProvider.GetConnection().QueryFirstOrDefault<RegistryType?>(
                "SELECT FileType FROM Registry WHERE FilePath = @FilePath LIMIT 1",
                new { FilePath = path.ToLower() }
            );
        }

        /// <summary>
        /// Counts rows in Registry_CloudView, meaning rows with a backend id outside all synced
        /// trees.
        /// </summary>
        public long CountCloudViewEntries()
        {
            return connectionProvider.GetConnection().ExecuteScalar<long>(
                    "SELECT count(*) FROM Registry_CloudView"
                );
        }

        /// <summary>
        /// coalesce keeps the stored value for any argument passed as null. Note the mapping:
        /// lastWriteTime goes to VersionDate, creationTime to UploadDate and lastAccessTime to
        /// AccessDate.
        /// </summary>
        public void SetFileTime(string entityId, DateTime? creationTime, DateTime? lastWriteTime, DateTime? lastAccessTime)
        {
            connectionProvider.GetConnection().Execute(
                    "UPDATE Registry SET VersionDate = coalesce(@VersionDate, VersionDate), UploadDate = coalesce(@UploadDate, UploadDate), AccessDate = coalesce(@AccessDate, AccessDate) WHERE EntityId = @EntityId",
                    new { EntityId = entityId, VersionDate = lastWriteTime, UploadDate = creationTime, AccessDate = lastAccessTime }
            );
        }

        /// <summary>
        /// Deletes every row sharing any bit with status. Run ScheduleDocumentsForDeletionByStatus
        /// first if their files should be recorded in LocalDelete.
        /// </summary>
        public void DeleteByStatus(RegistryStatus status)
        {
            connectionProvider.GetConnection().Execute(
                "DELETE FROM Registry WHERE Status & @Status != 0",
                new { Status = status }
            );
        }

        /// <summary>
        /// Deletes the path itself and all descendants. The matching schedule call is
        /// ScheduleDocumentsForDeletionByPrefix.
        /// </summary>
        public void DeleteByPrefix(string prefix)
        {
            connectionProvider.GetConnection().Execute(
                "DELETE FROM Registry WHERE FilePath = @Path OR FilePath LIKE @Prefix",
                new { Path = prefix.ToLower(), Prefix = prefix.ToLower() + System.IO.Path.DirectorySeparatorChar + "%" }
            );
        }

        /// <summary>
        /// Deletes all rows of the entity, which can be several locations of one document.
        /// </summary>
        public void DeleteByEntityId(string entityId)
        {
            connectionProvider.GetConnection().Execute(
                "DELETE FROM Registry WHERE EntityId = @EntityId",
                new { EntityId = entityId }
            );
        }

        /// <summary>
        /// Deletes only direct children. Deeper descendants stay, and their ParentId then refers to
        /// rows that no longer exist.
        /// </summary>
        public void DeleteByParentId(string parentId)
        {
            connectionProvider.GetConnection().Execute(
                "DELETE FROM Registry WHERE ParentId = @ParentId",
                new { ParentId = parentId }
            );
        }

        /// <summary>
        /// Copies EntityId, UserId and FileType of this row into LocalDelete if it is a document,
        /// ignored file or version file. OR IGNORE skips rows that break a LocalDelete constraint
        /// instead of failing the statement.
        /// </summary>
        public void ScheduleDocumentsForDeletionById(string id)
        {
            connectionProvider.GetConnection().Execute(
                @"INSERT OR IGNORE INTO LocalDelete SELECT DISTINCT EntityId, UserId, FileType FROM Registry
                WHERE Id = @Id AND FileType IN (@Document, @IgnoredFile, @VersionFile)",
                new { Id = id, Document = RegistryType.DOCUMENT, IgnoredFile = RegistryType.IGNORED_FILE, VersionFile = RegistryType.VERSON_FILE }
            );
        }

        /// <summary>
        /// Same scheduling as the by-id version for every matching file row sharing a bit with
        /// status. It must run before DeleteByStatus, since the SELECT reads rows that call
        /// removes.
        /// </summary>
        public void ScheduleDocumentsForDeletionByStatus(RegistryStatus status)
        {
            connectionProvider.GetConnection().Execute(
                @"INSERT OR IGNORE INTO LocalDelete SELECT DISTINCT EntityId, UserId, FileType FROM Registry
                WHERE Status & @Status != 0 AND FileType IN (@Document, @IgnoredFile, @VersionFile)",
                new { Status = status, Document = RegistryType.DOCUMENT, IgnoredFile = RegistryType.IGNORED_FILE, VersionFile = RegistryType.VERSON_FILE }
            );
        }

        /// <summary>
        /// Schedules file rows at the path and below it. Pair it with DeleteByPrefix and call it
        /// first.
        /// </summary>
        public void ScheduleDocumentsForDeletionByPrefix(string prefix)
        {
            connectionProvider.GetConnection().Execute(
                @"INSERT OR IGNORE INTO LocalDelete SELECT DISTINCT EntityId, UserId, FileType FROM Registry
                WHERE (FilePath = @Path OR FilePath LIKE @Prefix) AND FileType IN (@Document, @IgnoredFile, @VersionFile)",
                new
                {
                    Path = prefix.ToLower(),
                    Prefix = prefix.ToLower() + System.IO.Path.DirectorySeparatorChar + "%",
                    Document = RegistryType.DOCUMENT,
                    IgnoredFile = RegistryType.IGNORED_FILE,
                    VersionFile = RegistryType.VERSON_FILE
                }
            );
        }

        /// <summary>
        /// Schedules only direct children, the same scope that DeleteByParentId removes.
        /// </summary>
        public void ScheduleDocumentsForDeletionByParentId(string parentId)
        {
            connectionProvider.GetConnection().Execute(
                @"INSERT OR IGNORE INTO LocalDelete SELECT DISTINCT EntityId, UserId, FileType FROM Registry
                WHERE ParentId = @ParentId AND FileType IN (@Document, @IgnoredFile, @VersionFile)",
                new
                {
                    ParentId = parentId,
                    Document = RegistryType.DOCUMENT,
                    IgnoredFile = RegistryType.IGNORED_FILE,
                    VersionFile = RegistryType.VERSON_FILE
                }
            );
        }

        /// <summary>
        /// Each path is lowered before Dapper expands the IN list. True when any of them exists
        /// with at least one of the status bits.
        /// </summary>
        public bool AnyPathHasStatus(IEnumerable<string> paths, RegistryStatus status)
        {
            return connectionProvider.GetConnection().ExecuteScalar(
                @"SELECT 1 FROM Registry
                WHERE FilePath IN @Paths AND Status & @Status > 0 LIMIT 1",
                new
                {
                    Paths = paths.Select((p) => p.ToLower()),
                    Status = status
                }
            ) != null;
        }

        /// <summary>
        /// Accepts null so it can wrap QueryFirstOrDefault results directly. Entries loaded without
        /// passing through here do not record changes, and UpdateEntry then finds nothing to write.
        /// </summary>
        private static RegistryEntry ActivateChangeTracking(RegistryEntry entry)
        {
            if (entry != null)
            {
                entry.IsTrackingChanges = true;
            }
            return entry;
        }

        /// <summary>
        /// Schedules every file row of the entity, meaning all of its locations, before a
        /// DeleteByEntityId.
        /// </summary>
        public void ScheduleDocumentsForDeletionByEntityId(string entityId)
        {
            connectionProvider.GetConnection().Execute(
                @"INSERT OR IGNORE INTO LocalDelete SELECT DISTINCT EntityId, UserId, FileType FROM Registry
                    WHERE EntityId = @EntityId AND FileType IN (@Document, @IgnoredFile, @VersionFile)",
                new
                {
                    Document = RegistryType.DOCUMENT,
                    EntityId = entityId,
                    IgnoredFile = RegistryType.IGNORED_FILE,
                    VersionFile = RegistryType.VERSON_FILE
                }
             );
        }

        /// <summary>
        /// The first of the given folders (by backend id) that lies in the collection, or null when
        /// none does.
        /// </summary>
        public string GetFolderIdToCollection(IEnumerable<string> folderIds, string collectionId)
        {
            return connectionProvider.GetConnection().QueryFirstOrDefault<string>(
                "SELECT BackendId FROM Registry Where FileType = @Folder AND BackendId IN @Ids AND CollectionId = @CollectionId LIMIT 1",
                new { Folder = RegistryType.FOLDER, Ids = folderIds, CollectionId = collectionId }
            );
        }

        /// <summary>
        /// Counts the user's documents whose name matches the pattern built by CreateSearchString,
        /// optionally limited to rows below prefix. Unlike Search, it matches on FileName only.
        /// </summary>
        public int SearchCount(string userId, string pattern, string prefix)
        {
            // A null prefix becomes "%", which matches any path, so the whole account is searched.
            var usedPrefix = prefix == null ? "%" : prefix.ToLower() + System.IO.Path.DirectorySeparatorChar + "%";
            return connectionProvider.GetConnection().ExecuteScalar<int>(
                 "SELECT count(*) FROM Registry WHERE FileName like @FileName AND UserId = @UserId AND FileType = @Document AND FilePath LIKE @Prefix",
                new { FileName = CreateSearchString(pattern), UserId = userId, Document = RegistryType.DOCUMENT, Prefix = usedPrefix }
            );
        }

        /// <summary>
        /// sortField is concatenated into the SQL, so only plain identifiers (optionally with
        /// COLLATE NOCASE) get through and anything else falls back to FileName. The order is DESC
        /// only when asked for, otherwise ASC. Offset and rows map to LIMIT skip, count.
        /// </summary>
        public IEnumerable<RegistryEntry> Search(string userId, string pattern, string prefix, int offset, int rows, string sortField, string sortOrder)
        {
            // Besides the name pattern, the raw pattern is compared with BackendId, so pasting an
            // exact backend id finds that document whatever its name.
            var searchString = CreateSearchString(pattern);
            var usedPrefix = prefix == null ? "%" : prefix.ToLower() + System.IO.Path.DirectorySeparatorChar + "%";
            var usedSortField = IsPlainIdentifier(sortField) ? sortField : "FileName";
            var usedSortOrder = string.Equals(sortOrder?.Trim(), "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
            return connectionProvider.GetConnection().Query<RegistryEntry>(
                 "SELECT * FROM Registry WHERE (FileName LIKE @FileName OR BackendId = @Pattern) AND UserId = @UserId AND FileType = @Document AND FilePath LIKE @Prefix ORDER BY " + usedSortField + " " + usedSortOrder + " LIMIT @Skip, @Limit",
                new
                {
                    FileName = searchString,
                    UserId = userId,
                    Document = RegistryType.DOCUMENT,
                    Limit = rows,
                    Skip = offset,
                    Prefix = usedPrefix,
                    Pattern = pattern
                }
            ).Select(ActivateChangeTracking);
        }

        /// <summary>
        /// Case-sensitive check of the sort text. "FileSize" and "FileName COLLATE NOCASE" pass.
        /// "FileName DESC", "filename collate nocase" and an empty or null value fail, and Search
        /// then sorts by FileName.
        /// </summary>
        private static bool IsPlainIdentifier(string value)
        {
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, "^[A-Za-z_][A-Za-z0-9_]*( COLLATE NOCASE)?$");
        }

        /// <summary>
        /// Turns user input into a LIKE pattern. Blank input gives "%", which matches every name.
        /// If the input contains '*', each '*' becomes '%'. Otherwise spaces do. Example: "report
        /// 2021" becomes "report%2021" and then "%report%2021%". "rep*rt" becomes "%rep%rt%".
        /// </summary>
        private static string CreateSearchString(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                return "%";
            }
            // Existing '%' characters are replaced by "\%" before any wildcards are inserted, so
            // only the '%' added below act as wildcards.
            var usedPattern = pattern.Trim().Replace("%", "\\%");
            // The '*' test looks at the untrimmed input, which gives the same answer as the
            // trimmed text because trimming removes only whitespace.
            if (pattern.Contains('*'))
            {
                usedPattern = usedPattern.Replace('*', '%');
            }
            else
            {
                usedPattern = usedPattern.Replace(' ', '%');
            }
            // Leading and trailing '%' are added only when missing, so the match is by substring
            // without doubling an existing wildcard.
            if (!usedPattern.StartsWith("%"))
            {
                usedPattern = "%" + usedPattern;
            }
            if (!usedPattern.EndsWith("%"))
            {
                usedPattern += "%";
            }
            return usedPattern;
        }

        /// <summary>
        /// Owner of the first row found for the entity, or null.
        /// </summary>
        public string GetUserForEntity(string entityId)
        {
            return connectionProvider.GetConnection().ExecuteScalar<string>(
                    "SELECT UserId FROM Registry WHERE EntityId = @EntityId LIMIT 1",
                    new { EntityId = entityId }
            );
        }

        /// <summary>
        /// Counts folder, collection and tenant rows at or under the path text whose name contains
        /// a dot and whose DisplayName starts with that name with its dots turned into underscores,
        /// the last character excepted. Example: FileName "a.b.c" gives the pattern "a\_b\_c%",
        /// which matches DisplayName "a_b_c". The ESCAPE '\' makes "\_" a literal underscore.
        /// </summary>
        public bool folderStructureContainsReplacedDots(string path)
        {
            return connectionProvider.GetConnection().ExecuteScalar<int>(
                @"SELECT count(Filename) FROM Registry WHERE FilePath LIKE @Path 
                 AND FileType IN (@Folder, @Collection, @Tenant) 
                 AND INSTR(Filename, '.') > 0 
                 AND DisplayName LIKE REPLACE(SUBSTR(Filename, 1, LENGTH(Filename) - 1), '.', '\_') || SUBSTR(Filename, LENGTH(Filename), 1) || '%' ESCAPE '\'",
               new
               {
                   Path = path + '%',
                   Folder = RegistryType.FOLDER,
                   Collection = RegistryType.COLLECTION,
                   Tenant = RegistryType.TENANT
               }
            ) > 0;
        }
    }
}
