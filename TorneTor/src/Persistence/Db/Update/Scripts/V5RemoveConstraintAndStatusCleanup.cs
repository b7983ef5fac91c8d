/*
 * Merges Registry's SyncConfirmed and RunningState columns into one Status bit field. Old codes
 * are first rewritten in RegistryTemp into separate bits. They are then ORed into Status while the
 * rows are copied into the rebuilt table. Entries with FileType 0 also get EXISTS_IN_BACKEND.
 * Afterwards, Settings are changed for the current product, and a Creator column is added to
 * Events.
 */
using TorneTor.Model.Registry;
using TorneTor.Resources;
using System;

namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(5)]
    public class V5RemoveConstraintAndStatusCleanup : DbUpdate
    {
        public override void Run()
        {
            RunSql("ALTER TABLE Registry RENAME TO RegistryTemp");
            RunSql(
                "CREATE TABLE IF NOT EXISTS Registry" +
                "(Id VARCHAR(36) PRIMARY KEY, BackendId VARCHAR(36),EntityId VARCHAR(36),Version INTEGER, FileName VARCHAR(256), DisplayName VARCHAR(256), CollectionId VARCHAR(36), PrevCollectionId VARCHAR(36), ParentId VARCHAR(36), FileType INTEGER, ChangeType INTEGER, Checksum VARCHAR(255), Status INTEGER, LastModified TIMESTAMP,IconOverlayStatus INTEGER,UserId VARCHAR(36), FilePath VARCHAR(260), UNIQUE (FilePath COLLATE NOCASE) ON CONFLICT FAIL, UNIQUE (BackendId, CollectionId, FileType) ON CONFLICT FAIL)");

            // These three updates must run in this order, highest value first. Running 1 to 2
            // first would let 2 to 4 catch those rows too. As written, a row with 1 ends at 2, a
            // row with 2 ends at 4, and a row with 3 ends at 8.
            RunSql(
                "UPDATE RegistryTemp SET SyncConfirmed = 8 " +
                "WHERE SyncConfirmed = 3");
            
            RunSql(
                "UPDATE RegistryTemp SET SyncConfirmed = 4 " +
                "WHERE SyncConfirmed = 2");

            RunSql(
                "UPDATE RegistryTemp SET SyncConfirmed = 2 " +
                "WHERE SyncConfirmed = 1");
            
            // Negative running codes become single high bits, so they survive the OR with
            // SyncConfirmed. Example: SyncConfirmed 2 (now 4) and RunningState -100 give Status
            // 0x010004.
            RunSql(
                "UPDATE RegistryTemp SET RunningState = " +
                "0x010000 " +
                "WHERE RunningState = -100");
            
            RunSql(
                "UPDATE RegistryTemp SET RunningState = " +
                "0x020000 " +
                "WHERE RunningState = -101");

            RunSql(
                "UPDATE RegistryTemp SET RunningState = " +
                "0x100000 " +
                "WHERE RunningState = -400");

            RunSql(
                "UPDATE RegistryTemp SET RunningState = " +
                "0x200000 " +
                "WHERE RunningState = -401");

            RunSql(
                "INSERT INTO Registry (Id, BackendId, EntityId, Version, FileName, DisplayName, CollectionId, PrevCollectionId, ParentId, FileType, ChangeType, Checksum, Status, LastModified, IconOverlayStatus, UserId, FilePath) " +
                "SELECT Id, BackendId, EntityId, Version, FileName, DisplayName, CollectionId, PrevCollectionId, ParentId, FileType, ChangeType, Checksum, SyncConfirmed | RunningState, LastModified, IconOverlayStatus, UserId, FilePath" +
                " FROM RegistryTemp;");

            // The enum value is cast to int and written into the SQL text as a number.
            RunSql(
                $"UPDATE Registry SET Status = Status | {((int)RegistryStatus.EXISTS_IN_BACKEND).ToString()} " +
                $"WHERE FileType = 0");
            
            RunSql("DROP TABLE RegistryTemp;");

            // Only the products listed here change Settings; any other product value skips this
            // block.
            switch (Configuration.product)
            {
                case "TorneTor":
                case "Teamwork":
                case "Selbelia":
                    RunSql("UPDATE Settings SET Value = 'True' WHERE Key = 'deleteDocumentsInBackend'");
                    RunSql("INSERT INTO Settings (Key, Value) VALUES ('migrationDeleteSettingsChanged', 'True')");
                    break;
                case "galberio":
                    RunSql("UPDATE Settings SET Value = 'True' WHERE Key = 'autoUploadChanges'");
                    break;
            }

            // This runs after the Registry rebuild and is the last step of the update.
            RunSql($"ALTER TABLE Events ADD COLUMN Creator VARCHAR(36)");
        }
    }
}
