/*
 * Finds or creates the registry entries that stand for one remote document under its local
 * parents. Existing DOCUMENT entries for the document's backend id are returned as they are. New
 * entries are built only when there are none and cloud view is on. Then there is one entry under
 * each resolved folder and one under each visible collection that no such folder already covers,
 * all stored in one database transaction.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Utils;
using Ninject;
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Resource
{
    public class CloudViewDocumentResolver
    {
        private readonly MoveTargetResource moveTargetResource;
        private readonly RegistryPersistence registryPersistence;
        private readonly SettingsResource settingsResource;
        private readonly DbExecutor dbExecutor;

        [Inject]
        public CloudViewDocumentResolver(MoveTargetResource moveTargetResource, RegistryPersistence registryPersistence, SettingsResource settingsResource, DbExecutor dbExecutor)
        {
            this.moveTargetResource = moveTargetResource;
            this.registryPersistence = registryPersistence;
            this.settingsResource = settingsResource;
            this.dbExecutor = dbExecutor;
        }

        /// <summary>
        /// Returns the existing entries, newly created ones, or an empty array when there are none
        /// and cloud view is off. A null or empty load result counts as none.
        /// </summary>
        public IEnumerable<RegistryEntry> GetOrCreateCloudDocumentEntries(string userId, DocumentFullMetadata document)
        {
            var entries = registryPersistence.LoadByBackendId(document.Id, RegistryType.DOCUMENT);
            if (entries != null && entries.Any())
            {
                return entries;
            }

            if (settingsResource.UseCloudView)
            {
                // ToList makes the lazy iterator run here. Without it, the folder and collection
                // lookups and the stores would run after Transactional returns, outside the
                // transaction.
                return dbExecutor.Transactional(() => CreateDocumentEntries(userId, document).ToList());
            }
            return new RegistryEntry[0];
        }

        /// <summary>
        /// Nothing is stored until this is enumerated. Example: visible collections {A, B} and one
        /// folder whose resolved parent lies in collection A first yield an entry under that
        /// folder. A is then dropped from the set, and an entry is yielded under collection B, for
        /// two in all.
        /// </summary>
        private IEnumerable<RegistryEntry> CreateDocumentEntries(string userId, DocumentFullMetadata document)
        {
            var collectionIds = new HashSet<string>();
            var visibleCollectionIds = document.Collections?.Visible;
            if (visibleCollectionIds != null && visibleCollectionIds.Any())
            {
                collectionIds.UnionWith(document.Collections.Visible);
            }

            if (document.Folders != null)
            {
                foreach (var folder in document.Folders)
                {
                    var parentFolder = moveTargetResource.GetOrCreateTargetFolderForMove(userId, folder);
                    if (parentFolder != null)
                    {
                        yield return CreateCloudDocumentEntry(parentFolder, document);
                        // The removal after the yield still runs because the caller enumerates to
                        // the end. It keeps a collection already reached through a folder from
                        // getting a second entry.
                        collectionIds.Remove(parentFolder.CollectionId);
                    }
                }
            }

            if (collectionIds.Any())
            {
                // Leftover collections are resolved through the user's tenant entry; with no
                // tenant, they yield nothing.
                var tenant = registryPersistence.LoadTenantForUser(userId);
                if (tenant != null)
                {
                    foreach (var collectionId in collectionIds)
                    {
                        var parentCollection = moveTargetResource.GetOrCreateCollection(collectionId, userId, useCloudView: true, tenantEntry: tenant);
                        if (parentCollection != null)
                        {
                            yield return CreateCloudDocumentEntry(parentCollection, document);
                        }
                    }
                }
            }
        }

        private RegistryEntry CreateCloudDocumentEntry(RegistryEntry parent, DocumentFullMetadata document)
        {
            return RegistryEntryUtils.StoreNewCloudDocumentEntry(registryPersistence, parent, document);
        }
    }
}
