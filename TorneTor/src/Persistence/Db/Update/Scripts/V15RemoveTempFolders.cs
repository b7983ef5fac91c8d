/*
 * Converts every TemporaryFolder Registry row into a Folder row, then drops the Registry_CloudView
 * view if it exists.
 */
using TorneTor.Model.Db;

namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(15)]
    public class V15RemoveTempFolders : DbUpdate
    {
        public override void Run()
        {
            RunSql($"UPDATE Registry SET FileType = {(int) RegistryFileType.Folder} WHERE FileType = {(int) RegistryFileType.TemporaryFolder};");
            RunSql("DROP VIEW IF EXISTS Registry_CloudView");
        }
    }
}
