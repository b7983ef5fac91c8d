/*
 * Rebuilds Registry with a new unique constraint on (BackendId, ParentId, FileType). The old table
 * is renamed to TempRegistry, and duplicate groups are read from it. In each group only the row
 * with the smallest id is kept. Only then is the new table created and filled, so the copy does
 * not hit the new constraint. TempRegistry is dropped at the end.
 */
using TorneTor.Model.Registry;
using TorneTor.Utils;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;

namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(13)]
    public class V13AddParentIdBackendIdConstraint : DbUpdate
    {
        public override void Run()
        {
            RunSql("ALTER TABLE Registry RENAME TO TempRegistry");
            // Reads TempRegistry, so it must run after the rename and before the copy.
            var invalidEntries = GetInvalidEntries();
            RemoveInvalidEntries(invalidEntries);
            RunSql(@"CREATE TABLE IF NOT EXISTS Registry (Id VARCHAR(36) PRIMARY KEY, BackendId VARCHAR(36),EntityId VARCHAR(36),Version INTEGER, FileName VARCHAR(256), DisplayName VARCHAR(256), CollectionId VARCHAR(36), PrevCollectionId VARCHAR(36), PrevFolderId VARCHAR(36), ParentId VARCHAR(36), FileType INTEGER, ChangeType INTEGER, Checksum VARCHAR(255), Status INTEGER, LastModified TIMESTAMP,IconOverlayStatus INTEGER,UserId VARCHAR(36), FilePath VARCHAR(260), VersionDate TIMESTAMP, UploadDate TIMESTAMP, AccessDate TIMESTAMP, FileSize INTEGER, UNIQUE (FilePath COLLATE NOCASE) ON CONFLICT FAIL, UNIQUE(BackendId, ParentId, FileType) ON CONFLICT FAIL, UNIQUE (BackendId, CollectionId, FileType) ON CONFLICT FAIL)");
            // PrevFolderId is not in the column list, so every copied row gets NULL there.
            RunSql("INSERT INTO Registry (Id, BackendId, EntityId, Version, FileName, DisplayName, CollectionId, PrevCollectionId, ParentId, FileType, ChangeType, Checksum, Status, LastModified, IconOverlayStatus, UserId, FilePath, VersionDate, UploadDate, AccessDate, FileSize) SELECT Id, BackendId, EntityId, Version, FileName, DisplayName, CollectionId, PrevCollectionId, ParentId, FileType, ChangeType, Checksum, Status, LastModified, IconOverlayStatus, UserId, FilePath, VersionDate, UploadDate, AccessDate, FileSize FROM TempRegistry");
            RunSql("DROP TABLE TempRegistry");
        }

        private List<Tuple<string, string, int, string>> GetInvalidEntries()
        {
            var invalidEntries = new List<Tuple<string, string, int, string>>();
            // Each result row is one key that occurs more than once, together with the smallest id
            // in that group as text. Example: ids 'b', 'a' and 'c' sharing one key keep 'a'.
            using (var invalidEntriesCommand = new SQLiteCommand("SELECT BackendId, ParentId, FileType, min(id) FROM TempRegistry GROUP BY BackendId, ParentId, FileType HAVING COUNT(*) > 1", Connection))
            using (var invalidEntriesReader = invalidEntriesCommand.ExecuteReader())
            {
                while (invalidEntriesReader.Read())
                {
                    var backendId = invalidEntriesReader.GetStringOrNull(0);
                    var parentId = invalidEntriesReader.GetStringOrNull(1);
                    // GetInt32 reads FileType as a 32-bit integer, matching the int slot of the
                    // tuple.
                    var fileType = invalidEntriesReader.GetInt32(2);
                    var idToKeep = invalidEntriesReader.GetStringOrNull(3);

                    invalidEntries.Add(Tuple.Create(backendId, parentId, fileType, idToKeep));
                }
            }
            return invalidEntries;
        }

        /// <summary>
        /// Runs one DELETE per duplicate group, reusing the key and the kept id collected by
        /// GetInvalidEntries.
        /// </summary>
        private void RemoveInvalidEntries(List<Tuple<string, string, int, string>> invalidEntries)
        {
            foreach (var invalidEntry in invalidEntries)
            {
                // = never matches a NULL BackendId or ParentId, so groups keyed on NULL, which the
                // unique constraint allows, are left untouched.
                using (var deleteInvalidEntriesCommand = new SQLiteCommand("DELETE FROM TempRegistry WHERE BackendId = @BACKEND_ID AND ParentId = @PARENT_ID AND FileType = @FILE_TYPE AND id IS NOT @ID_TO_KEEP", Connection))
                {
                    deleteInvalidEntriesCommand.Parameters.AddWithValue("@BACKEND_ID", invalidEntry.Item1);
                    deleteInvalidEntriesCommand.Parameters.AddWithValue("@PARENT_ID", invalidEntry.Item2);
                    deleteInvalidEntriesCommand.Parameters.AddWithValue("@FILE_TYPE", invalidEntry.Item3);
                    // With IS NOT, the row whose id equals the kept minimum is the only one in the
                    // group that survives.
                    deleteInvalidEntriesCommand.Parameters.AddWithValue("@ID_TO_KEEP", invalidEntry.Item4);
                    deleteInvalidEntriesCommand.ExecuteNonQuery();
                }
            }
        }
    }
}
