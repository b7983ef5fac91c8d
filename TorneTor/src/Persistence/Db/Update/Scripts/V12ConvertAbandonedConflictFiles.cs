/*
 * Retypes Abandoned Registry rows that have no BackendId to Conflict; the enum values are embedded
 * in the SQL as integer literals.
 */
using TorneTor.Model.Db;

namespace TorneTor.Persistence.Db.Update.Scripts
{
   [DbUpdateVersion(12)]
    public class V12ConvertAbandonedConflictFiles : DbUpdate
    {
        public override void Run()
        {
            RunSql($"UPDATE Registry SET FileType = {(int)RegistryFileType.Conflict} WHERE FileType = {(int)RegistryFileType.Abandoned} AND BackendId IS NULL;");
        }
    }
}
