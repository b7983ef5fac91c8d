/*
 * Changes CollectionSync rows with SyncStatus 3 to 2. If a FileTransfer table exists, it is
 * rebuilt by renaming it, creating a new table whose only constraint is the Id primary key,
 * copying all six columns, and dropping the renamed copy.
 */
using System.Data.Common;
using System.Data.SQLite;

namespace TorneTor.Persistence.Db.Update.Scripts
{
	[DbUpdateVersion(4)]
	public class V4RemoveConstraintAndStatusCleanup : DbUpdate
	{
		public override void Run()
		{
			RunSql("UPDATE CollectionSync SET SyncStatus = 2 WHERE SyncStatus = 3");
            if (FileTransferTableExists())
			{
				RemoveUniqueConstraint();
			}
		}

		private void RemoveUniqueConstraint()
		{
            RunSql("ALTER TABLE FileTransfer RENAME TO TempFileTransfer");
            RunSql("CREATE TABLE IF NOT EXISTS FileTransfer ( Id VARCHAR(36) PRIMARY KEY, EntityId VARCHAR(36), Direction INTEGER, UploadDate TIMESTAMP, VersionDate TIMESTAMP, Status INTEGER )");
            RunSql("INSERT INTO FileTransfer (Id, EntityId, Direction, UploadDate, VersionDate, Status) SELECT Id, EntityId, Direction, UploadDate, VersionDate, Status FROM TempFileTransfer");
            RunSql("DROP TABLE TempFileTransfer");
        }

		private bool FileTransferTableExists()
		{
			// sqlite_master holds one row per table name, so the count is 0 or 1.
			// System.Data.SQLite returns it as a long, hence the cast.
			using (var command = new SQLiteCommand("SELECT count(*) FROM sqlite_master WHERE type='table' AND name='FileTransfer'", Connection))
			{
				return (long)command.ExecuteScalar() == 1;
			}
		}
	}
}
