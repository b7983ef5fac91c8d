/*
 * Wraps the endpoints for one folder: reading it with a chosen field set, adding or removing a
 * document, erasing, deleting, renaming and moving. Each method builds a path under "folders/{id}"
 * and sends it with the user id through the inherited Execute. MapFolderErrors turns the failure
 * statuses of folder writes into specific exceptions. Rename and move here pass it to Execute, and
 * FoldersRestClient passes it when creating a folder.
 */
using System.Net;
using TorneTor.Model.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Exceptions;
using Ninject;
using RestSharp;

namespace TorneTor.Rest.Clients.Folders
{
    public interface IFolderRestClient
    {
        Folder GetFolder(string userId, string folderId);

        Folder GetFolder(string userId, string folderId, FolderFields fields);

        void AddDocument(string userId, string documentId, string folderId);

        void RemoveDocument(string userId, string documentId, string folderId, bool keepInCollection);

        FolderEraseResponse EraseFolder(string userId, string folderId, bool force);

        void DeleteFolder(string userId, string folderId);

        void RenameFolder(string userId, string folderId, string name);

        /// <summary>
        /// A null <paramref name="parentFolderId"/> moves the folder to the top level of the collection.
        /// </summary>
        void MoveFolder(string userId, string folderId, string parentFolderId, string collectionId);
    }

    public class FolderRestClient : AuthenticatedRestClient, IFolderRestClient
    {
        [Inject]
        public FolderRestClient(IOAuthInfoProvider oAuthInfoProvider, SettingsResource settingsResource) : base(oAuthInfoProvider, settingsResource)
        {
        }

        /// <summary>
        /// The errors of creating, renaming and moving a folder: a name taken (409), a name the
        /// server refuses (400), a parent that is gone (404) and the folder limits (403).
        /// </summary>
        internal static RestClientException MapFolderErrors(HttpStatusCode status, DefaultErrorResponse error, string message)
        {
            switch (status)
            {
                case HttpStatusCode.Conflict:
                    return new FolderAlreadyExistsException(message);
                case HttpStatusCode.BadRequest:
                    return new InvalidFolderNameException(message);
                case HttpStatusCode.NotFound:
                    return new FolderParentNotFoundException(message);
                // error?.Code is null when error is null, and null never equals an int, so a 403
                // without an error body skips both limit cases and falls to the default null.
                // Example: a 403 with code FOLDER_DEPTH_LIMIT_REACHED becomes PermanentException
                // with RegistryStatus.MaxDepthReached.
                case HttpStatusCode.Forbidden when error?.Code == (int)ErrorResponseCode.FOLDER_LIMIT_REACHED:
                    return new PermanentException(message, RegistryStatus.MaxReached);
                case HttpStatusCode.Forbidden when error?.Code == (int)ErrorResponseCode.FOLDER_DEPTH_LIMIT_REACHED:
                    return new PermanentException(message, RegistryStatus.MaxDepthReached);
                default:
                    return null;
            }
        }

        public Folder GetFolder(string userId, string folderId)
        {
            return GetFolder(userId, folderId, null);
        }

        public Folder GetFolder(string userId, string folderId, FolderFields fields)
        {
            var request = NewRequest("folders/" + folderId, Method.GET);
            // The FolderFields object goes in as the "fields" value; its ToString is the
            // comma-separated name list, e.g. "id" for FolderFields.ID.
            AddQuery(request, "fields", fields);
            return Execute<Folder>(userId, request);
        }

        public void AddDocument(string userId, string documentId, string folderId)
        {
            Execute(userId, NewRequest($"folders/{folderId}/documents/{documentId}", Method.PUT));
        }

        public void RemoveDocument(string userId, string documentId, string folderId, bool keepInCollection)
        {
            // The folder id comes first in the path, though the document id comes first among the
            // parameters; keepInCollection goes as a query value on the DELETE.
            var request = NewRequest($"folders/{folderId}/documents/{documentId}", Method.DELETE);
            AddQuery(request, "keepInCollection", keepInCollection);
            Execute(userId, request);
        }

        public FolderEraseResponse EraseFolder(string userId, string folderId, bool force)
        {
            var request = NewRequest($"folders/{folderId}/erase", Method.POST);
            // force is a query parameter on the erase POST; DeleteFolder instead sends DELETE on
            // the folder path and returns nothing.
            AddQuery(request, "force", force);
            return Execute<FolderEraseResponse>(userId, request);
        }

        public void DeleteFolder(string userId, string folderId)
        {
            Execute(userId, NewRequest("folders/" + folderId, Method.DELETE));
        }

        public void RenameFolder(string userId, string folderId, string name)
        {
            // With MapFolderErrors, a 409 comes back as FolderAlreadyExistsException and a 400 as
            // InvalidFolderNameException.
            Execute(userId, NewRequest($"folders/{folderId}/name", Method.PUT, new { name }), MapFolderErrors);
        }

        public void MoveFolder(string userId, string folderId, string parentFolderId, string collectionId)
        {
            // The body carries both parent and collection, so one call can also change the
            // collection; a 404 for the parent maps to FolderParentNotFoundException.
            Execute(userId, NewRequest($"folders/{folderId}/parent", Method.PUT, new { parent = parentFolderId, collection = collectionId }), MapFolderErrors);
        }
    }
}
