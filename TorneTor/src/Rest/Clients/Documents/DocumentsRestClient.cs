/*
 * Wraps the endpoints that act on many documents at once: paged listing, search, new uploads and
 * moves between collections and folders. Listing and search return DocumentSearchResults of a type
 * the caller chooses. Uploads are multipart POSTs whose file part AddFile streams from disk, a
 * helper DocumentRestClient also uses for new versions. Each request goes with the user id to the
 * inherited Execute, or to ExecuteOnBatchServer for moves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TorneTor.Model.Document;
using TorneTor.Resource;
using TorneTor.Rest.Clients.OAuth;
using Ninject;
using RestSharp;

namespace TorneTor.Rest.Clients.Documents
{
    public interface IDocumentsRestClient
    {
        /// <summary>
        /// A page of the documents of a collection, of the given ids, or of a folder
        /// (<paramref name="backendId"/>; "none" for the documents of the collection in no folder),
        /// ordered by version date; <paramref name="changedTo"/> starts the listing at that date.
        /// Hits counts all matches.
        /// </summary>
        DocumentSearchResults<T> Get<T>(string userId, string collectionId, IEnumerable<string> ids = null, string backendId = null,
            DateTime? changedTo = null, int offset = 0, int limit = 100);

        DocumentSearchResults<T> Get<T>(string userId, string collectionId, IEnumerable<string> ids, string backendId, int offset, int limit);

        DocumentSearchResults<T> Search<T>(string userId, DocumentSearchRequest request);

        UploadDocumentResponse UploadDocument(string userId, string fileName, string localPath, DateTime? versionDate, List<string> collections,
            List<string> folders, bool partialFolders, CancellationToken cancellationToken);

        /// <summary>
        /// Moves the documents from a collection/folder to another; a null folder means the
        /// collection's top level.
        /// </summary>
        void MoveDocuments(string userId, string[] documentIds, string sourceCollectionId, string sourceFolderId, string targetCollectionId, string targetFolderId);
    }

    public class DocumentsRestClient : AuthenticatedRestClient, IDocumentsRestClient
    {
        [Inject]
        public DocumentsRestClient(IOAuthInfoProvider oAuthInfoProvider, SettingsResource settingsResource) : base(oAuthInfoProvider, settingsResource)
        {
        }

        public DocumentSearchResults<T> Get<T>(string userId, string collectionId, IEnumerable<string> ids = null, string backendId = null,
            DateTime? changedTo = null, int offset = 0, int limit = 100)
        {
            // Every filter goes in as a query value; backendId is sent under the name "folder".
            var request = NewRequest("documents", Method.GET);
            AddQuery(request, "collection", collectionId);
            AddQuery(request, "ids", ids);
            AddQuery(request, "folder", backendId);
            AddQuery(request, "changedTo", changedTo);
            AddQuery(request, "offset", offset);
            AddQuery(request, "limit", limit);
            return Execute<DocumentSearchResults<T>>(userId, request);
        }

        public DocumentSearchResults<T> Get<T>(string userId, string collectionId, IEnumerable<string> ids, string backendId, int offset, int limit)
        {
            // This overload only fixes changedTo to null and keeps the caller's offset and limit.
            return Get<T>(userId, collectionId, ids, backendId, null, offset, limit);
        }

        public DocumentSearchResults<T> Search<T>(string userId, DocumentSearchRequest request)
        {
            // The whole DocumentSearchRequest object becomes the POST body of documents/search.
            return Execute<DocumentSearchResults<T>>(userId, NewRequest("documents/search", Method.POST, request));
        }

        public UploadDocumentResponse UploadDocument(string userId, string fileName, string localPath, DateTime? versionDate, List<string> collections,
            List<string> folders, bool partialFolders, CancellationToken cancellationToken)
        {
            var request = NewRequest("documents", Method.POST);
            request.AddParameter("filename", fileName);
            if (versionDate.HasValue)
            {
                // A Local time is converted to UTC first, while a Utc or Unspecified value keeps
                // its clock time and is only labelled Utc, so the "o" format always ends in "Z".
                // For example, a Local 14:00 in a zone two hours ahead of UTC is sent as 12:00Z,
                // while an Unspecified 14:00 is sent as 14:00Z.
                request.AddParameter("versionDate", DateTime.SpecifyKind(versionDate.Value.Kind == DateTimeKind.Local ? versionDate.Value.ToUniversalTime() : versionDate.Value, DateTimeKind.Utc).ToString("o"));
            }
            // For a null list collections?.Count is null and null > 0 is false, so a null or empty
            // list leaves the parameter out; otherwise the ids go as one comma-joined value, e.g.
            // "a,b".
            if (collections?.Count > 0)
            {
                request.AddParameter("collections", string.Join(",", collections));
            }
            // Same rule as collections: folders are sent only when the list holds at least one id.
            if (folders?.Count > 0)
            {
                request.AddParameter("folders", string.Join(",", folders));
            }
            // Always sent, as the literal "true" or "false".
            request.AddParameter("partialFolders", partialFolders ? "true" : "false");
            AddFile(request, fileName, localPath, settingsResource.UploadRateLimit);
            return Execute<UploadDocumentResponse>(userId, request, null, cancellationToken);
        }

        public void MoveDocuments(string userId, string[] documentIds, string sourceCollectionId, string sourceFolderId, string targetCollectionId, string targetFolderId)
        {
            var request = NewRequest("documents/move", Method.POST, new
            {
                ids = documentIds,
                sourceCollection = sourceCollectionId,
                sourceFolder = sourceFolderId,
                targetCollection = targetCollectionId,
                targetFolder = targetFolderId
            });
            // The only call in this file that goes through ExecuteOnBatchServer instead of
            // Execute; nothing is returned.
            ExecuteOnBatchServer(userId, request);
        }

        /// <summary>
        /// The file as the multipart part "file", read from disk while the request is sent, at no
        /// more than <paramref name="rateLimit"/> KB/s (0: no limit).
        /// </summary>
        internal static void AddFile(IRestRequest request, string fileName, string localPath, int rateLimit)
        {
            // The lambda does not run here: it opens the file when the request body is written,
            // copies it with CopyThrottled at the given limit and disposes the file stream
            // afterwards. The length, by contrast, is read from FileInfo right now, so the file
            // must already exist when AddFile is called.
            request.AddFile("file", stream =>
            {
                using (var file = File.OpenRead(localPath))
                {
                    CopyThrottled(file, stream, rateLimit);
                }
            }, fileName, new FileInfo(localPath).Length);
        }
    }
}
