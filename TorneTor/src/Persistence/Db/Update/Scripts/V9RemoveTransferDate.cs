/*
 * Rebuilds FileTransfer without UploadDate and VersionDate. It renames the table, creates the
 * narrower one, copies Id, EntityId, Direction and Status, then drops the renamed copy.
 */
namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(9)]
    public class V9RemoveTransferDate : DbUpdate
    {
        public override void Run()
        {
			RunSql("ALTER TABLE FileTransfer RENAME TO FileTransferTemp");
			RunSql("CREATE TABLE FileTransfer ( Id VARCHAR(36) PRIMARY KEY, EntityId VARCHAR(36), Direction INTEGER, Status INTEGER )");
			RunSql("INSERT INTO FileTransfer (Id, EntityId, Direction, Status) SELECT Id, EntityId, Direction, Status FROM FileTransferTemp");
			RunSql("DROP TABLE FileTransferTemp");

		}
    }
}
