/*
 * Sets Registry Status bit 0x1000 in two cases: FileType 2 entries with no collection or a
 * collection whose Status is not 2, and FileType 3 entries whose tenant syncs and has not expired.
 * Bit 0x2000 goes on FileType 2 entries in shared collections of that kind. It then rebuilds
 * Tenant, drops CollectionSync, and adds three Registry columns.
 */
namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(8)]
    public class V8CloudView : DbUpdate
    {
        public override void Run()
        {
			RunSql(
				"UPDATE Registry SET Status = Status | 0x1000 " +
				"WHERE FileType = 2 AND (CollectionId IS NULL OR CollectionId IN " +
				"(SELECT Id FROM CollectionSync WHERE Status <> 2))");

			RunSql(
				"UPDATE Registry SET Status = Status | 0x1000 " +
				"WHERE FileType = 3 AND (BackendId IN (SELECT Id FROM Tenant WHERE Sync = 1 AND Expired = 0))");

			RunSql(
				"UPDATE Registry SET Status = Status | 0x2000 " +
				"WHERE FileType = 2 AND CollectionId IN (SELECT Id FROM CollectionSync WHERE Shared = 1 AND Status <> 2)");
			
			// Runs after the status updates, which read Tenant.Sync and CollectionSync. The new
			// Tenant has no Sync column and leaves Status NULL.
			RunSql("ALTER TABLE Tenant RENAME TO TempTenant");
			RunSql("CREATE TABLE IF NOT EXISTS Tenant (Id VARCHAR(36) PRIMARY KEY, Name VARCHAR (255), Status VARCHAR (255), Expired INTEGER)");
			RunSql("INSERT INTO Tenant (Id, Name, Expired) SELECT Id, Name, Expired FROM TempTenant");
			RunSql("DROP TABLE IF EXISTS TempTenant");

			RunSql("DROP TABLE IF EXISTS CollectionSync");

			RunSql("ALTER TABLE Registry ADD COLUMN VersionDate TIMESTAMP");
			RunSql("ALTER TABLE Registry ADD COLUMN UploadDate TIMESTAMP");
			RunSql("ALTER TABLE Registry ADD COLUMN FileSize INTEGER DEFAULT 0");
		}
    }
}
