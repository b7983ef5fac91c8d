/*
 * Rebuilds Registry with a case-insensitive unique constraint on FilePath and a unique (BackendId,
 * CollectionId, FileType) constraint. Clashing paths are renamed during the copy. Each
 * TempRegistry row is read into a dictionary keyed by column name and inserted through named
 * parameters. If the insert fails on the FilePath constraint, the row is retried with a free path
 * built by appending " (2)", " (3)" and so on, and a matching DisplayName. Path checks query the
 * new Registry, so a row only competes with rows already copied.
 */
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(3)]
    public class V3AddUniquePathConstraint : DbUpdate
    {
        /// <summary>
        /// Both formats give "name (n)"; for files the counter is placed before the extension.
        /// </summary>
        private const string DUPLICATE_DIRECTORY_FORMAT = "{0} ({1})";
        private const string DUPLICATE_FILENAME_FORMAT = "{0} ({1})";

        private const string FILENAME = "FileName";
        private const string FILEPATH = "FilePath";
        private const string FILETYPE = "FileType";
        
        /// <summary>
        /// The counter starts at 2, so the first clash becomes "name (2)" and the kept original
        /// counts as the first.
        /// </summary>
        private static readonly int NAME_COUNTER_START = 2;

        public override void Run()
        {
            RunSql("ALTER TABLE Registry RENAME TO TempRegistry");
            // The positional INSERT in CopyToDestinationTable depends on this column order.
            RunSql("CREATE TABLE Registry (Id VARCHAR(36) PRIMARY KEY, BackendId VARCHAR(36),EntityId VARCHAR(36),Version INTEGER, FileName VARCHAR(256), DisplayName VARCHAR(256), CollectionId VARCHAR(36), PrevCollectionId VARCHAR(36), ParentId VARCHAR(36), FileType INTEGER, ChangeType INTEGER, Checksum VARCHAR(255), SyncConfirmed INTEGER, RunningState INTEGER, LastModified TIMESTAMP,IconOverlayStatus INTEGER,UserId VARCHAR(36), FilePath VARCHAR(260), UNIQUE (Filepath COLLATE NOCASE) ON CONFLICT FAIL, UNIQUE (BackendId, CollectionId, FileType) ON CONFLICT FAIL)");

            using (var cmd = new SQLiteCommand("SELECT * FROM TempRegistry", Connection))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var values = GetValues(reader);

                    try
                    {
                        // Only the FilePath constraint is handled below. A failure on the other
                        // unique constraint, or on the retried insert, propagates out of Run.
                        CopyToDestinationTable(values);
                    }
                    catch (SQLiteException e) 
                            when (e.ErrorCode == 19 // constraint failed
                           && e.Message.Contains("Registry.FilePath"))
                    {
                        var fixedPath = GetUniquePath(values);
                        values[FILEPATH] = fixedPath;
                        // FileName keeps its old value; only FilePath and DisplayName take the new
                        // name. Example: "c:\docs\Report.pdf" clashing once becomes
                        // "c:\docs\Report (2).pdf" with DisplayName "Report (2).pdf".
                        values["DisplayName"] = Path.GetFileName(fixedPath);
                        CopyToDestinationTable(values);
                    }
                }
            }

            RunSql("DROP TABLE TempRegistry");
        }

        private string GetUniquePath(Dictionary<string, object> values)
        {
            var fileName = (string) values[FILENAME];
            var filePath = (string) values[FILEPATH];
            // FileType is stored as an integer, and Enum.ToObject turns the boxed value from the
            // reader into a RegistryType.
            var fileType = (RegistryType) Enum.ToObject(typeof(RegistryType), values[FILETYPE]);

            return GetUniquePath(fileType, fileName, filePath);
        }

        private string GetUniquePath(RegistryType fileType, string fileName, string filePath)
        {
            var registryPersistence = new RegistryPathCheck(Connection);
            // Entries that are not file representations are treated as directories, so the counter
            // goes after the whole name ("Docs" becomes "Docs (2)") rather than before an
            // extension.
            if (!fileType.IsFileRepresentation())
            {
                return GetNewAvailableDirectoryPath(registryPersistence, fileName, Path.GetDirectoryName(filePath));
            }
            return GetNewAvailableFilePath(registryPersistence, fileName, Path.GetDirectoryName(filePath));
        }

        private class RegistryPathCheck : IRegistryPathCheck
        {
            private readonly SQLiteConnection connection;

            public RegistryPathCheck(SQLiteConnection connection)
            {
                this.connection = connection;
            }

            /// <summary>
            /// ExecuteScalar returns null when no row matches, so any non-null result means the
            /// path is taken.
            /// </summary>
            public bool HasPath(string path)
            {
                using (var command = new SQLiteCommand("SELECT 1 FROM Registry WHERE FilePath = @FilePath COLLATE NOCASE LIMIT 1", connection))
                {
                    // COLLATE NOCASE makes the check case-insensitive, matching the unique
                    // column.
                    command.Parameters.AddWithValue("@FilePath", path);
                    return command.ExecuteScalar() != null ;
                }
            }

            /// <summary>
            /// Leaves out the entry with the given Id, so an entry is not counted as clashing with
            /// its own path.
            /// </summary>
            public bool HasDifferentEntryWithPath(string id, string path)
            {
                using (var command = new SQLiteCommand("SELECT 1 FROM Registry WHERE Id != @Id AND FilePath = @FilePath COLLATE NOCASE LIMIT 1", connection))
                {
                    command.Parameters.AddWithValue("@Id", id);
                    command.Parameters.AddWithValue("@FilePath", path.ToLower());
                    return command.ExecuteScalar() != null;
                }
            }
        }

        /// <summary>
        /// Copies every column by name, so the keys are exactly TempRegistry's column names and
        /// feed the parameter names in CopyToDestinationTable.
        /// </summary>
        private Dictionary<string, object> GetValues(SQLiteDataReader reader)
        {
            var values = new Dictionary<string, object>();
            for (int i = 0; i < reader.FieldCount; ++i)
            {
                values[reader.GetName(i)] = reader.GetValue(i);
            }
            return values;
        }
        
        /// <summary>
        /// Binds one parameter named "@" plus the column name for each dictionary key. The VALUES
        /// list is positional, so the eighteen placeholders must follow the new table's column
        /// order.
        /// </summary>
        private void CopyToDestinationTable(Dictionary<string, object> values)
        {
            using (var cmd = new SQLiteCommand("INSERT INTO Registry VALUES ( @Id, @BackendId, @EntityId, @Version, @FileName, @DisplayName, @CollectionId, @PrevCollectionId, @ParentId, @FileType, @ChangeType, @Checksum, @SyncConfirmed, @RunningState, @LastModified, @IconOverlayStatus, @UserId, @FilePath)", Connection))
            {
                foreach (var key in values.Keys)
                {
                    cmd.Parameters.AddWithValue("@" + key, values[key]);
                }
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Passes a null id, so any existing entry with the path counts as a clash.
        /// </summary>
        public static string GetNewAvailableDirectoryPath(IRegistryPathCheck registryPersistence, string directoryName, string parentDirectory)
        {
            return GetUniqueDirectoryPath(registryPersistence, directoryName, parentDirectory, null);
        }

        public static string GetNewAvailableFilePath(IRegistryPathCheck registryPersistence, string fileName, string parentDirectory)
        {
            return GetUniqueFilePath(registryPersistence, fileName, parentDirectory, null);
        }

        /// <summary>
        /// Illegal characters are removed before the first check. The loop then tries "name (2)",
        /// "name (3)" and so on in parentDirectory until no other entry uses the path.
        /// </summary>
        private static string GetUniqueDirectoryPath(IRegistryPathCheck registryPersistence, string newName, string parentDirectory, string id)
        {
            var cleanName = FileNameUtils.RemoveDirectoryIllegalCharacters(newName);
            var fullPath = Path.Combine(parentDirectory, cleanName);
            var uniqueName = cleanName;
            int i = NAME_COUNTER_START;
            while (DifferentEntryWithSamePathExist(registryPersistence, id, fullPath))
            {
                uniqueName = string.Format(DUPLICATE_DIRECTORY_FORMAT, cleanName, i++);
                fullPath = Path.Combine(parentDirectory, uniqueName);
            }
            return fullPath;
        }

        /// <summary>
        /// Splits off only the last extension. Example: "a.tar.gz" clashing becomes "a.tar (2).gz",
        /// and a name without an extension simply gets " (2)" appended.
        /// </summary>
        private static string GetUniqueFilePath(IRegistryPathCheck registryPersistence, string newName, string parentDirectory, string registryId)
        {
            var cleanName = FileNameUtils.RemoveFileIllegalCharacters(newName);
            var fullPath = Path.Combine(parentDirectory, cleanName);
            var fileNameBase = Path.GetFileNameWithoutExtension(cleanName);

            var fileExtension = Path.GetExtension(cleanName);
            var uniqueName = fileNameBase;
            int i = NAME_COUNTER_START;
            while (DifferentEntryWithSamePathExist(registryPersistence, registryId, fullPath))
            {
                uniqueName = string.Format(DUPLICATE_FILENAME_FORMAT, fileNameBase, i++);
                fullPath = Path.Combine(parentDirectory, uniqueName + fileExtension);
            }
            return fullPath;
        }

        /// <summary>
        /// A null id selects HasPath; otherwise HasDifferentEntryWithPath ignores the entry with
        /// that id.
        /// </summary>
        private static bool DifferentEntryWithSamePathExist(IRegistryPathCheck registryPersistence, string id, string fullPath)
        {
            if (id == null)
            {
                return registryPersistence.HasPath(fullPath);
            }
            else
            {
                return registryPersistence.HasDifferentEntryWithPath(id, fullPath);
            }
        }
    }
}
