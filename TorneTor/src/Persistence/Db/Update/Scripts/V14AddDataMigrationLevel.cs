/*
 * Seeds Settings with the key migrationLevel holding the text '0', using a plain INSERT.
 */
namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(14)]
    public class V14AddDataMigrationLevel : DbUpdate
    {
        public override void Run()
        {
            RunSql("INSERT INTO Settings (key,value) VALUES ('migrationLevel', '0');");
        }
    }
}
