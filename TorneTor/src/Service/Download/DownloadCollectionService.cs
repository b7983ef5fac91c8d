/*
 * Keeps the local registry of synced collections in step with timeline events about collections,
 * such as sharing, publishing, archiving, ownership changes, opt-in, audit, creation, rename and
 * deletion. Most handlers read the "collection" detail from the entry and look it up in
 * RegistryPersistence. Depending on the event, they then toggle a status flag, delete through
 * CollectionSyncResource, or pass a newly visible collection to HandleNewCollectionAvailable. That
 * helper chooses full sync, a cloud collection or folder-parent handling from the tenant's SYNCED
 * flag and the UseCloudView setting.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Clients.User;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Ninject;

namespace TorneTor.Service.Download
{
    /// <summary>
    /// Instances hold only injected collaborators and a logger, and every handler takes the
    /// timeline entry plus a user id.
    /// </summary>
    public class DownloadCollectionService
    {
        private readonly CollectionSyncResource collectionSyncResource;
        private readonly UserPersistence userPersistence;
        private readonly DbExecutor dbExecutor;

        /// <summary>
        /// Two similarly named clients: this one fetches a single collection with GetCollection,
        /// while the next one lists collections with GetCollections.
        /// </summary>
        private readonly Rest.Clients.Collections.ICollectionRestClient collectionRestClient;
        private readonly Rest.Clients.Collections.ICollectionsRestClient collectionsRestClient;
        private readonly FolderSyncResource folderSyncResource;
        private readonly SettingsResource settingsResource;
        private readonly RegistryPersistence registryPersistence;

        private ILog logger = LogManager.GetLogger(typeof(DownloadCollectionService));

        [Inject]
        public DownloadCollectionService(
                CollectionSyncResource collectionSyncResource, RegistryPersistence registryPersistence,
                UserPersistence userPersistence, ICollectionRestClient collectionRestClient,
                ICollectionsRestClient collectionsRestClient,
                FolderSyncResource folderSyncResource,
                SettingsResource settingsResource, DbExecutor dbExecutor)
        {
            this.collectionSyncResource = collectionSyncResource;
            this.userPersistence = userPersistence;
            this.registryPersistence = registryPersistence;
            this.collectionRestClient = collectionRestClient;
            this.collectionsRestClient = collectionsRestClient;
            this.folderSyncResource = folderSyncResource;
            this.settingsResource = settingsResource;
            this.dbExecutor = dbExecutor;
        }

        /// <summary>
        /// Ignores collections absent from the registry and does not use userId;
        /// HandleCollectionShared applies the same flag update to collections that are already
        /// registered.
        /// </summary>
        public void HandleCollectionMadePublic(TimelineEntry entry, string userId)
        {
            string collectionId = entry.GetStringDetail("collection");

            RegistryEntry syncedCollection = registryPersistence.LoadCollectionById(collectionId);
            // Skipping entries that already carry the flag avoids a redundant status write.
            if (syncedCollection != null
                    && !syncedCollection.Status.HasFlag(RegistryStatus.IGNORED_COLLECTION_DELETE))
            {
                registryPersistence.UpdateStatusById(syncedCollection.Id,
                        RegistryStatus.NONE,
                        RegistryStatus.IGNORED_COLLECTION_DELETE);
            }
        }

        /// <summary>
        /// Passes the flag arguments in the opposite order to HandleCollectionMadePublic, so the
        /// two handlers undo each other, but this one asks the server first.
        /// </summary>
        public void HandleCollectionMadeNonPublic(TimelineEntry entry, string userId)
        {
            string collectionId = entry.GetStringDetail("collection");

            RegistryEntry syncedCollection = registryPersistence.LoadCollectionById(collectionId);
            if (syncedCollection != null
                    && syncedCollection.Status.HasFlag(RegistryStatus.IGNORED_COLLECTION_DELETE))
            {
                Collection collection = collectionRestClient.GetCollection(userId, collectionId);
                // A collection that is no longer public but is still shared keeps
                // IGNORED_COLLECTION_DELETE.
                if (!collection.Shared)
                {
                    registryPersistence.UpdateStatusById(syncedCollection.Id,
                            RegistryStatus.IGNORED_COLLECTION_DELETE,
                            RegistryStatus.NONE);
                }
            }
        }

        /// <summary>
        /// Acts only when the owner really changed, this user is the new owner and the collection
        /// is not yet registered; it is then treated like a newly available collection.
        /// </summary>
        public void HandleCollectionOwnershipChanged(TimelineEntry entry, string userId)
        {
            string collectionId = entry.GetStringDetail("collection");
            string previousOwner = entry.GetStringDetail("previous-owner");
            string newOwner = entry.GetStringDetail("new-owner");

            // Plain string comparison: if both owner details are equal, including both null,
            // nothing happens.
            if (previousOwner != newOwner)
            {
                if (userId == newOwner)
                {
                    if (registryPersistence.LoadCollectionById(collectionId) == null)
                    {
                        UserData user = userPersistence.LoadUser(userId);
                        if (user != null)
                        {
                            HandleNewCollectionAvailable(user, collectionId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An unregistered collection goes through the new-collection path; a registered one gets
        /// the same flag update as HandleCollectionMadePublic.
        /// </summary>
        public void HandleCollectionShared(TimelineEntry entry, string userId)
        {
            string collectionId = entry.GetStringDetail("collection");

            RegistryEntry syncedCollection = registryPersistence.LoadCollectionById(collectionId);
            if (syncedCollection == null)
            {
                UserData user = userPersistence.LoadUser(userId);
                if (user == null)
                {
                    logger.WarnFormat("Unknown user '{0}'.", userId);
                    return;
                }
                HandleNewCollectionAvailable(user, collectionId);
            }
            else if (!syncedCollection.Status.HasFlag(RegistryStatus.IGNORED_COLLECTION_DELETE))
            {
                registryPersistence.UpdateStatusById(syncedCollection.Id,
                        RegistryStatus.NONE,
                        RegistryStatus.IGNORED_COLLECTION_DELETE);
            }

        }

        /// <summary>
        /// Sets REMOTE_COLLECTION_ARCHIVED on any registered collection without checking its
        /// current flags; unregistered collections are ignored.
        /// </summary>
        internal void HandleCollectionArchived(TimelineEntry entry, string userId)
        {
            string collectionId = entry.GetStringDetail("collection");

            RegistryEntry syncedCollection = registryPersistence.LoadCollectionById(collectionId);
            if (syncedCollection != null)
            {
                registryPersistence.UpdateStatusById(syncedCollection.Id,
                           RegistryStatus.NONE,
                           RegistryStatus.REMOTE_COLLECTION_ARCHIVED);
            }

        }

        /// <summary>
        /// Only opt-ins created by this same user are handled; entries created by someone else
        /// return at once.
        /// </summary>
        public void HandleCollectionOptedIn(TimelineEntry entry, string userId)
        {
            if (entry.Creator != userId)
            {
                return;
            }
            else
            {
                UserData user = userPersistence.LoadUser(userId);
                if (user == null)
                {
                    logger.WarnFormat("Unknown user '{0}'.", userId);
                    return;
                }
                HandleNewCollectionAvailable(user, entry.GetStringDetail("collection"));
            }
        }

        /// <summary>
        /// The reverse of the opt-in rule: audits this user created are ignored, and only another
        /// user's audit can remove the local copy.
        /// </summary>
        public void HandleCollectionAudited(TimelineEntry entry, string userId)
        {
            if (entry.Creator == userId)
            {
                return;
            }

            string collectionId = entry.GetStringDetail("collection");
            var auditedCollection = registryPersistence.LoadCollectionById(collectionId);
            if (auditedCollection != null)
            {
                try
                {
                    // The collection is deleted locally when the server says the user must opt in
                    // again, or when it no longer returns the collection; any other exception
                    // propagates.
                    if (collectionRestClient.GetCollection(userId, collectionId).NeedToOptIn)
                    {
                        collectionSyncResource.DeleteCollection(collectionId, userId, null, null, true);
                    }
                }
                catch (NotFoundException)
                {
                    collectionSyncResource.DeleteCollection(collectionId, userId, null, null, true);
                }
            }
        }

        /// <summary>
        /// Reads only the first registry entry whose backend id equals the tenant id; with no such
        /// entry the tenant counts as not syncing.
        /// </summary>
        private bool TenantIsSyncing(string tenantId)
        {
            var tenantRegistry = registryPersistence.LoadByBackendId(tenantId).FirstOrDefault();
            if (tenantRegistry == null)
            {
                return false;
            }
            return tenantRegistry.Status.HasFlag(RegistryStatus.SYNCED);
        }

        /// <summary>
        /// Reconciles all of this user's local collections against the server list in two passes,
        /// removing first and then adding; the entry argument is not used.
        /// </summary>
        public void UpdateCollectionsAvailability(TimelineEntry entry, string userId)
        {

            var remoteCollectionsResults = collectionsRestClient.GetCollections(userId);
            var remoteCollections = remoteCollectionsResults?.Collections;

            // Materialised once, so the same snapshot serves both the deletion loop and the set of
            // existing ids, even after entries are deleted.
            var localCollections = registryPersistence.LoadByUserIdRegistryType(userId, RegistryType.COLLECTION).ToList();
            foreach (var collectionEntry in localCollections)
            {
                // A null remote list (failed or empty response) deletes nothing; otherwise a local
                // collection missing from the list or no longer syncable is deleted.
                Collection matchingCollection = remoteCollections?.FirstOrDefault(collection => collection.Id == collectionEntry.CollectionId);
                if (remoteCollections != null
                        && (matchingCollection == null || !matchingCollection.CanBeSynced()))
                {
                    collectionSyncResource.DeleteCollectionWithLostFoundButKeepSharedFolders(collectionEntry.CollectionId, collectionEntry.UserId);
                }
            }

            UserData user = userPersistence.LoadUser(userId);
            if (user == null)
            {
                logger.WarnFormat("Unknown user '{0}'.", userId);
                return;
            }

            // New collections are only added when the server returned a list; a null result also
            // skipped the deletion pass above.
            if (remoteCollections != null)
            {
                // Computed once so every new collection in the loop is routed the same way without
                // repeated registry lookups.
                bool isSyncedTenant = TenantIsSyncing(user.TenantId);
                // Matches remote ids against local BackendId, whereas the deletion pass matched
                // CollectionId. Example: local {A, B}, remote {B, C} gives A deleted and C added.
                // A collection deleted as unsyncable stays in this set, so it is not re-added.
                var existingCollectionIds = new HashSet<string>(localCollections.Select(c => c.BackendId).ToList());
                foreach (var remoteCollection
                         in remoteCollections.Where(c => !existingCollectionIds.Contains(c.Id)))
                {
                    HandleNewCollectionAvailable(user, remoteCollection, isSyncedTenant);
                }
            }
        }

        /// <summary>
        /// Unlike HandleNewCollectionAvailable, this skips the CanBeSynced check and the
        /// folder-parent fallback: a tenant that is not syncing with cloud view off gets nothing.
        /// </summary>
        public void HandleCollectionCreated(TimelineEntry entry, string userId)
        {
            string collectionId = entry.GetStringDetail("collection");

            if (registryPersistence.LoadCollectionById(collectionId) != null)
            {
                logger.DebugFormat("Skipping collection creation event as collection '{0}' already exists locally.", collectionId);
                return;
            }

            UserData user = userPersistence.LoadUser(userId);
            if (user == null)
            {
                logger.WarnFormat("Unknown user '{0}'.", userId);
                return;
            }

            if (TenantIsSyncing(user.TenantId))
            {
                // The collection is fetched only in the branch that uses it, so no REST call
                // happens when neither branch applies.
                collectionSyncResource.SyncCollection(user,
                    collectionRestClient.GetCollection(userId, collectionId));
            }
            else if (settingsResource.UseCloudView)

            {
                collectionSyncResource.CreateCloudCollection(user, collectionRestClient.GetCollection(userId, collectionId));
            }
        }

        /// <summary>
        /// Convenience overload that fetches the collection and checks the tenant on each call.
        /// </summary>
        private void HandleNewCollectionAvailable(UserData user, string collectionId)
        {
            HandleNewCollectionAvailable(user,
                    collectionRestClient.GetCollection(user.Id, collectionId),
                    TenantIsSyncing(user.TenantId));
        }

        private void HandleNewCollectionAvailable(UserData user, Collection remoteCollection,
            bool isSyncedTenant)
        {
            // Collections that cannot be synced are dropped silently. Otherwise a syncing tenant
            // takes precedence over cloud view, and folder-parent handling is the last resort.
            if (remoteCollection.CanBeSynced())
            {
                if (isSyncedTenant)
                {
                    collectionSyncResource.SyncCollection(user, remoteCollection);
                }
                else if (settingsResource.UseCloudView)
                {
                    collectionSyncResource.CreateCloudCollection(user, remoteCollection);
                }
                else
                {
                    folderSyncResource.HandleNewParentAvailable(user.Id, remoteCollection.Id);
                }
            }
        }

        /// <summary>
        /// Deletes unconditionally, without a registry lookup, using the same arguments as the
        /// audit path.
        /// </summary>
        public void HandleCollectionDeleted(TimelineEntry entry, string userId)
        {
            collectionSyncResource.DeleteCollection(entry.GetStringDetail("collection"), userId, null, null, true);
        }

        public void HandleCollectionUnshared(TimelineEntry entry, string userId)
        {
            string collectionId = entry.GetStringDetail("collection");

            RegistryEntry syncedCollection = registryPersistence.LoadCollectionById(collectionId);
            if (syncedCollection != null)
            {
                // Asks the list endpoint for just this id; a null result, a null list or an empty
                // list all count as the collection being gone.
                Collection collection = collectionsRestClient.GetCollections(userId,
                    new List<string> { collectionId }, false)?.Collections?.FirstOrDefault();
                if (collection == null)
                {
                    // Reads the "collection" detail again, which is the same value as
                    // collectionId.
                    collectionSyncResource.DeleteCollectionWithLostFoundButKeepSharedFolders(entry.GetStringDetail("collection"), userId);
                }
                else if (syncedCollection.Status.HasFlag(RegistryStatus.IGNORED_COLLECTION_DELETE)
                        && !collection.Shared)
                {
                    registryPersistence.UpdateStatusById(syncedCollection.Id,
                            RegistryStatus.IGNORED_COLLECTION_DELETE,
                            RegistryStatus.NONE);
                }
            }
        }

        public void HandleCollectionRenamed(TimelineEntry entry, string userId)
        {
            RenameCollection(entry.GetStringDetail("collection"), entry.GetStringDetail("name"));
        }

        /// <summary>
        /// Unknown collections and unchanged names are no-ops, so repeated rename events do not
        /// rewrite anything.
        /// </summary>
        private void RenameCollection(string collectionId, string newName)
        {
            RegistryEntry collectionRegistry = registryPersistence.LoadCollectionById(collectionId);
            if (ShouldRenameCollection(collectionRegistry, newName))
            {
                try
                {
                    // Must be read before Rename, because the FilePath read afterwards serves as
                    // the new path for moving children and for the notification.
                    var oldCollectionPath = collectionRegistry.FilePath;
                    collectionRegistry.Rename(newName);
                    // The entry update and the move of its children run in one transaction, so the
                    // registry does not end up with the collection renamed but its children under
                    // the old path.
                    dbExecutor.Transactional(() =>
                    {
                        registryPersistence.UpdateWithUniqueName(collectionRegistry);
                        registryPersistence.MoveChildrenAndUpdateCollectionId(oldCollectionPath, collectionRegistry.FilePath, collectionId);
                    });
                    // The notification is sent only after the transaction has finished without
                    // throwing.
                    ExplorerUtils.NotifyDirectoryRenamed(oldCollectionPath, collectionRegistry.FilePath);
                }
                catch (Exception e)
                {
                    logger.ErrorFormat("Error occured when renaming collection {0} to new name: {1}", collectionId, newName, e);
                    // The error is logged with the collection id and the new name, then rethrown
                    // so the caller still sees the failure.
                    throw;
                }
            }
        }

        private bool ShouldRenameCollection(RegistryEntry syncedCollection, string newName)
        {
            // Example: an entry named "Docs" with newName "Docs" returns false, while "Reports"
            // returns true.
            return syncedCollection != null && syncedCollection.FileName != newName;
        }
    }
}
