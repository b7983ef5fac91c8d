/*
 * Wraps the single-collection endpoints of the server in typed calls. Each method builds a request
 * on a path under "collections/{id}" and adds any query or body value. It then passes the request
 * with the user id to the inherited Execute, which gives back the typed response or nothing. The
 * methods keep no state of their own and need no call order; the injected OAuth provider and
 * settings go straight to the base class.
 */
using TorneTor.Resource;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Model;
using Ninject;
using RestSharp;

namespace TorneTor.Rest.Clients.Collections
{
    public interface ICollectionRestClient
    {
        Collection GetCollection(string userId, string collectionId);

        /// <summary>
        /// The path puts the collection id before the document id, while the parameters take
        /// documentId first; both are strings, so swapping them at a call site still compiles.
        /// </summary>
        DocumentsChangeResponse AddDocumentToCollection(string userId, string documentId, string collectionId);

        /// <summary>
        /// Same path as AddDocumentToCollection; only the HTTP verb differs, DELETE instead of PUT.
        /// </summary>
        DocumentsChangeResponse RemoveDocumentFromCollection(string userId, string documentId, string collectionId);

        /// <summary>
        /// Deletes the collection with its folders and the documents the user may delete, and lists
        /// what remained.
        /// </summary>
        EraseResponse EraseCollection(string userId, string collectionId, bool force);

        void DeleteCollection(string userId, string collectionId);

        void RenameCollection(string userId, string collectionId, string name);
    }

    public class CollectionRestClient : AuthenticatedRestClient, ICollectionRestClient
    {
        [Inject]
        public CollectionRestClient(IOAuthInfoProvider oAuthInfoProvider, SettingsResource settingsResource) : base(oAuthInfoProvider, settingsResource)
        {
        }

        public Collection GetCollection(string userId, string collectionId)
        {
            return Execute<Collection>(userId, NewRequest("collections/" + collectionId, Method.GET));
        }

        public DocumentsChangeResponse AddDocumentToCollection(string userId, string documentId, string collectionId)
        {
            return Execute<DocumentsChangeResponse>(userId, NewRequest($"collections/{collectionId}/documents/{documentId}", Method.PUT));
        }

        public DocumentsChangeResponse RemoveDocumentFromCollection(string userId, string documentId, string collectionId)
        {
            return Execute<DocumentsChangeResponse>(userId, NewRequest($"collections/{collectionId}/documents/{documentId}", Method.DELETE));
        }

        public EraseResponse EraseCollection(string userId, string collectionId, bool force)
        {
            var request = NewRequest($"collections/{collectionId}/erase", Method.POST);
            // force goes as a query parameter on the POST, not in a body; DeleteCollection instead
            // sends DELETE to the collection path itself and returns nothing.
            AddQuery(request, "force", force);
            return Execute<EraseResponse>(userId, request);
        }

        public void DeleteCollection(string userId, string collectionId)
        {
            Execute(userId, NewRequest("collections/" + collectionId, Method.DELETE));
        }

        public void RenameCollection(string userId, string collectionId, string name)
        {
            // The anonymous object becomes the body, with a single "name" member.
            Execute(userId, NewRequest($"collections/{collectionId}/name", Method.PUT, new { name }));
        }
    }
}
