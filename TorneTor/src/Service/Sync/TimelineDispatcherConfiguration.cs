/*
 * Maps each server timeline event type to the download-side handler that applies it locally. The
 * constructor fills the table once from the three injected download services. GetDispatchedTypes
 * exposes the registered types, which TimelineSyncService sends to the server as its filter.
 * Dispatch looks up an entry's type and calls the handler with the entry and user id. Group
 * membership events fan out to both collection and folder availability updates.
 */
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Service.Download;
using Ninject;
using System;
using System.Collections.Generic;

namespace TorneTor.Service.Sync
{
    public class TimelineDispatcherConfiguration: DispatcherConfiguration
    {
        /// <summary>
        /// Keyed by the exact event type string. Dictionary.Add throws on a duplicate key, so each
        /// type can be registered only once, though one handler may serve several types.
        /// </summary>
        private Dictionary<string, Action<TimelineEntry, string>> handlers = new Dictionary<string, Action<TimelineEntry, string>>();

        [Inject]
        public TimelineDispatcherConfiguration(DownloadDocumentService downloadDocumentService, DownloadFolderService downloadFolderService, DownloadCollectionService downloadCollectionService)
        {
            // folder handlers
            handlers.Add(TimelineEvents.FOLDER_CREATED, downloadFolderService.HandleFolderCreated);
            handlers.Add(TimelineEvents.FOLDER_DELETED, downloadFolderService.HandleFolderDeleted);
            handlers.Add(TimelineEvents.FOLDER_RENAMED, downloadFolderService.HandleFolderRenamed);
            handlers.Add(TimelineEvents.FOLDER_MOVED, downloadFolderService.HandleFolderMoved);
            handlers.Add(TimelineEvents.FOLDER_SHARED, downloadFolderService.HandleFolderShared);
            handlers.Add(TimelineEvents.FOLDER_UNSHARED, downloadFolderService.HandleFolderUnshared);

            // document handlers
            handlers.Add(TimelineEvents.DOCUMENT_ADDED_TO_COLLECTION, downloadDocumentService.HandleDocumentAddedToCollection);
            handlers.Add(TimelineEvents.DOCUMENT_REMOVED_FROM_COLLECTION, downloadDocumentService.HandleDocumentRemovedFromCollection);
            handlers.Add(TimelineEvents.DOCUMENT_DELETED, downloadDocumentService.HandleDocumentDeleted);
            // New version, revert and version deletion all share HandleDocumentVersionChanged.
            handlers.Add(TimelineEvents.DOCUMENT_NEW_VERSION_UPLOADED, downloadDocumentService.HandleDocumentVersionChanged);
            handlers.Add(TimelineEvents.DOCUMENT_REVERTED, downloadDocumentService.HandleDocumentVersionChanged);
            handlers.Add(TimelineEvents.DOCUMENT_RENAMED, downloadDocumentService.HandleDocumentRenamed);
            handlers.Add(TimelineEvents.DOCUMENT_ADDED_TO_FOLDER, downloadDocumentService.HandleDocumentAddedToFolder);
            handlers.Add(TimelineEvents.DOCUMENT_MOVED_TO_FOLDER, downloadDocumentService.HandleDocumentMovedToFolder);
            handlers.Add(TimelineEvents.DOCUMENT_REMOVED_FROM_FOLDER, downloadDocumentService.HandleDocumentRemovedFromFolder);
            handlers.Add(TimelineEvents.DOCUMENT_LOCK_ADDED, downloadDocumentService.HandleDocumentLocked);
            handlers.Add(TimelineEvents.DOCUMENT_LOCK_REMOVED, downloadDocumentService.HandleDocumentUnlocked);
            handlers.Add(TimelineEvents.DOCUMENT_RESTORED_FROM_TRASH, downloadDocumentService.HandleDocumentRestoredFromTrash);
            handlers.Add(TimelineEvents.DOCUMENT_OWNERSHIP_CHANGED, downloadDocumentService.HandleDocumentOwnershipChanged);
            handlers.Add(TimelineEvents.DOCUMENT_VERSION_DELETED, downloadDocumentService.HandleDocumentVersionChanged);

            // collection handlers
            handlers.Add(TimelineEvents.COLLECTION_CREATED, downloadCollectionService.HandleCollectionCreated);
            handlers.Add(TimelineEvents.COLLECTION_DELETED, downloadCollectionService.HandleCollectionDeleted);
            handlers.Add(TimelineEvents.COLLECTION_UNSHARED, downloadCollectionService.HandleCollectionUnshared);
            handlers.Add(TimelineEvents.COLLECTION_RENAMED, downloadCollectionService.HandleCollectionRenamed);
            handlers.Add(TimelineEvents.COLLECTION_AUDITING_ENABLED, downloadCollectionService.HandleCollectionAudited);
            handlers.Add(TimelineEvents.COLLECTION_OPTED_IN, downloadCollectionService.HandleCollectionOptedIn);
            handlers.Add(TimelineEvents.COLLECTION_ARCHIVED, downloadCollectionService.HandleCollectionArchived);
            handlers.Add(TimelineEvents.COLLECTION_OWNERSHIP_CHANGED, downloadCollectionService.HandleCollectionOwnershipChanged);
            handlers.Add(TimelineEvents.COLLECTION_MADE_NON_PUBLIC, downloadCollectionService.HandleCollectionMadeNonPublic);
            handlers.Add(TimelineEvents.COLLECTION_MADE_PUBLIC, downloadCollectionService.HandleCollectionMadePublic);
            handlers.Add(TimelineEvents.COLLECTION_SHARED, downloadCollectionService.HandleCollectionShared);

            // group handlers
            handlers.Add(TimelineEvents.GROUP_DELETED, (TimelineEntry timelineEntry, string userId) => HandleGroupSharingChanged(timelineEntry, userId, downloadCollectionService, downloadFolderService));
            handlers.Add(TimelineEvents.USER_REMOVED_FROM_GROUP, (TimelineEntry timelineEntry, string userId) => HandleGroupSharingChanged(timelineEntry, userId, downloadCollectionService, downloadFolderService));
            handlers.Add(TimelineEvents.USER_ADDED_TO_GROUP, (TimelineEntry timelineEntry, string userId) => HandleGroupSharingChanged(timelineEntry, userId, downloadCollectionService, downloadFolderService));
        }

        /// <summary>
        /// Collections are updated before folders. If the collection update throws, the folder
        /// update is skipped and the exception reaches the caller.
        /// </summary>
        private void HandleGroupSharingChanged(TimelineEntry timelineEntry, string userId, DownloadCollectionService downloadCollectionService, DownloadFolderService downloadFolderService)
        {
            downloadCollectionService.UpdateCollectionsAvailability(timelineEntry, userId);
            downloadFolderService.UpdateSharedFolderAvailability(timelineEntry, userId);
        }

        /// <summary>
        /// Returns a fresh copy of the keys, so callers can change the list without touching the
        /// table.
        /// </summary>
        public List<string> GetDispatchedTypes()
        {
            return new List<string>(handlers.Keys);
        }

        public void Dispatch(TimelineEntry entry, string userId)
        {
            // The indexer throws KeyNotFoundException for a type with no handler. Handler
            // exceptions propagate to the caller, which turns them into the entry's stored status.
            handlers[entry.Type].Invoke(entry, userId);
        }
    }
}
