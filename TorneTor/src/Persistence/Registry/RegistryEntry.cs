/*
 * Holds one registry record: identifiers, names and path, type, pending local change, status
 * flags, dates and size. Every property except Id is set through the inherited SetValue along with
 * its own name as a string. The update extensions read changed values back by that name through
 * reflection and write it as a column name, so each string must equal its property name. The
 * predicate methods classify the entry from the ChangeType and Status flags and BackendId, and
 * Clone copies every property into a new tracked instance.
 */
using System;
using TorneTor.Model;
using TorneTor.Model.Folder;
using TorneTor.Model.Registry;

namespace TorneTor.Persistence.Registry
{
    public class RegistryEntry : PropertyChangeTracker
    {
        private string backendId;
        private string entityId;
        private long version;
        private string fileName;
        private string displayName;
        private string collectionId;
        private string prevCollectionId;
        private string prevFolderId;
        private string parentId;
        private RegistryType fileType;
        private RegistryChangeType changeType;
        private string checksum;
        private RegistryStatus status;
        private DateTime lastModified;
        private IconStatus iconOverlayStatus;
        private string userId;
        private string filePath;
        private DateTime? versionDate;
        private DateTime? uploadDate;
        private DateTime? accessDate;
        private long fileSize;

        /// <summary>
        /// A new entry starts Idle with a Clean overlay; ChangeType is assigned through its setter,
        /// while the overlay field is assigned directly and so bypasses SetValue.
        /// </summary>
        public RegistryEntry()
        {
            ChangeType = RegistryChangeType.Idle;
            iconOverlayStatus = IconStatus.Clean;
        }

        /// <summary>
        /// Unlike the other properties, Id is a plain auto-property and never goes through
        /// SetValue.
        /// </summary>
        public string Id { get; set; }

        public string EntityId
        {
            get => entityId; set => SetValue("EntityId", ref entityId, value);
        }
        public string BackendId
        {
            get => backendId; set => SetValue("BackendId", ref backendId, value);
        }
        public long Version
        {
            get => version; set => SetValue("Version", ref version, value);
        }
        public string FileName
        {
            get => fileName; set => SetValue("FileName", ref fileName, value);
        }
        public string DisplayName
        {
            get => displayName; set => SetValue("DisplayName", ref displayName, value);
        }
        public string CollectionId
        {
            get => collectionId; set => SetValue("CollectionId", ref collectionId, value);
        }
        public string PrevCollectionId
        {
            get => prevCollectionId; set => SetValue("PrevCollectionId", ref prevCollectionId, value);
        }
        public string PrevFolderId
        {
            get => prevFolderId; set => SetValue("PrevFolderId", ref prevFolderId, value);
        }
        public string ParentId
        {
            get => parentId; set => SetValue("ParentId", ref parentId, value);
        }
        public RegistryType FileType
        {
            get => fileType; set => SetValue("FileType", ref fileType, value);
        }
        public RegistryChangeType ChangeType
        {
            get => changeType; set => SetValue("ChangeType", ref changeType, value);
        }
        public string Checksum
        {
            get => checksum; set => SetValue("Checksum", ref checksum, value);
        }
        public RegistryStatus Status
        {
            get => status; set => SetValue("Status", ref status, value);
        }
        public DateTime LastModified
        {
            get => lastModified; set => SetValue("LastModified", ref lastModified, value);
        }
        public IconStatus IconOverlayStatus
        {
            get => iconOverlayStatus; set => SetValue("IconOverlayStatus", ref iconOverlayStatus, value);
        }
        public string UserId
        {
            get => userId; set => SetValue("UserId", ref userId, value);
        }
        public string FilePath
        {
            get => filePath; set => SetValue("FilePath", ref filePath, value);
        }
        public DateTime? VersionDate
        {
            get => versionDate; set => SetValue("VersionDate", ref versionDate, value);
        }
        public DateTime? UploadDate
        {
            get => uploadDate; set => SetValue("UploadDate", ref uploadDate, value);
        }
        public DateTime? AccessDate
        {
            get => accessDate; set => SetValue("AccessDate", ref accessDate, value);
        }
        public long FileSize
        {
            get => fileSize; set => SetValue("FileSize", ref fileSize, value);
        }

        /// <summary>
        /// True only when three things hold: ChangeType is Idle, the Locked flag is clear and
        /// BackendId is set. An Idle, unlocked entry with no BackendId is therefore not
        /// synchronized.
        /// </summary>
        public bool IsSynchronized()
        {
            return !IsLocalChange() && !Status.HasFlag(RegistryStatus.Locked) && BackendId != null;
        }

        /// <summary>
        /// Any ChangeType other than Idle counts, including combinations of flags.
        /// </summary>
        public bool IsLocalChange()
        {
            return ChangeType != RegistryChangeType.Idle;
        }

        /// <summary>
        /// Checks one bit, so an entry whose ChangeType combines Delete with other flags still
        /// counts as deleted.
        /// </summary>
        public bool IsDeleted()
        {
            return ChangeType.HasFlag(RegistryChangeType.Delete);
        }

        /// <summary>
        /// This method and the two below have no access modifier, so they are private to this
        /// class.
        /// </summary>
        bool IsChanged()
        {
            return ChangeType.HasFlag(RegistryChangeType.Modification);
        }

        bool IsSyncConfirmed()
        {
            return Status.HasFlag(RegistryStatus.BackendSyncConfirmed);
        }

        /// <summary>
        /// Uses the same BackendId test that makes IsSynchronized return false.
        /// </summary>
        bool IsNew()
        {
            return BackendId == null;
        }

        /// <summary>
        /// Lists only a subset of the fields; null strings show as empty between the quotes. This
        /// text ends the InvalidRegistryEntryUpdateException message.
        /// </summary>
        public override string ToString()
        {
            return "[RegistryEntry Id='" + Id + "', Filename='" + FileName + "', FilePath='" + FilePath + "', FileType='" + FileType.ToString() +
                    "', ChangeType='" + ChangeType.ToString() + "', EntityId='" + EntityId + "', BackendId='" + BackendId + "', Version='" + Version.ToString() + "', Status='" + Status.ToString() + "']";
        }

        /// <summary>
        /// The source's own changed-property list is not carried over. Because every property of
        /// the clone passes through SetValue on the new object, its list comes only from this
        /// initializer.
        /// </summary>
        public RegistryEntry Clone()
        {
            // The object initializer runs each setter, and IsTrackingChanges is set first, so the
            // clone's changed properties list the properties it sets.
            return new RegistryEntry
            {
                IsTrackingChanges = true,
                Id = Id,
                FileType = FileType,
                BackendId = BackendId,
                CollectionId = CollectionId,
                DisplayName = DisplayName,
                FileName = FileName,
                FilePath = FilePath,
                ChangeType = ChangeType,
                EntityId = EntityId,
                IconOverlayStatus = IconOverlayStatus,
                LastModified = LastModified,
                ParentId = ParentId,
                PrevCollectionId = PrevCollectionId,
                PrevFolderId = PrevFolderId,
                Checksum = Checksum,
                UserId = UserId,
                Version = Version,
                Status = Status,
                VersionDate = VersionDate,
                UploadDate = UploadDate,
                AccessDate = AccessDate,
                FileSize = FileSize
            };
        }
    }


}
