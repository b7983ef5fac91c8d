/*
 * Rebuilds Registry to rename two columns: IsRunning becomes RunningState and SyncStatus becomes
 * IconOverlayStatus. The old table is renamed to TempRegistry. The new table has unique
 * constraints on FileId, on Filepath ignoring case, and on (BackendId, CollectionId). Rows are
 * copied column by column in listed order, so a duplicate in the old data makes the INSERT fail.
 * TempRegistry is dropped last.
 */
using System;

namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(1)]
    public class V1UpdateRegistryColumnNames : DbUpdate
    {
        public override void Run()
        {
            RunSql("ALTER TABLE Registry RENAME TO TempRegistry");
            RunSql("CREATE TABLE IF NOT EXISTS Registry(Id VARCHAR(36) PRIMARY KEY, BackendId VARCHAR(36),Version INTEGER, Filename VARCHAR(256), Filepath VARCHAR(256), FileId VARCHAR(36) UNIQUE ON CONFLICT FAIL, CollectionId VARCHAR(36), PrevCollectionId VARCHAR(36), ParentId VARCHAR(36), FileType VARCHAR(255), ChangeType INTEGER, Checksum VARCHAR(255), SyncConfirmed INTEGER, RunningState INTEGER, LastModified TIMESTAMP,IconOverlayStatus INTEGER,UserId VARCHAR(36),UNIQUE (Filepath COLLATE NOCASE) ON CONFLICT FAIL, UNIQUE (BackendId, CollectionId) ON CONFLICT FAIL)");
            RunSql("INSERT INTO Registry(Id, BackendId, Version, Filename, Filepath, FileId, CollectionId, PrevCollectionId, ParentId, FileType, ChangeType, Checksum, SyncConfirmed, RunningState, LastModified, IconOverlayStatus, UserId) SELECT Id, BackendId, Version, Filename, Filepath, FileId, CollectionId, PrevCollectionId, ParentId, FileType, ChangeType, Checksum, SyncConfirmed, IsRunning, LastModified, SyncStatus, UserId FROM TempRegistry", null);
            RunSql("DROP TABLE TempRegistry");
        }
    }
}
