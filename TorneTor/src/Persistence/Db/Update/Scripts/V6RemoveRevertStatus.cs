/*
 * Clears bit 0x04 from Registry Status, only in rows that have some other Status bit set.
 */
using TorneTor.Resources;

namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(6)]
    public class V6RemoveRevertStatus : DbUpdate
    {
        public override void Run()
        {
            RunSql(
                "UPDATE Registry SET Status = Status & ~0x04 " +
                $"WHERE Status & ~0x04 != 0");
        }
    }
}
