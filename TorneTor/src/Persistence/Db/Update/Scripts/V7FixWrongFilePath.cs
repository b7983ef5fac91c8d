/*
 * Repairs Registry entries whose FilePath does not start with their parent's FilePath. For each
 * such child, a new path is built from the parent's path and the child's DisplayName and
 * lowercased. The rows are then updated one by one. An update that throws is skipped, and that row
 * keeps its old path.
 */
using TorneTor.Utils;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;

namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(7)]
    public class V7FixWrongFilePath : DbUpdate
    {
        public override void Run()
        {
            // All new paths are collected before updating, so the reader over Registry is closed
            // before any row of it changes.
            var invalidFilePaths = GetInvalidFilePaths();
            UpdateInvalidFilePaths(invalidFilePaths);
        }

        private Dictionary<string, string> GetInvalidFilePaths()
        {
            var invalidFilePaths = new Dictionary<string, string>();
            // SQLite's LIKE ignores ASCII case, so a path differing from its parent only in case
            // is not selected. Any '%' or '_' in the parent path acts as a wildcard.
            using (var cmd = new SQLiteCommand("SELECT Child.Id, Child.DisplayName, Parent.FilePath FROM Registry AS Child JOIN Registry as Parent ON Child.ParentId = Parent.Id WHERE Child.FilePath NOT LIKE Parent.FilePath || '%'", Connection))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var id = reader.GetStringOrNull(0);
                    var displayName = reader.GetStringOrNull(1);
                    var parentFilePath = reader.GetStringOrNull(2);

                    if (id != null && displayName != null && parentFilePath != null)
                    {
                        // Example: parent "C:\Docs" and DisplayName "Report.pdf" give
                        // "c:\docs\report.pdf".
                        invalidFilePaths[id] = Path.Combine(parentFilePath, displayName).ToLower();
                    }
                }
            }
            return invalidFilePaths;
        }

        private void UpdateInvalidFilePaths(Dictionary<string, string> invalidFilePaths)
        {
            foreach (var invalidFilePath in invalidFilePaths)
            {
                using (var cmd = new SQLiteCommand("UPDATE Registry SET FilePath = @FilePath WHERE Id = @Id", Connection))
                {
                    cmd.Parameters.AddWithValue("@Id", invalidFilePath.Key);
                    cmd.Parameters.AddWithValue("@FilePath", invalidFilePath.Value);
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch
                    {
                        
                    }
                }
            }
        }
    }
}
