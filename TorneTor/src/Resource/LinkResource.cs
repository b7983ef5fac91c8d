/*
 * Reads, creates, updates and deletes share links for documents, collections and folders through
 * the REST clients. It also keeps the local registry's NORMAL/SHARED status for collections and
 * folders in line with the server's Shared flag. Each lookup first fetches the item to find its
 * link id, then loads the link through GetLink, which turns a not-found reply into null. Creating
 * a collection or folder link marks it shared afterwards, while deleting one re-reads the item and
 * copies its current Shared flag into the registry.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.Link;
using TorneTor.Rest.Exceptions;
using log4net;
using Ninject;

namespace TorneTor.Resource
{
    public class LinkResource
    {
        private readonly IDocumentRestClient documentRestClient;

        private readonly ILinkRestClient linkRestClient;

        private readonly ILinksRestClient linksRestClient;

        private readonly ICollectionRestClient collectionRestClient;

        private readonly IFolderRestClient folderRestClient;

        private readonly RegistryPersistence registryPersistence;

        [Inject]
        public LinkResource(ILinksRestClient linksRestClient, ILinkRestClient linkRestClient, IDocumentRestClient documentRestClient, ICollectionRestClient collectionRestClient, IFolderRestClient folderRestClient, RegistryPersistence registryPersistence)
        {
            this.linksRestClient = linksRestClient;
            this.linkRestClient = linkRestClient;
            this.documentRestClient = documentRestClient;
            this.collectionRestClient = collectionRestClient;
            this.folderRestClient = folderRestClient;
            this.registryPersistence = registryPersistence;
        }

        public Link GetLinkForDocument(string userId, string documentId)
        {
            // A missing document, or one with no link, gives null here rather than an exception; a
            // link id whose link no longer exists also gives null through GetLink.
            DocumentLinkMetadata document = documentRestClient.GetDocumentMetadata<DocumentLinkMetadata>(userId, documentId, default(long?));

            if (document == null || document.Link == null)
            {
                return null;
            }

            return GetLink(userId, document.Link);
        }

        public Link GetLinkForCollection(string userId, string collectionId)
        {
            Collection collection = collectionRestClient.GetCollection(userId, collectionId);

            // The registry status is synced from the fetched Shared flag before the link check, so
            // it is updated even when the collection has no link.
            UpdateSharingStatus(collectionId, collection.Shared);

            if (collection.Link == null)
            {
                return null;
            }

            return GetLink(userId, collection.Link);
        }

        public Link GetLinkForFolder(string userId, string folderId)
        {
            // The SHARED optional field is requested on top of the defaults so that folder.Shared
            // is filled for the status sync below.
            Folder folder = folderRestClient.GetFolder(userId, folderId, FolderFields.GetDefaultWith(FolderOptionalFields.SHARED));

            UpdateSharingStatus(folderId, folder.Shared);

            if (folder.Link == null)
            {
                return null;
            }

            return GetLink(userId, folder.Link);
        }

        /// <summary>
        /// The flag only picks the argument order: NORMAL then SHARED when shared is true, SHARED
        /// then NORMAL when it is false.
        /// </summary>
        private void UpdateSharingStatus(string backendId, bool shared)
        {
            if (shared)
            {
                registryPersistence.UpdateStatusByBackendId(backendId, RegistryStatus.NORMAL, RegistryStatus.SHARED);
            }
            else
            {
                registryPersistence.UpdateStatusByBackendId(backendId, RegistryStatus.SHARED, RegistryStatus.NORMAL);
            }
        }

        public Link CreateDocumentLink(string userId, string documentId, LinkAccessControl linkAccessControl)
        {
            // Document links leave the registry status untouched, unlike the collection and folder
            // variants below.
            LinkCreationResponse response = linksRestClient.CreateDocumentLink(userId, documentId, linkAccessControl);
            return GetLink(userId, response.Id);
        }

        public Link CreateCollectionLink(string userId, string collectionId, LinkAccessControl linkAccessControl)
        {
            LinkCreationResponse response = linksRestClient.CreateCollectionLink(userId, collectionId, linkAccessControl);
            // The link is loaded before the status change, so an exception from GetLink other than
            // not-found leaves the registry status unchanged.
            var link = GetLink(userId, response.Id);

            UpdateSharingStatus(collectionId, true);

            return link;
        }

        public Link CreateFolderLink(string userId, string folderId, LinkAccessControl linkAccessControl)
        {
            LinkCreationResponse response = linksRestClient.CreateFolderLink(userId, folderId, linkAccessControl);
            var link = GetLink(userId, response.Id);

            UpdateSharingStatus(folderId, true);

            return link;
        }

        /// <summary>
        /// Only NotFoundException becomes null; any other exception from the link client reaches
        /// the caller.
        /// </summary>
        private Link GetLink(string userId, string id)
        {
            try
            {
                return linkRestClient.GetLink(userId, id);
            }
            catch (NotFoundException)
            {
                return null;
            }
        }

        public void DeleteDocumentLink(string userId, string id)
        {
            linkRestClient.DeleteLink(userId, id);
        }

        public void DeleteCollectionLink(string userId, string linkId, string collectionId)
        {
            // The link is deleted first; an exception here propagates and skips the status
            // refresh.
            linkRestClient.DeleteLink(userId, linkId);

            // Every exception from re-reading the collection or writing the status is swallowed,
            // so a failed refresh does not surface after the delete has already succeeded.
            try
            {
                Collection collection = collectionRestClient.GetCollection(userId, collectionId);
                UpdateSharingStatus(collectionId, collection.Shared);
            }
            catch
            {
                // ignored
            }
        }

        public void DeleteFolderLink(string userId, string linkId, string folderId)
        {
            linkRestClient.DeleteLink(userId, linkId);

            try
            {
                // This is the same refresh as for collections: the folder's current Shared flag is
                // copied into the registry, and failures are ignored.
                Folder folder = folderRestClient.GetFolder(userId, folderId, FolderFields.GetDefaultWith(FolderOptionalFields.SHARED));
                UpdateSharingStatus(folderId, folder.Shared);
            }
            catch
            {
                // ignored
            }
        }

        public void UpdateLink(string userId, string id, LinkAccessControl linkAccessControl)
        {
            linkRestClient.UpdateLink(userId, id, linkAccessControl);
        }
    }
}
