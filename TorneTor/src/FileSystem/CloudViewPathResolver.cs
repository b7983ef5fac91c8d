/*
 * Resolves a local path to a registry entry, creating the entry from cloud REST data when the
 * registry has no record of the path. ResolvePath and HasChildren both go through
 * CreateOrGetElement. It checks the registry first. On a miss, it walks up to the nearest stored
 * ancestor, fills in the missing collection or top-level shared folder and any intermediate
 * folders, and then looks up the element itself. The third path segment names a collection or
 * shared folder under the tenant entry, and deeper segments are folder and document names. Folder
 * and document entries are written inside DbExecutor transactions.
 */
using log4net;
using Ninject;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.CommunicationService.Model;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Model.Registry;
using TorneTor.FileSystem.Local;
using TorneTor.FileSystem.Util;
using TorneTor.Utils;
using System.Data.SQLite;

namespace TorneTor.FileSystem
{
    public class CloudViewPathResolver
    {
        private readonly Rest.Clients.Documents.DocumentsRestClient documentsRestClient;
        private readonly Rest.Clients.Folders.FoldersRestClient foldersRestClient;
        private readonly Rest.Clients.Collections.CollectionsRestClient collectionsRestCLient;
        private readonly Rest.Clients.Collections.CollectionRestClient collectionRestClient;
        private readonly Persistence.Registry.RegistryPersistence registryPersistence;
        private readonly DbExecutor dbExecutor;

        [Inject]
        public CloudViewPathResolver(
            Rest.Clients.Documents.DocumentsRestClient documentsRestClient,
            Rest.Clients.Folders.FoldersRestClient foldersRestClient,
            Rest.Clients.Collections.CollectionsRestClient collectionsRestCLient, 
            Rest.Clients.Collections.CollectionRestClient collectionRestClient,
            Persistence.Registry.RegistryPersistence registryPersistence,
            DbExecutor dbExecutor)
        {
            this.documentsRestClient = documentsRestClient;
            this.foldersRestClient = foldersRestClient;
            this.collectionsRestCLient = collectionsRestCLient;
            this.collectionRestClient = collectionRestClient;
            this.registryPersistence = registryPersistence;
            this.dbExecutor = dbExecutor;
        }

        /// <summary>
        /// Returns null when no entry can be found or created for the path. This includes the case
        /// where a matching cloud item is tied to an entry with a pending local change.
        /// </summary>
        public IFileSystemElement ResolvePath(string path)
        {
            var entry = CreateOrGetElement(path);

            if (entry == null)
            {
                return null;
            }

            return FileSystemElementConverter.ToFileSystemElement(entry, false);
        }

        /// <summary>
        /// The registry is consulted first, so a path it already knows costs no REST calls. On a
        /// miss, the parent chain is stored before the element is looked up, so
        /// FindAndCreateElement always receives a non-null parent entry.
        /// </summary>
        private RegistryEntry CreateOrGetElement(string path)
        {
            var entry = registryPersistence.LoadByFilePath(path);
            if (entry != null)
            {
                return entry;
            }

            var parentEntry = EnsureParentEntriesExist(path);
            if (parentEntry == null)
            {
                return null;
            }

            return FindAndCreateElement(parentEntry, path);
        }

        public bool HasChildren(string path)
        {
            // Resolving the path may itself create registry entries as a side effect. A path that
            // cannot be resolved counts as having no children.
            var parentEntry = CreateOrGetElement(path);
            if (parentEntry == null)
            {
                return false;
            }

            // Entries that are not folders pass the "none" marker, the same marker GetFolderId
            // uses to mean "outside any folder". Limit 1 is enough because only the Hits count is
            // read.
            var backendId = parentEntry.FileType == RegistryType.FOLDER ? parentEntry.BackendId : "none";
			var documents = documentsRestClient.Get<DocumentBasicMetadata>(parentEntry.UserId, parentEntry.CollectionId, backendId: backendId, limit: 1);
            var isNotEmpty = documents.Hits > 0;
            if (isNotEmpty)
            {
                return true;
            }

            // With no documents, a folder has children only if its own record reports subfolders.
            // The HasSubfolders field has to be requested explicitly in the fields list.
            if (parentEntry.FileType == RegistryType.FOLDER && parentEntry.BackendId != null)
            {
                var folders = foldersRestClient.GetFolders(parentEntry.UserId, backendId: parentEntry.BackendId, fields: FolderFields.GetDefaultWith(FolderOptionalFields.HasSubfolders)).Folders;
                return folders?.FirstOrDefault()?.HasSubfolders == true;
            }

            if (parentEntry.FileType == RegistryType.COLLECTION && parentEntry.CollectionId != null)
            {
                var collection = collectionRestClient.GetCollection(parentEntry.UserId, parentEntry.CollectionId);
                return collection.HasFolders;
            }

            // Tenant and document entries, and folders or collections without a backend or
            // collection id, report false once no document was found.
            return false;
        }

        /// <summary>
        /// Returns the entry that should become the path's parent, or null if any level is missing
        /// in the cloud. Example: for \T\Coll\A\f.txt with only \T stored, the tenant is the known
        /// ancestor. Coll is then resolved as a collection, or failing that as a top-level shared
        /// folder, and folder A is created below it.
        /// </summary>
        public RegistryEntry EnsureParentEntriesExist(string path)
        {
            var knownAncestor = FindNextKnownAncestor(path);
            if (knownAncestor == null)
            {
                return null;
            }

            if (knownAncestor.FileType == RegistryType.TENANT)
            {
                var parent = FindAndCreateCollection(knownAncestor, path) ?? FindAndCreateSharedFolder(knownAncestor, path);
                if (parent == null)
                {
                    return null;
                }

                return CreateOrLoadParentFolders(parent, path);
            }

            return CreateOrLoadParentFolders(knownAncestor, path);
        }

        /// <summary>
        /// A path without an extension is tried as a folder first, and one with an extension as a
        /// document first. Either way the other kind is the fallback, so dotted folder names and
        /// extensionless documents still resolve.
        /// </summary>
        private RegistryEntry FindAndCreateElement(RegistryEntry parentEntry, string path)
        {
            if (parentEntry.FileType == RegistryType.TENANT)
            {
                return FindAndCreateCollection(parentEntry, path);
            }

            if (string.IsNullOrEmpty(Path.GetExtension(path)))
            {
                return FindAndCreateFolder(parentEntry, path) ?? FindAndCreateDocument(parentEntry, path);
            }

            return FindAndCreateDocument(parentEntry, path) ?? FindAndCreateFolder(parentEntry, path);
        }

        private RegistryEntry CreateOrLoadParentFolders(RegistryEntry knownAncestor, string path)
        {
            // When the ancestor sits in the same directory as the path, no folders are walked. The
            // ancestor is returned only if its change type carries the DELETED flag, otherwise
            // null.
            if (Path.GetDirectoryName(knownAncestor.FilePath) == Path.GetDirectoryName(path))
            {
                return knownAncestor.ChangeType.HasFlag(RegistryChangeType.DELETED) ? knownAncestor : null;
            }

            // Example: path \T\Coll\A\B\f.txt splits into "", T, Coll, A, B, f.txt, so the first
            // three parts give \T\Coll. For an ancestor \T\Coll\A, realPart becomes \A, which is
            // the ancestor's position below the collection.
            var virtualPart = string.Join(Path.DirectorySeparatorChar.ToString(), path.Split(Path.DirectorySeparatorChar).Take(3));
            var realPart = knownAncestor.FilePath.Substring(virtualPart.Length);
            // These are the segments between the ancestor and the path; for the example they are B
            // and f.txt. The loop stops before the last one, because that is the element itself
            // and not a parent.
            var folders = path.Substring(knownAncestor.FilePath.Length).Trim(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
            var entry = knownAncestor;
            for (int i = 0; i < folders.Length - 1; i++)
            {
                var folderPath = Path.Combine(realPart, Path.Combine(folders.Take(i + 1).ToArray()));
                var folderID = knownAncestor.FileType == RegistryType.FOLDER ? knownAncestor.BackendId : null;
                // Each lookup uses the original ancestor's collection and folder id, while
                // folderPath carries the full path below the collection. For the example, the
                // lookup asks for \A\B.
                var folder = foldersRestClient.GetFolders(knownAncestor.UserId, knownAncestor.CollectionId, folderID, path: folderPath, fields: FolderFields.GetDefaultWith(FolderOptionalFields.Path)).Folders?.FirstOrDefault();
                if (folder == null)
                {
                    // A folder missing at any level aborts the chain with null. Entries already
                    // stored for earlier levels remain in the registry.
                    return null;
                }
                entry = CreateOrLoadFolder(entry, folder);
                if (entry == null)
                {
                    return null;
                }
            }
            return entry;
        }

        private RegistryEntry FindAndCreateFolder(RegistryEntry parentEntry, string itemName)
        {
            // The path is trimmed before splitting, so Skip(2) drops the tenant and collection
            // segments. For \T\Coll\A\B this leaves A\B, and a path with no deeper segments yields
            // an empty string and no lookup.
            var remaining = Path.Combine(itemName.Trim(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar).Skip(2).ToArray());
            if (!string.IsNullOrWhiteSpace(remaining))
            {
                var parentId = parentEntry.FileType == RegistryType.FOLDER ? parentEntry.BackendId : null;
                var folder = foldersRestClient.GetFolders(parentEntry.UserId, parentEntry.CollectionId, parentId, path: remaining, fields: FolderFields.GetDefaultWith(FolderOptionalFields.Path)).Folders?.FirstOrDefault();
                if (folder != null)
                {
                    return CreateOrLoadFolder(parentEntry, folder);
                }
            }
            return null;
        }

        private RegistryEntry FindAndCreateCollection(RegistryEntry tenantEntry, string path)
        {
            // Unlike FindAndCreateFolder, this split is not trimmed, so the empty segment before
            // the leading separator counts. Skip(2) on \T\Coll\f.txt therefore lands on Coll.
            var collectionName = path.Split(Path.DirectorySeparatorChar).Skip(2).Take(1).FirstOrDefault();
            if (collectionName == null)
            {
                return null;
            }

            // All of the user's collections are fetched, and the name comparison is left to
            // NameResolverUtils.
            var collection = (collectionsRestCLient.GetCollections(tenantEntry.UserId).Collections
                .FirstOrDefault(c => NameResolverUtils.MatchesCollectionName(c, collectionName)));
            if (collection == null)
            {
                return null;
            }

            return CreateOrLoadCollection(registryPersistence, tenantEntry, collection);
        }

        private RegistryEntry FindAndCreateSharedFolder(RegistryEntry tenantEntry, string path)
        {
            var sharedFolderName = path.Split(Path.DirectorySeparatorChar).Skip(2).Take(1).FirstOrDefault();
            if (sharedFolderName == null)
            {
                return null;
            }

            // The query spans private folders and folders inside collections, taking the first
            // name match. A match that then turns out to belong to a collection makes the method
            // return null, not try another match.
            var sharedFolder = (foldersRestClient.GetFolders(tenantEntry.UserId, includePrivate: true, inCollections: true,
                fields: FolderFields.GetDefaultWith(FolderOptionalFields.Path, FolderOptionalFields.Collection)).Folders ?? new List<Folder>())
                .FirstOrDefault(f => NameResolverUtils.MatchesFolderName(f, sharedFolderName));

            // Only a folder with no collection and a null or empty path, meaning a top-level
            // folder, counts as shared.
            var isSharedFolder = sharedFolder != null && sharedFolder.Collection == null &&
                                 (sharedFolder.Path == null ||
                                  sharedFolder.Path.Any() == false);
            if (!isSharedFolder)
            {
                return null;
            }

            return CreateOrLoadFolder(tenantEntry, sharedFolder);
        }

        /// <summary>
        /// The "none" marker returned for tenant, collection and document parents makes
        /// CreateDocumentSearchRequest search for documents outside any folder.
        /// </summary>
        private static string GetFolderId(RegistryEntry parentEntry)
        {
            if (parentEntry.FileType != RegistryType.FOLDER)
            {
                return "none";
            }
            return parentEntry.BackendId;
        }

        /// <summary>
        /// Three searches run in turn. The first uses the exact local name, the second the name
        /// with any uniquifying change removed, and the third the search term NameResolverUtils
        /// derives. In every search the result must still match the local name.
        /// </summary>
        private RegistryEntry FindAndCreateDocument(RegistryEntry parentEntry, string path)
        {
            var itemName = Path.GetFileName(path);
            var ununiquifiedName = NameResolverUtils.GetUnUniquifiedDocumentName(itemName);
            
            var document = FindDocumentByName(parentEntry, itemName, itemName);

            if (document != null)
            {
                return document;
            }

            if (ununiquifiedName != itemName)
            {
                document = FindDocumentByName(parentEntry, ununiquifiedName, itemName);
                if (document != null)
                {
                    return document;
                }
            }

            return FindUniquifiedDocument(parentEntry, itemName);
        }

        /// <summary>
        /// searchName goes to the server filter, while localName selects among the results. This
        /// lets an un-uniquified search find the document that was shown under a uniquified local
        /// name.
        /// </summary>
        private RegistryEntry FindDocumentByName(RegistryEntry parentEntry, string searchName, string localName)
        {
            var document = LoadDocument(parentEntry.UserId, localName, CreateDocumentSearchRequest(parentEntry.CollectionId, GetFolderId(parentEntry), searchName));
            return document == null ? null : CreateOrLoadDocument(parentEntry, document);
        }


        private RegistryEntry FindUniquifiedDocument(RegistryEntry parentEntry, string itemName)
        {
            var documentName = NameResolverUtils.GetDocumentSearchTerm(itemName);
            var document = LoadDocument(parentEntry.UserId, itemName, CreateDocumentSearchRequest(parentEntry.CollectionId, GetFolderId(parentEntry), documentName));
            return document == null ? null : CreateOrLoadDocument(parentEntry, document);
        }

        /// <summary>
        /// The server search is case-insensitive and may return several candidates. The final pick
        /// is the first whose filename matches itemName, or null if the result list is null or has
        /// no match.
        /// </summary>
        private DocumentSyncMetadata LoadDocument(string userId, string itemName, DocumentSearchRequest request)
        {
            var documents = documentsRestClient.Search<DocumentSyncMetadata>(userId, request).Documents;
            return documents?.FirstOrDefault(d => NameResolverUtils.MatchesFilename(d, itemName));
        }

        private static DocumentSearchRequest CreateDocumentSearchRequest(string collectionId, string folderId, string documentName)
        {
            var searchRequest = new DocumentSearchRequest
            {
                Filter = new DocumentSearchFilter
                {
                    Filenames = new List<string> { documentName }
                }
            };
            // Without a collection id, the search is not limited to a collection.
            if (!string.IsNullOrEmpty(collectionId))
            {
                searchRequest.Filter.Collections = new List<string> { collectionId };
            }

            // The "none" marker becomes the named "not-in-folder" search. Otherwise the filter
            // names the one folder, non-recursively, so documents in subfolders don't match.
            if (folderId == "none")
            {
                searchRequest.Named = new List<DocumentSearchNamed>
                {
                    new DocumentSearchNamed
                    {
                        Name = "not-in-folder",
                        Params = null
                    }
                };
            }
            else
            {
                searchRequest.Filter.Folders = new DocumentSearchFolder
                {
                    Ids = new List<string> { folderId },
                    Deep = false
                };
            }
            // Named is still null when the folder branch ran, so the list is created here before
            // the case-insensitive option is appended.
            if (searchRequest.Named == null)
            {
                searchRequest.Named = new List<DocumentSearchNamed>();
            }

            searchRequest.Named.Add(new DocumentSearchNamed
            {
                Name = "filename-ignore-case",
                Params = null
            });

            return searchRequest;
        }

        private RegistryEntry FindNextKnownAncestor(string fileName)
        {
            // The walk starts at the path's directory, not the path itself. For \T\Coll\A\f.txt it
            // checks \T\Coll\A, then \T\Coll, then \T, and stops at the root separator or null
            // without checking the root.
            string path = Path.GetDirectoryName(fileName);

            while (path != null && path != Path.DirectorySeparatorChar.ToString())
            {
                RegistryEntry entry = registryPersistence.LoadByFilePath(path);
                if (entry != null)
                {
                    return entry;
                }
                path = Path.GetDirectoryName(path);
            }

            return null;
        }

        /// <summary>
        /// The entry is assigned inside the transaction callback, so the lookup and any store or
        /// move happen in one transaction. A null result means the document's entry sits elsewhere
        /// with a pending local change.
        /// </summary>
        private RegistryEntry CreateOrLoadDocument(RegistryEntry parent, DocumentSyncMetadata document)
        {
            RegistryEntry documentEntry = null;
            dbExecutor.Transactional(() =>
            {
                // The document is looked up by backend id within the root branch of the parent's
                // path, so an entry already stored for it is reused rather than duplicated.
                documentEntry = registryPersistence.FindEntryInRootBranchOf(document.Id, parent.FilePath);
                if (documentEntry == null)
                {
                    documentEntry = registryPersistence.StoreNewCloudDocumentEntry(parent, document);
                }
                else if(documentEntry.ParentId != parent.Id)
                {
                    // An entry under another parent with a pending UPLOAD or ADD is not moved, so
                    // a local change is never overwritten by the cloud location. The caller gets
                    // null instead.
                    if (documentEntry.ChangeType.HasFlag(RegistryChangeType.UPLOAD) ||
                        documentEntry.ChangeType.HasFlag(RegistryChangeType.ADD))
                    {
                        documentEntry = null;
                    }
                    else
                    {
                        // Otherwise the existing entry is moved under the new parent, taking the
                        // cloud filename and the parent's collection.
                        RegistryEntryUtils.MoveBelowParent(registryPersistence, documentEntry, parent, document.Filename, parent.CollectionId);
                    }
                }
            });
            return documentEntry;
        }

        private RegistryEntry CreateOrLoadFolder(RegistryEntry parent, Folder folder)
        {
            RegistryEntry folderEntry = null;
            dbExecutor.Transactional(() =>
            {
                // Unlike documents, folders are looked up by backend id across the whole registry,
                // not just the parent's branch.
                folderEntry = registryPersistence.LoadFolderById(folder.Id);
                if (folderEntry == null)
                {
                    folderEntry = RegistryEntryUtils.StoreNewFolderRegistryEntry(registryPersistence, folder, parent);
                }
                else if (folderEntry.ParentId != parent.Id)
                {
                    if (folderEntry.ChangeType.HasFlag(RegistryChangeType.UPLOAD) ||
                        folderEntry.ChangeType.HasFlag(RegistryChangeType.ADD))
                    {
                        folderEntry = null;
                    }
                    else
                    {
                        // The moved folder takes the cloud folder's name and collection, not the
                        // parent's collection.
                        RegistryEntryUtils.MoveBelowParent(registryPersistence, folderEntry, parent, folder.Name, folder.Collection);
                    }
                }
            });

            return folderEntry;
        }

        /// <summary>
        /// The registry instance is passed in rather than read from the field, and no DbExecutor
        /// transaction is used here.
        /// </summary>
        private RegistryEntry CreateOrLoadCollection(RegistryPersistence _registryPersistence, RegistryEntry parent, Collection collection)
        {
            try
            {
                _registryPersistence.LoadTenantForUser(parent.UserId);
                RegistryEntry entry = RegistryEntryUtils.CreateCloudCollectionEntry(parent, collection);
                _registryPersistence.StoreWithUniqueName(entry);
                return entry;
            }
            catch (SQLiteException exception) when (exception.ErrorCode == (int)SQLiteErrorCode.Constraint)
            {
                return _registryPersistence.LoadCollectionById(collection.Id);
            }
        }
    }
}
