/*
 * Defines the registry store that maps local paths to backend entities as RegistryEntry records,
 * which can be looked up by id, entity id, backend id, path, prefix, parent or collection. Every
 * UpdateStatus method picks entries by a key, takes a RegistryStatus to remove and one to add in a
 * single call, and returns an int. IRegistryPathCheck splits off the two path queries so that code
 * needing only those can depend on the smaller interface. Other groups of methods cover icon
 * overlay state, cloud-view entries, conflicts, scheduled deletion and search.
 */
using System.Collections.Generic;
using TorneTor.Model.Registry;

namespace TorneTor.Persistence.Registry
{
    /// <summary>
    /// The explicit values 0 to 2 fix each member's number regardless of declaration order.
    /// </summary>
    public enum SyncErrorType
    {
        NO_ERROR = 0,
        MAX_DEPTH_OF_NESTED_FOLDERS_REACHED = 1,
        MAX_NUMBER_OF_FOLDERS_IN_COLLECTION_REACHED = 2
    }

    /// <summary>
    /// Holds only the two path queries, so callers that just test whether a path is in use need not
    /// take the full registry interface.
    /// </summary>
    public interface IRegistryPathCheck
    {
        bool HasPath(string path);
        bool HasDifferentEntryWithPath(string id, string path);
    }

    public interface RegistryPersistence : IRegistryPathCheck
    {
        long Count { get; }

        void StoreRegistry(RegistryEntry registry);

        void UpsertRegistry(RegistryEntry registry);

        /// <summary>
        /// Deleting and updating a single entry report their outcome as a bool, unlike the bulk
        /// status updates, which return int.
        /// </summary>
        bool DeleteRegistry(string id);

        bool UpdateEntry(RegistryEntry registry);

        void UnlinkFromBackendAndReCreate(string id);

        /// <summary>
        /// Two overloads share this name: one takes a checksum and a status to remove, the other a
        /// backend id, a checksum and a version.
        /// </summary>
        int UpdateEntriesByEntityId(string entityId, string checksum, RegistryStatus stateToRemove);

        int UpdateEntriesByEntityId(string entityId, string backendId, string checksum, long version);

        void UpdateMetadata(string entityId, System.DateTime versionDate, System.DateTime uploadDate, long fileSize);

        /// <summary>
        /// Both move variants take the old and the new path; the second also sets a collection id
        /// on the moved children.
        /// </summary>
        int MoveChildren(string oldPath, string newPath);

        int MoveChildrenAndUpdateCollectionId(string oldPath, string newPath, string collectionId);

        int AddCollectionIdToChildren(string path, string collectionId);

        RegistryEntry LoadRegistry(string id);

        RegistryEntry LoadByFilePath(string filePath);

        string GetEntityIdForBackendId(string backendId, IEnumerable<RegistryType> types);

        string GetEntityIdForId(string id);

        bool HasPath(string path, RegistryType type, RegistryStatus status);

        /// <summary>
        /// Takes a TimeSpan delay and an auto-sync switch and returns only entry ids, so each entry
        /// must be loaded separately when its data is needed.
        /// </summary>
        List<string> LoadEntryIdsToSync(System.TimeSpan deleteDelay, bool autoSyncChanges);

        int SetStatus(string entityId, RegistryStatus status);

        RegistryStatus? GetStatusByBackendId(string entityId);

        /// <summary>
        /// Removal and addition of states happen in one call, the shape shared by every
        /// UpdateStatus method below.
        /// </summary>
        int UpdateStatus(string entityId, RegistryStatus statesToRemove, RegistryStatus statesToAdd);

        int UpdateStatusByPrefix(string prefix, RegistryStatus statesToRemove, RegistryStatus statesToAdd);

        /// <summary>
        /// This overload narrows the prefix selection by a status to match and a RegistryType.
        /// </summary>
        int UpdateStatusByPrefix(string prefix, RegistryStatus statusToMatch, RegistryType type, RegistryStatus statesToRemove, RegistryStatus statesToAdd);

        int UpdateStatusByPath(string path, RegistryStatus statesToRemove, RegistryStatus statesToAdd);

        int UpdateStatusByBackendId(string backendId, RegistryStatus statesToRemove, RegistryStatus statesToAdd);

        int UpdateStatusByBackendIdAndCollectionId(string backendId, string collectionId, RegistryStatus statesToRemove, RegistryStatus statesToAdd);

        /// <summary>
        /// Takes many backend ids at once instead of one.
        /// </summary>
        int UpdateStatusByBackendIds(IEnumerable<string> backendId, RegistryStatus statesToRemove, RegistryStatus statesToAdd);

        int UpdateStatusByUserId(string userId, RegistryStatus statesToRemove, RegistryStatus statesToAdd);

        int UpdateStatusByEntityId(string entityId, RegistryStatus statesToRemove, RegistryStatus statesToAdd);

        int UpdateStatusByCollectionId(string collectionId, RegistryStatus statesToRemove, RegistryStatus statesToAdd);

        int UpdateStatusByCollectionIdAndType(string collectionId, RegistryType type, RegistryStatus statesToRemove, RegistryStatus statesToAdd);
        
        int UpdateStatusByPrefixAndType(string prefix, RegistryType type, RegistryStatus statesToRemove, RegistryStatus statesToAdd);
        
        bool HasChildren(string registryId);
        
        RegistryEntry LoadCollectionById(string collectionId);

        RegistryEntry LoadFolderById(string folderId);

        RegistryEntry LoadByBackendIdAndCollectionId(string backendId, string collectionId);

        RegistryEntry LoadByBackendIdAndParentId(string backendId, string parentId);

        RegistryEntry LoadByBackendIdAndDirectoryPrefix(string backendId, string pathPrefix);

        IEnumerable<RegistryEntry> LoadByNameAndParentId(string name, string parentId);

        /// <summary>
        /// Filters by prefix, several types, one change type and one status together.
        /// </summary>
        IEnumerable<RegistryEntry> LoadByPrefixTypeChangeAndStatus(string prefix, IEnumerable<RegistryType> types, RegistryChangeType changeType, RegistryStatus status);

        IEnumerable<RegistryEntry> LoadByBackendId(string backendId);

        IEnumerable<string> GetCollectionIdsForEntityId(string entityId);

        IEnumerable<string> GetCollectionIdsForFolderIds(IEnumerable<string> folderIds);
        
        IEnumerable<string> LoadBackendIdsByUserIdAndStatus(string userId, RegistryStatus status);
        
        IEnumerable<string> LoadEntityIdsByTypeAndStatus(RegistryType type, RegistryStatus status);
        
        IEnumerable<string> LoadBackendIdsByTypeAndStatus(RegistryType type, RegistryStatus status);

        IEnumerable<string> LoadBackendIdsByParentIdTypeAndStatus(string parentId, RegistryType type, RegistryStatus status);
        
        /// <summary>
        /// params lets callers list any number of types inline, for example
        /// LoadFilePathsByStatus(status, a, b); the next overload puts a root path before the
        /// status.
        /// </summary>
        IEnumerable<string> LoadFilePathsByStatus(RegistryStatus status, params RegistryType[] types);

        IEnumerable<string> LoadFilePathsByStatus(string rootPath, RegistryStatus status, params RegistryType[] types);

        IEnumerable<string> LoadEntityIdsByStatus(RegistryStatus status);

        /// <summary>
        /// Selects by IconStatus, the overlay state, rather than by RegistryStatus.
        /// </summary>
        IEnumerable<string> LoadEntityIdsByIcon(IconStatus status);

        IEnumerable<string> LoadBackendIdsByPrefix(string prefix, RegistryType type);

        IEnumerable<string> LoadEntryIdsForInitialSync();

        IEnumerable<string> LoadBackendIdsWithSyncedSubfoldersByParent(string parentId);

        IEnumerable<RegistryEntry> LoadByUserIdRegistryType(string userId, RegistryType type);

        IEnumerable<string> GetBackendIdsForParent(string parentId, RegistryType type);

        IEnumerable<RegistryEntry> LoadByName(string fileName);

        IEnumerable<RegistryEntry> LoadByBackendId(string backendId, RegistryType type);

        bool HasEntityId(string backendId);

        IEnumerable<string> GetCloudViewSharedRootPaths();
       
		IEnumerable<string> GetSharedFolderBackendIds(string tenantId);
        
        IEnumerable<string> GetChildEntryIdsWithSubfolders(string parentId, RegistryType type);

        IEnumerable<RegistryEntry> GetAllChildEntries(string parentPath);

        void SetIgnored(string _id, RegistryType _currentType, bool _ignore);

        void UpdateIgnoreState();

        IEnumerable<RegistryEntry> GetTopLevelFolderSharedFoldersForUser(string userId);

        bool CloudViewDocumentHasChange(RegistryChangeType change);

        void ResetRunningStates();

        void SetSyncConfirmedByPrefix(string filePath);

        int UpdateChangeType(string entityId, RegistryChangeType changeToRemove, RegistryChangeType changeToAdd);

        RegistryEntry LoadById(string entryId);

        RegistryEntry LoadTenantForUser(string userId);

        IEnumerable<RegistryEntry> LoadByEntityId(string entityId);

        bool ContainsSyncedFolder(string prefix);

        int CountLocationsForDocumentWithEntity(string entityId);

        /// <summary>
        /// Three icon overlay setters: by id, by path prefix, and by path prefix limited to one
        /// RegistryStatus.
        /// </summary>
        void UpdateIconOverlayStatus(string id, IconStatus syncStatus);

        void UpdateIconOverlayStatusByPrefix(string path, IconStatus syncStatus);

        void UpdateIconOverlayStatusByPrefix(string path, RegistryStatus status, IconStatus syncStatus);

        IEnumerable<RegistryEntry> LoadByParentId(string parentId);

        IEnumerable<RegistryEntry> LoadByParentId(string parentId, RegistryType type);

        IEnumerable<RegistryEntry> LoadTenants();

        bool HasConflict(string backendId);

        IEnumerable<RegistryEntry> LoadVersionFiles(string backendId);

        RegistryEntry LoadVersionFilesForDocument(string backendId, string parentId);

        /// <summary>
        /// These removals are keyed by registry id, backend id and collection id, or, for moves, by
        /// source path and target collection.
        /// </summary>
        void RemoveDuplicateOfDocumentInCollection(string registryId, string backendId, string collectionId);

        void RemoveDuplicateTargetDocumentsForMove(string srcPath, string targetCollectionId);

        void RemoveLocalCopyByPrefix(string path);

        void RemoveNotDownloadedCloudViewDocumentsByPrefix(string prefix);

        void MarkAsMoved(string id, string parentId);

        void MarkAsRenamed(string entityId, string fileName, long version);

        void MarkAsUploaded(string entityId, string backendId, long version);

        IEnumerable<string> GetCollectionIdsWithChangeType(RegistryChangeType changeType);

        bool CollectionContainsChange(string collectionId, RegistryChangeType change);

        RegistryStatus? GetCollectionStatus(string collectionId);

        RegistryStatus? GetStatusForPath(string path);

        bool PathContainsChange(string prefix, RegistryChangeType change);

        IEnumerable<string> GetChildFolderBackendIdsContainingChanges(string parentId, RegistryChangeType change);

        bool HasNewUploadingDocument(string prefix, string fileName);

        bool folderStructureContainsReplacedDots(string id);

        /// <summary>
        /// Takes a cutoff DateTime and returns ids of synced documents last modified before it.
        /// </summary>
        IEnumerable<string> GetUnchangedSyncedDocuments(System.DateTime lastModifiedBefore);

        /// <summary>
        /// notEntityId names an entity id that is left out of the match.
        /// </summary>
        bool HasDifferentEntryWithName(string parentId, string fileName, string filePath, string notEntityId);

        int UpdateStatusById(string id, RegistryStatus statesToRemove, RegistryStatus statesToAdd);
        
        /// <summary>
        /// Both variants match by id and type; the second is narrowed further, by its name, to
        /// entries not yet synced.
        /// </summary>
        int UpdateStatusForNotDeletedEntriesWithBackendId(string id, RegistryType type, RegistryStatus statesToRemove, RegistryStatus statesToAdd);

        int UpdateStatusForNotDeletedNotSyncedEntriesWithBackendId(string id, RegistryType type, RegistryStatus statesToRemove, RegistryStatus statesToAdd);

        IEnumerable<IconStatus> GetChildIconStates(string path);
       
        RegistryType? GetFileType(string path);

        int ClearCloudViewContent(string id);

        IEnumerable<string> GetCloudEntryIdsToPrune();

        void DeleteAll();

        void DeleteAllForUser(string userId);

        long CountCloudViewEntries();

        /// <summary>
        /// All three times are nullable, so null is an accepted argument for each of them.
        /// </summary>
        void SetFileTime(string entityId, System.DateTime? creationTime, System.DateTime? lastWriteTime, System.DateTime? lastAccessTime);
        
        /// <summary>
        /// The Delete methods remove entries by status, prefix, entity id or parent id; the
        /// Schedule methods below take the same keys but schedule documents for deletion.
        /// </summary>
        void DeleteByStatus(RegistryStatus status);
        
        void DeleteByPrefix(string prefix);
        
        void DeleteByEntityId(string entityId);
        
        void DeleteByParentId(string parentId);
        
        void ScheduleDocumentsForDeletionById(string id);

        void ScheduleDocumentsForDeletionByEntityId(string entityId);

        void ScheduleDocumentsForDeletionByStatus(RegistryStatus status);

        void ScheduleDocumentsForDeletionByPrefix(string prefix);

        void ScheduleDocumentsForDeletionByParentId(string parentId);

        bool AnyPathHasStatus(IEnumerable<string> paths, RegistryStatus status);

        string GetFolderIdToCollection(IEnumerable<string> folderIds, string collectionId);

        /// <summary>
        /// SearchCount takes the same user, pattern and prefix as Search, without paging. Search
        /// adds paging with offset and rows, for example offset 40 and rows 20 for the third page
        /// of 20, plus a sort field and order as strings.
        /// </summary>
        int SearchCount(string userId, string pattern, string prefix);

        IEnumerable<RegistryEntry> Search(string userId, string pattern, string prefix, int offset, int rows, string sortField, string sortOrder);

        string GetUserForEntity(string entityId);

        IEnumerable<RegistryEntry> GetAllEntriesWithConflicts();

        /// <summary>
        /// Returns one entry for a backend id within a given parent.
        /// </summary>
        RegistryEntry GetLocalConflictEntry(string backendId, string parentId);
    }
}
