using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Utils;
using Ninject;
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Resource
{
    /// <summary>
    /// Answers how a server folder reaches a user: through a collection the user syncs, or by
    /// being shared with the user.
    /// </summary>
    public class FolderResource
    {
        private readonly ICollectionsRestClient collectionsRestClient;

        [Inject]
        public FolderResource(ICollectionsRestClient collectionsRestClient)
        {
            this.collectionsRestClient = collectionsRestClient;
        }

        /// <summary>
        /// True when the folder's collection is one the user joined or owns and can be synced.
        /// </summary>
        public bool IsPartOfSyncableCollection(string userId, Folder folder)
        {
            if (folder.Collection == null)
            {
                return false;
            }
            var collection = collectionsRestClient.GetCollections(userId, new List<string> { folder.Collection }, false)?.Collections?.FirstOrDefault();
            return collection != null && CollectionUtils.CanBeSynced(collection);
        }

        public bool IsAnyFolderSharedWithUser(IEnumerable<Folder> folders, string userId)
        {
            return folders.Any(f => IsSharedWithUser(f, userId));
        }

        /// <summary>
        /// Decided by the folder's permitted users when they were fetched; else by its shared
        /// flag, which the server gives for the asking user.
        /// </summary>
        public bool IsSharedWithUser(Folder folder, string userId)
        {
            return folder.PermittedUsers?.Contains(userId) ?? folder.Shared;
        }
    }
}
