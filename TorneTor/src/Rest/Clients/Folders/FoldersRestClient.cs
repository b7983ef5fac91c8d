using System.Collections.Generic;
using System.Net;
using TorneTor.Resource;
using TorneTor.Rest.Clients.OAuth;
using Ninject;
using RestSharp;

namespace TorneTor.Rest.Clients.Folders
{
    public interface IFoldersRestClient
    {
        /// <summary>
        /// A null <paramref name="parentFolderId"/> creates the folder at the top level of the
        /// collection (or outside every collection when that is null too).
        /// </summary>
        FolderCreationResponse CreateFolder(string userId, string name, string collectionId, string parentFolderId);

        /// <summary>
        /// <paramref name="folderId"/> (or <paramref name="parentFolderId"/>) lists the subfolders
        /// of that folder, "none" the top level of <paramref name="collectionId"/>;
        /// <paramref name="backendId"/> gives that one folder, <paramref name="path"/> the folder at
        /// that name path below the folder or collection, <paramref name="ids"/> those folders.
        /// With none of these, all folders the user sees, narrowed by the flags.
        /// </summary>
        FoldersResponse GetFolders(string userId, string collectionId = null, string folderId = null, string backendId = null, string path = null,
            IEnumerable<string> ids = null, bool includePrivate = false, bool inCollections = false, FolderFields fields = null,
            string parentFolderId = null, bool topLevel = false, bool shared = false);

        FoldersResponse GetFolders(string userId, string collectionId, string folderId, string backendId, string path, IEnumerable<string> ids, FolderFields fields);

        /// <summary>
        /// The folders of an ancestor id list (Folder.Path).
        /// </summary>
        FoldersResponse GetFolders(string userId, IEnumerable<string> path, FolderFields options);
    }

    public class FoldersRestClient : AuthenticatedRestClient, IFoldersRestClient
    {
        [Inject]
        public FoldersRestClient(IOAuthInfoProvider oAuthInfoProvider, SettingsResource settingsResource) : base(oAuthInfoProvider, settingsResource)
        {
        }

        public FolderCreationResponse CreateFolder(string userId, string name, string collectionId, string parentFolderId)
        {
            var request = NewRequest("folders", Method.POST, new { name, collection = collectionId, parent = parentFolderId });
            return Execute<FolderCreationResponse>(userId, request, FolderRestClient.MapFolderErrors);
        }

        public FoldersResponse GetFolders(string userId, string collectionId = null, string folderId = null, string backendId = null, string path = null,
            IEnumerable<string> ids = null, bool includePrivate = false, bool inCollections = false, FolderFields fields = null,
            string parentFolderId = null, bool topLevel = false, bool shared = false)
        {
            var request = NewRequest("folders", Method.GET);
            AddQuery(request, "collection", collectionId);
            AddQuery(request, "folder", folderId ?? parentFolderId);
            AddQuery(request, "backendId", backendId);
            AddQuery(request, "path", path);
            AddQuery(request, "ids", ids);
            // The flags are sent only when set; the server filters by them only then.
            AddQuery(request, "includePrivate", includePrivate ? (object)true : null);
            AddQuery(request, "inCollections", inCollections ? (object)true : null);
            AddQuery(request, "topLevel", topLevel ? (object)true : null);
            AddQuery(request, "shared", shared ? (object)true : null);
            AddQuery(request, "fields", fields);
            return Execute<FoldersResponse>(userId, request,
                (status, error, message) => status == HttpStatusCode.NotFound ? new FolderParentNotFoundException(message) : null);
        }

        public FoldersResponse GetFolders(string userId, string collectionId, string folderId, string backendId, string path, IEnumerable<string> ids, FolderFields fields)
        {
            return GetFolders(userId, collectionId, folderId, backendId, path, ids, false, false, fields);
        }

        public FoldersResponse GetFolders(string userId, IEnumerable<string> path, FolderFields options)
        {
            return GetFolders(userId, ids: path, fields: options);
        }
    }
}
