/*
 * Renames the (FileType, Status) index by dropping Registry_FiletypeAndStatus and creating
 * FiletypeAndStatus, the name that V21's view requires.
 */
namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(20)]
    public class V20AddIndexOnRegistry : DbUpdate
    {
        public override void Run()
        {

            RunSql( 
@"DROP INDEX IF EXISTS Registry_FiletypeAndStatus");
            RunSql(
@"CREATE INDEX IF NOT EXISTS FiletypeAndStatus ON Registry (FileType, Status)");
        }
    }
}
