/*
 * Share-link calls on the authenticated REST client, with one class serving two interfaces. The
 * per-link interface reads, changes or deletes a link by its id. The creation interface posts
 * access control to a document, collection or folder and gets back the new link's id. Each call
 * takes the user id that selects the token.
 */
using TorneTor.Resource;
using TorneTor.Rest.Clients.OAuth;
using Ninject;
using RestSharp;

namespace TorneTor.Rest.Clients.Link
{
    public interface ILinkRestClient
    {
        Link GetLink(string userId, string linkId);

        void DeleteLink(string userId, string linkId);

        void UpdateLink(string userId, string linkId, LinkAccessControl accessControl);
    }

    /// <summary>
    /// Creating a link that breaks the tenant's link rules gives a ForbiddenException with code
    /// 322 whose data is a LinkSettingsErrorResponse.
    /// </summary>
    public interface ILinksRestClient
    {
        LinkCreationResponse CreateDocumentLink(string userId, string documentId, LinkAccessControl accessControl);

        LinkCreationResponse CreateCollectionLink(string userId, string collectionId, LinkAccessControl accessControl);

        LinkCreationResponse CreateFolderLink(string userId, string folderId, LinkAccessControl accessControl);
    }

    public class LinkRestClient : AuthenticatedRestClient, ILinkRestClient, ILinksRestClient
    {
        [Inject]
        public LinkRestClient(IOAuthInfoProvider oAuthInfoProvider, SettingsResource settingsResource) : base(oAuthInfoProvider, settingsResource)
        {
        }

        public Link GetLink(string userId, string linkId)
        {
            return Execute<Link>(userId, NewRequest("links/" + linkId, Method.GET));
        }

        public void DeleteLink(string userId, string linkId)
        {
            Execute(userId, NewRequest("links/" + linkId, Method.DELETE));
        }

        public void UpdateLink(string userId, string linkId, LinkAccessControl accessControl)
        {
            // The whole LinkAccessControl goes as the body, so fields left unset are sent as well;
            // a null Password means the link has no password.
            Execute(userId, NewRequest("links/" + linkId, Method.PUT, accessControl));
        }

        public LinkCreationResponse CreateDocumentLink(string userId, string documentId, LinkAccessControl accessControl)
        {
            return Execute<LinkCreationResponse>(userId, NewRequest($"documents/{documentId}/links", Method.POST, accessControl));
        }

        public LinkCreationResponse CreateCollectionLink(string userId, string collectionId, LinkAccessControl accessControl)
        {
            return Execute<LinkCreationResponse>(userId, NewRequest($"collections/{collectionId}/links", Method.POST, accessControl));
        }

        public LinkCreationResponse CreateFolderLink(string userId, string folderId, LinkAccessControl accessControl)
        {
            // For folderId "f1" this posts accessControl to folders/f1/links. The answer carries
            // only the new link's id, so GetLink is needed to read its URL.
            return Execute<LinkCreationResponse>(userId, NewRequest($"folders/{folderId}/links", Method.POST, accessControl));
        }
    }
}
