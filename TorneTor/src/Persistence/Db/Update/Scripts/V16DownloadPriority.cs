/*
 * Adds Priority to FileTransfer; SQLite requires a default with NOT NULL, so existing rows get 0.
 */
namespace TorneTor.Persistence.Db.Update.Scripts
{
   [DbUpdateVersion(16)]
    public class V16DownloadPriority : DbUpdate
    {
        public override void Run()
        {
            RunSql("ALTER TABLE FileTransfer ADD COLUMN Priority INTEGER NOT NULL DEFAULT 0");
        }
    }
}
