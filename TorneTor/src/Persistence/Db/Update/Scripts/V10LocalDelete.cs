/*
 * Creates LocalDelete and copies in the Registry entities of FileType 0, 4 or 5 that have status
 * bit 0x4 set. INSERT OR IGNORE keeps the first row for a repeated EntityId.
 */
namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(10)]
    public class V10LocalDelete : DbUpdate
    {
        public override void Run()
        {
            RunSql(
				"CREATE TABLE IF NOT EXISTS LocalDelete " +
				"(EntityId VARCHAR(36) PRIMARY KEY, UserId VARCHAR(36), FileType INTEGER)");
            
			RunSql(
				"INSERT OR IGNORE INTO LocalDelete " +
				"SELECT DISTINCT EntityId, UserId, FileType FROM Registry " +
				"WHERE Status & 0x4 != 0 " +
				"AND FileType IN (0, 4, 5)");
        }
    }
}
