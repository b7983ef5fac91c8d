/*
 * Runs document searches either against the server or against the local registry database and
 * returns them as pages of DocumentSearchResult. Search uses the server only when asked to and
 * when the backend is reachable; a server failure yields an empty page rather than a local result.
 * Server hits are matched to local registry entries by backend id to set the overlay icon and
 * ExistsLocally. Their display paths are computed lazily through a per-search PathResolver that
 * caches parent entries. Each source maps the requested order to its own sort form, and a scope
 * entry narrows the query to a folder, a collection or a path prefix.
 */
using TorneTor.Model.Document;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Service;
using TorneTor.Utils;
using log4net;
using Ninject;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorneTor.Resource
{
    public class SearchResource
    {
        private readonly IDocumentsRestClient documentsRestClient;

        private readonly RegistryPersistence registryPersistence;

        private readonly SettingsResource settingsResource;

        private readonly ConnectivityTracker connectivityTracker;

        private readonly CloudViewDocumentResolver documentResolver;

        private ILog logger = LogManager.GetLogger(typeof(SearchResource));

        [Inject]
        public SearchResource(IDocumentsRestClient documentsRestClient, RegistryPersistence registryPersistence, SettingsResource settingsResource, ConnectivityTracker connectivityTracker, CloudViewDocumentResolver documentResolver)
        {
            this.documentsRestClient = documentsRestClient;
            this.registryPersistence = registryPersistence;
            this.settingsResource = settingsResource;
            this.connectivityTracker = connectivityTracker;
            this.documentResolver = documentResolver;
        }

        public DocumentSearchResults<DocumentSearchResult> Search(string userId, string query, RegistryEntry scope, int offset, int rows, DocumentSearchOrder order, bool includeServerResults = false)
        {
            if (includeServerResults && connectivityTracker.IsConnectedToBackend)
            {
                try
                {
                    return GetSearchResultsFromServer(userId, query, scope, offset, rows, order);
                }
                catch (Exception ex)
                {
                    logger.Error("An error occured while performing server search", ex);
                    // Hits keeps its default and Documents is empty, so callers get an empty page
                    // instead of the exception or any local results.
                    return new DocumentSearchResults<DocumentSearchResult>
                    {
                        Documents = new List<DocumentSearchResult>()
                    };
                }
            }

            // The local search uses the scope's FilePath as a prefix; a null scope gives a null
            // prefix.
            return GetSearchResultsFromDb(userId, query, scope?.FilePath, offset, rows, order);
        }

        private DocumentSearchResults<DocumentSearchResult> GetSearchResultsFromServer(string userId, string query, RegistryEntry scope, int offset, int rows, DocumentSearchOrder order)
        {
            DocumentSearchRequest request = new DocumentSearchRequest
            {
                Query = new DocumentSearchQuery
                {
                    Text = query
                },
                Offset = offset,
                Rows = rows,
                Sort = GetServerSortOrder(order),
                Filter = new DocumentSearchFilter()
            };

            // Only folder and collection scopes add a filter, and folders include their subfolders
            // through Deep. A scope of any other type, or one with no backend id, adds no filter.
            if (scope?.BackendId != null)
            {
                if (scope.FileType == RegistryType.FOLDER)
                {
                    request.Filter.Folders = new DocumentSearchFolder
                    {
                        Ids = new List<string> { scope.BackendId },
                        Deep = true
                    };
                }
                else if (scope.FileType == RegistryType.COLLECTION)
                {
                    request.Filter.Collections = new List<string> { scope.BackendId };
                }
            }

            var searchResult = documentsRestClient.Search<DocumentFullMetadata>(userId, request);

            // A null document list from the server becomes an empty page with default Hits.
            if (searchResult.Documents == null)
            {
                return new DocumentSearchResults<DocumentSearchResult>
                {
                    Documents = new List<DocumentSearchResult>()
                };
            }

            // One resolver serves every hit of this search, so parent entries loaded for one hit's
            // path are reused for the others.
            var pathResolver = new PathResolver(registryPersistence);
            string scopePath = GetScopePath(scope);

            return new DocumentSearchResults<DocumentSearchResult>
            {
                Hits = searchResult.Hits,
                Documents = searchResult.Documents.Select(d => CreateServerSearchResult(userId, d, pathResolver, scopePath)).ToList()
            };
        }

        private DocumentSearchResult CreateServerSearchResult(string userId, DocumentFullMetadata d, PathResolver pathResolver, string scopePath) {

            // Local entries are looked up by the server document id. The first one supplies the
            // overlay icon, and no entry means DEFAULT.
            var documentEntries = registryPersistence.LoadByBackendId(d.Id);

            // Paths is a Lazy, so registry lookups and cloud entry creation run only when a caller
            // reads Paths.Value. ExistsLocally groups as: local entries exist, OR (cloud view is
            // on AND the document is in a folder or collection).
            return new DocumentSearchResult
            {
                Filename = d.Filename,
                VersionDate = d.VersionDate,
                Id = d.Id,
                Version = d.Version,
                Paths = new Lazy<List<string>>(() => ResolvePathsForServerDocuments(userId, pathResolver, scopePath, d)),
                IconOverlayStatus = documentEntries.FirstOrDefault()?.IconOverlayStatus ?? IconStatus.DEFAULT,
                ExistsLocally = documentEntries.Any() || settingsResource.UseCloudView && IsInFolderOrCollection(d)
            };
        }

        private static bool IsInFolderOrCollection(DocumentFullMetadata document)
        {
            // Null folder or collection lists count as empty, and only the Visible collections are
            // considered.
            return (document.Folders?.Any() ?? false) || (document.Collections?.Visible?.Any() ?? false);
        }

        private List<string> ResolvePathsForServerDocuments(string userId, PathResolver pathResolver, string scopePath, DocumentFullMetadata document)
        {
            // Documents outside every folder and visible collection get no paths, and no cloud
            // entries are requested for them.
            if (!IsInFolderOrCollection(document))
            {
                return new List<string>();
            }

            // Each entry returned by GetOrCreateCloudDocumentEntries becomes one path, and a path
            // inside the search scope is then moved to the front.
            List<string> paths = pathResolver.GetPaths(documentResolver.GetOrCreateCloudDocumentEntries(userId, document));

            return SortScopePathToBeginning(paths, scopePath);
        }

        private static string GetScopePath(RegistryEntry scope)
        {
            if (scope == null)
            {
                return null;
            }

            // The path is lowercased so SortScopePathToBeginning can compare it against lowercased
            // result paths.
            return DataPathUtils.GetVFSPath(scope).ToLower();
        }

        private static List<string> SortScopePathToBeginning(List<string> paths, string scopePath)
        {
            // Null input, or a list of zero or one path, is returned as is because there is
            // nothing to reorder.
            if (paths == null || scopePath == null || paths.Count <= 1)
            {
                return paths;
            }

            // Example: paths ["Work/a.pdf", "Team/a.pdf"] with scope path "team" give
            // ["Team/a.pdf", "Work/a.pdf"]. Only the first path in scope moves, and the rest keep
            // their order.
            string pathInScope = paths.FirstOrDefault(p => p.ToLower().StartsWith(scopePath));
            if (pathInScope == null)
            {
                return paths;
            }

            var sorted = new List<string>(paths.Count) { pathInScope };
            // Every path equal to the chosen one is excluded here, so the chosen string appears
            // only once in the result.
            sorted.AddRange(paths.Where(p => p != pathInScope));

            return sorted;
        }

        /// <summary>
        /// Maps the order to the server's sort field and direction. Any unlisted value returns
        /// null, which leaves the request's Sort null.
        /// </summary>
        private static DocumentSortOrder GetServerSortOrder(DocumentSearchOrder order)
        {
            switch (order)
            {
                case DocumentSearchOrder.A_TO_Z:
                    return new DocumentSortOrder { Field = "filename", Order = "asc" };
                case DocumentSearchOrder.Z_TO_A:
                    return new DocumentSortOrder { Field = "filename", Order = "desc" };
                case DocumentSearchOrder.OLDEST_FIRST:
                    return new DocumentSortOrder { Field = "version-date", Order = "asc" };
                case DocumentSearchOrder.NEWEST_FIRST:
                    return new DocumentSortOrder { Field = "version-date", Order = "desc" };
            }
            return null;
        }

        private DocumentSearchResults<DocumentSearchResult> GetSearchResultsFromDb(string userId, string query, string prefix, int offset, int rows, DocumentSearchOrder order)
        {
            // A fresh resolver is created for each call, so its parent cache lasts only as long as
            // this page's lazy path lookups.
            PathResolver pathResolver = new PathResolver(registryPersistence);

            var offlineOrder = GetOfflineSortOrder(order);

            // Each registry row becomes a result with ExistsLocally set to true and a single
            // lazily built path.
            List<DocumentSearchResult> documents = registryPersistence.Search(userId, query, prefix, offset, rows, offlineOrder.Item1, offlineOrder.Item2)
                .Select(e => new DocumentSearchResult
                {
                    Filename = e.FileName,
                    VersionDate = e.VersionDate,
                    Id = e.BackendId,
                    Paths = new Lazy<List<string>>(() => new List<string> { pathResolver.GetPath(e) }),
                    Version = e.Version,
                    ExistsLocally = true,
                    IconOverlayStatus = e.IconOverlayStatus,
                })
                .ToList();

            // A second count query runs only when the page may not hold all matches. With offset 0
            // and rows 20, seven results give Hits 7 directly, while 20 results, or any offset
            // above 0, call SearchCount.
            return new DocumentSearchResults<DocumentSearchResult>
            {
                Hits = (offset > 0) || documents.Count == rows ? registryPersistence.SearchCount(userId, query, prefix) : documents.Count,
                Documents = documents
            };
        }

        /// <summary>
        /// Returns an ORDER BY column expression and a direction. COLLATE NOCASE sorts file names
        /// regardless of case, and A_TO_Z or any unlisted value falls to the ascending name sort.
        /// </summary>
        private static Tuple<string, string> GetOfflineSortOrder(DocumentSearchOrder order)
        {
            switch (order)
            {
                case DocumentSearchOrder.Z_TO_A:
                    return new Tuple<string, string>("FileName COLLATE NOCASE", "DESC");
                case DocumentSearchOrder.OLDEST_FIRST:
                    return new Tuple<string, string>("VersionDate", "ASC");
                case DocumentSearchOrder.NEWEST_FIRST:
                    return new Tuple<string, string>("VersionDate", "DESC");
                default:
                    return new Tuple<string, string>("FileName COLLATE NOCASE", "ASC");
            }
        }

        /// <summary>
        /// Builds display paths by walking up registry parents, caching each loaded parent under
        /// its id for the lifetime of the resolver.
        /// </summary>
        private class PathResolver
        {
            private readonly RegistryPersistence registryPersistence;

            private readonly ConcurrentDictionary<string, RegistryEntry> cache = new ConcurrentDictionary<string, RegistryEntry>();

            public PathResolver(RegistryPersistence registryPersistence)
            {
                this.registryPersistence = registryPersistence;
            }

            public List<string> GetPaths(string backendId)
            {
                return GetPaths(registryPersistence.LoadByBackendId(backendId, RegistryType.FILE));
            }

            public List<string> GetPaths(IEnumerable<RegistryEntry> entries)
            {
                var paths = new List<string>();

                foreach (RegistryEntry entry in entries)
                {
                    paths.Add(GetPath(entry));
                }

                return paths;
            }

            /// <summary>
            /// Walks from the entry up through its parents, adding each DisplayName to the front,
            /// then joins the names with the platform separator. Example: report.pdf under Docs
            /// under Root gives Root\Docs\report.pdf on Windows before GetVfsPath is applied.
            /// </summary>
            public string GetPath(RegistryEntry entry)
            {

                LinkedList<string> path = new LinkedList<string>();

                path.AddFirst(entry.DisplayName);

                for (RegistryEntry parent = GetParent(entry); parent != null; parent = GetParent(parent))
                {
                    path.AddFirst(parent.DisplayName);
                }

                return DataPathUtils.GetVfsPath(String.Join(Path.DirectorySeparatorChar.ToString(), path));
            }

            /// <summary>
            /// A null ParentId ends the walk. Otherwise the parent comes from the cache or from
            /// LoadById, and a null load result also ends the walk.
            /// </summary>
            private RegistryEntry GetParent(RegistryEntry entry)
            {
                if (entry.ParentId == null)
                {
                    return null;
                }

                return cache.GetOrAdd(entry.ParentId, registryPersistence.LoadById);
            }
        }
    }
}
