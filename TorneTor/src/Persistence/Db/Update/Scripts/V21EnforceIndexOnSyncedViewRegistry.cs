/*
 * Drops and recreates Registry_Synced, since IF NOT EXISTS alone would keep an old definition.
 */
namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(21)]
    public class V21EnforceIndexOnSyncedViewRegistry : DbUpdate
    {
        public override void Run()
        {
            RunSql("DROP VIEW IF EXISTS 'Registry_Synced'");

            // INDEXED BY makes this fail if FiletypeAndStatus is missing. An s path 'C:\A' matches
            // 'C:\A' and 'C:\A\x' but not 'C:\AB'.
            RunSql(
@"CREATE VIEW IF NOT EXISTS Registry_Synced AS
SELECT r.* FROM Registry AS s INDEXED BY FiletypeAndStatus
JOIN Registry AS r
ON (r.FilePath LIKE s.FilePath || '\%' OR r.FilePath = s.FilePath)
WHERE s.Status & 0x1000 > 0 AND (s.FileType = 1 OR s.FileType = 2)");
        }
    }
}
