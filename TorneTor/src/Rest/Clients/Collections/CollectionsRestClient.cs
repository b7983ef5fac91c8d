/*
 * Wraps the endpoints for the set of collections a user sees: listing them in full or by id,
 * listing only their ids, and creating one. Each method builds a request on "collections" or a
 * path below it and adds query or body values. It then hands the request with the user id to the
 * inherited Execute for a typed result.
 */
using System.Collections.Generic;
using TorneTor.Resource;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Model;
using Ninject;
using RestSharp;

namespace TorneTor.Rest.Clients.Collections
{
    public interface ICollectionsRestClient
    {
        /// <summary>
        /// Every collection the user sees, including those not joined yet (NeedToOptIn).
        /// </summary>
        CollectionsResults GetCollections(string userId);

        /// <summary>
        /// The collections of the given ids the user sees; without
        /// <paramref name="includeNotJoined"/> only owned and joined ones.
        /// </summary>
        CollectionsResults GetCollections(string userId, IEnumerable<string> ids, bool includeNotJoined);

        IEnumerable<string> GetCollectionIds(string userId, bool includeNotJoined);

        IdResponse CreateCollection(string userId, string name);
    }

    public class CollectionsRestClient : AuthenticatedRestClient, ICollectionsRestClient
    {
        [Inject]
        public CollectionsRestClient(IOAuthInfoProvider oAuthInfoProvider, SettingsResource settingsResource) : base(oAuthInfoProvider, settingsResource)
        {
        }

        public CollectionsResults GetCollections(string userId)
        {
            // No query parameters are added, so the server's default listing applies, which the
            // interface describes as including collections not yet joined.
            return Execute<CollectionsResults>(userId, NewRequest("collections", Method.GET));
        }

        public CollectionsResults GetCollections(string userId, IEnumerable<string> ids, bool includeNotJoined)
        {
            var request = NewRequest("collections", Method.GET);
            AddQuery(request, "ids", ids);
            AddQuery(request, "includeNotJoined", includeNotJoined);
            return Execute<CollectionsResults>(userId, request);
        }

        public IEnumerable<string> GetCollectionIds(string userId, bool includeNotJoined)
        {
            var request = NewRequest("collections/ids", Method.GET);
            AddQuery(request, "includeNotJoined", includeNotJoined);
            // The ids are read as a List<string> and returned as the IEnumerable the interface
            // asks for.
            return Execute<List<string>>(userId, request);
        }

        public IdResponse CreateCollection(string userId, string name)
        {
            // The new collection's name goes in the body; the response carries the id the server
            // gave it.
            return Execute<IdResponse>(userId, NewRequest("collections", Method.POST, new { name }));
        }
    }
}
