/*
 * Wraps the endpoints for one document: metadata, preview and content downloads, new-version
 * uploads, rename, delete and the version lock. Every method builds a path under "documents/{id}",
 * adds query, form or body values, and sends it with the user id through the inherited Execute or
 * Download. All metadata reads funnel into one generic method, so the caller picks which metadata
 * class the response is read into. New-version uploads reuse the multipart file helper of
 * DocumentsRestClient with the upload rate limit from settings.
 */
using System.IO;
using System.Net;
using System.Threading;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Exceptions;
using TorneTor.Rest.Model;
using Ninject;
using RestSharp;

namespace TorneTor.Rest.Clients.Documents
{
    public interface IDocumentRestClient
    {
        DocumentFullMetadata GetDocumentMetadata(string userId, string documentId);

        T GetDocumentMetadata<T>(string userId, string documentId);

        /// <summary>
        /// The metadata of that version; the current one when <paramref name="version"/> is null.
        /// </summary>
        T GetDocumentMetadata<T>(string userId, string documentId, long? version);

        Stream DownloadPreview(string userId, string documentId, PreviewSize size, long version);

        /// <summary>
        /// The content of the version, from the byte <paramref name="range"/> on when given
        /// (RequestedRangeNotSatisfiableException when that lies beyond the end).
        /// </summary>
        Stream DownloadDocument(string userId, string documentId, long version, long? range);

        NewVersionUploadResponse UploadNewVersion(string userId, string documentId, string fileName, string localPath, CancellationToken cancellationToken);

        /// <summary>
        /// NameUnchangedException when the document already has that name.
        /// </summary>
        NewVersionUploadResponse RenameDocument(string userId, string documentId, string newName);

        DocumentDeleteResponse DeleteDocument(string userId, string documentId);
    }

    public class DocumentRestClient : AuthenticatedRestClient, IDocumentRestClient
    {
        [Inject]
        public DocumentRestClient(IOAuthInfoProvider oAuthInfoProvider, SettingsResource settingsResource) : base(oAuthInfoProvider, settingsResource)
        {
        }

        public DocumentFullMetadata GetDocumentMetadata(string userId, string documentId)
        {
            // Both shorter overloads delegate to the three-argument one with version null, which
            // asks for the current version.
            return GetDocumentMetadata<DocumentFullMetadata>(userId, documentId, null);
        }

        public T GetDocumentMetadata<T>(string userId, string documentId)
        {
            return GetDocumentMetadata<T>(userId, documentId, null);
        }

        public T GetDocumentMetadata<T>(string userId, string documentId, long? version)
        {
            var request = NewRequest("documents/" + documentId, Method.GET);
            AddQuery(request, "version", version);
            return Execute<T>(userId, request);
        }

        public Stream DownloadPreview(string userId, string documentId, PreviewSize size, long version)
        {
            var request = NewRequest($"documents/{documentId}/preview", Method.GET);
            // The enum value is cast to its number, so PreviewSize._240 is sent as size 240 rather
            // than as the name "_240".
            AddQuery(request, "size", (int)size);
            AddQuery(request, "version", version);
            // Unlike DownloadDocument, the preview is fetched with no byte range and no rate
            // limit.
            return Download(userId, request);
        }

        public Stream DownloadDocument(string userId, string documentId, long version, long? range)
        {
            var request = NewRequest($"documents/{documentId}/content", Method.GET);
            AddQuery(request, "version", version);
            // The optional range and the download rate limit from settings go to Download along
            // with the request.
            return Download(userId, request, range, settingsResource.DownloadRateLimit);
        }

        public NewVersionUploadResponse UploadNewVersion(string userId, string documentId, string fileName, string localPath, CancellationToken cancellationToken)
        {
            var request = NewRequest($"documents/{documentId}/versions", Method.POST);
            // The file name is sent twice: as the "filename" form parameter here and as the name
            // of the multipart file part that AddFile adds.
            request.AddParameter("filename", fileName);
            DocumentsRestClient.AddFile(request, fileName, localPath, settingsResource.UploadRateLimit);
            // No error mapper of its own is passed (null); the caller's cancellation token is
            // handed on to Execute.
            return Execute<NewVersionUploadResponse>(userId, request, null, cancellationToken);
        }

        public NewVersionUploadResponse RenameDocument(string userId, string documentId, string newName)
        {
            var request = NewRequest($"documents/{documentId}/filename", Method.PUT, new { filename = newName });
            // The mapper turns a 409 Conflict into NameUnchangedException carrying the server's
            // message; for any other failure status it returns null and leaves the error to
            // Execute.
            return Execute<NewVersionUploadResponse>(userId, request,
                (status, error, message) => status == HttpStatusCode.Conflict ? new NameUnchangedException(message) : null);
        }

        public DocumentDeleteResponse DeleteDocument(string userId, string documentId)
        {
            return Execute<DocumentDeleteResponse>(userId, NewRequest("documents/" + documentId, Method.DELETE));
        }

        /// <summary>
        /// Puts the "create-new-version" lock on the document for the user.
        /// </summary>
        public void AddLock(string userId, string documentId)
        {
            // PUT on the lock path adds the lock, and DELETE on the same path in RemoveLock takes
            // it off; neither method is part of IDocumentRestClient, so callers need the class
            // itself.
            Execute(userId, NewRequest($"documents/{documentId}/lock", Method.PUT));
        }

        public void RemoveLock(string userId, string documentId)
        {
            Execute(userId, NewRequest($"documents/{documentId}/lock", Method.DELETE));
        }
    }
}
