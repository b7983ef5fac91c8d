/*
 * Rebuilds the Registry table. The old table is renamed, a new one with an AccessDate column and
 * three uniqueness rules is created, and every row is copied over with AccessDate NULL. Selected
 * rows then get a current AccessDate, and the old copy is dropped.
 */
using System;

namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(11)]
    public class V11LocalDelete : DbUpdate
    {
        public override void Run()
        {
            RunSql($"ALTER TABLE Registry RENAME TO TempRegistry");

            // The rename has freed the name, so IF NOT EXISTS does not skip this. ON CONFLICT FAIL
            // makes any copied duplicate abort the statement, and the factory's transaction then
            // rolls back the whole update.
            RunSql(
@"CREATE TABLE IF NOT EXISTS Registry (
		Id                              VARCHAR(36) PRIMARY KEY,
		BackendId                       VARCHAR(36),
		EntityId                        VARCHAR(36),
		Version                         INTEGER,
		FileName                        VARCHAR(256),
		DisplayName                     VARCHAR(256),
		CollectionId                    VARCHAR(36),
		PrevCollectionId                VARCHAR(36),
		ParentId                        VARCHAR(36),
		FileType                        INTEGER,
		ChangeType                      INTEGER,
		Checksum                        VARCHAR(255),
		Status                          INTEGER,
		LastModified                    TIMESTAMP,
		IconOverlayStatus               INTEGER,
		UserId                          VARCHAR(36),
		FilePath                        VARCHAR(260),
		VersionDate                     TIMESTAMP,
		UploadDate						TIMESTAMP,
		AccessDate				        TIMESTAMP,
		FileSize                        INTEGER,
		UNIQUE(FilePath COLLATE NOCASE) ON CONFLICT FAIL,
		UNIQUE(BackendId, ParentId, FileType) ON CONFLICT FAIL,
		UNIQUE(BackendId, CollectionId, FileType) ON CONFLICT FAIL
	)");

            RunSql(
@"INSERT INTO Registry (Id, BackendId, EntityId, Version, FileName, DisplayName,
        CollectionId, PrevCollectionId, ParentId, FileType, ChangeType, Checksum, Status, LastModified,
        IconOverlayStatus, UserId, FilePath, VersionDate, UploadDate, AccessDate, FileSize)
         SELECT Id, BackendId, EntityId, Version, FileName, DisplayName,
        CollectionId, PrevCollectionId, ParentId, FileType, ChangeType, Checksum, Status, LastModified,
        IconOverlayStatus, UserId, FilePath, VersionDate, UploadDate, NULL, FileSize FROM TempRegistry");

            // In SQLite & binds tighter than =, so this selects FileType 0 rows whose Status has
            // bit 0x4000 clear and stamps them with local time.
            RunSql("UPDATE Registry SET AccessDate = DateTime('now', 'localtime') WHERE FileType = 0 AND Status & 0x4000 = 0");

            RunSql("DROP TABLE TempRegistry");
        }
    }
}
