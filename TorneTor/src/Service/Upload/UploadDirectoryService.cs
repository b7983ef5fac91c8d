/*
 * Base class for upload services that create folders on the server for registry entries.
 * UploadFolder asks CreateFolder to create the folder under the parent's backend folder, or at the
 * collection's top level when there is no parent folder, and then marks the entry as uploaded,
 * renamed and moved. When the server reports that the name already exists, the matching server
 * folder is looked up by name. Its id is adopted, or it is merged with the local entry, or the
 * error is rethrown. If no match can be found, the local entry gets a free numbered name and the
 * exception is rethrown so the registry queue retries. Subclasses share registryPersistence,
 * fileSystemResource and foldersRestClient.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Resource;
using TorneTor.Utils;
using log4net;
using System.Linq;

namespace TorneTor.Service.Upload
{
    public abstract class UploadDirectoryService
    {
        protected readonly RegistryPersistence registryPersistence;
        protected readonly FileSystemResource fileSystemResource;
        private readonly DbExecutor dbExecutor;

        private ILog logger = LogManager.GetLogger(typeof(UploadDirectoryService));
        protected readonly IFoldersRestClient foldersRestClient;

        public UploadDirectoryService(IFoldersRestClient foldersRestClient, RegistryPersistence registryPersistence, FileSystemResource fileSystemResource, DbExecutor dbExecutor)
        {
            this.foldersRestClient = foldersRestClient;
            this.registryPersistence = registryPersistence;
            this.fileSystemResource = fileSystemResource;
            this.dbExecutor = dbExecutor;
        }

        protected FolderCreationResponse CreateFolder(RegistryEntry entry, RegistryEntry parent)
        {
            return foldersRestClient.CreateFolder(entry.UserId, entry.FileName, entry.CollectionId, GetParentFolderId(parent));
        }

        /// <summary>
        /// Returns null when there is no parent or the parent is not a folder, for example a
        /// collection root. A null parent id means the folder is created at the top level of the
        /// collection.
        /// </summary>
        protected static string GetParentFolderId(RegistryEntry parent)
        {
            if(parent == null || !parent.FileType.IsFolder())
            {
                return null;
            }

            return parent.BackendId;
        }

        protected void UploadFolder(RegistryEntry entry)
        {
            UploadFolder(entry, registryPersistence.LoadById(entry.ParentId));
        }

        /// <summary>
        /// Control reaches the three Mark calls on success and after the permission and
        /// already-exists catches that do not rethrow. Each thrown path skips them, so the entry
        /// stays pending and is processed again later.
        /// </summary>
        protected void UploadFolder(RegistryEntry entry, RegistryEntry parentEntry)
        {
            try
            {
                var response = CreateFolder(entry, parentEntry);
                entry.BackendId = response.Id;
            }
            catch (ForbiddenException e) when (e.IsPermissionRelated())
            {
                logger.WarnFormat("Folder {0} cannot be created at the current location. The active user lacks the required permissions.", Obfuscator.Path(entry.FilePath));
                registryPersistence.UpdateStatus(entry.EntityId, RegistryStatus.OK, RegistryStatus.PermissionDenied);
            }
            catch (FolderAlreadyExistsException)
            {
                logger.DebugFormat("Folder {0} already exists on server. Using its Id.", entry.BackendId);
                var existingFolder = GetExistingFolder(entry, parentEntry);

                if (existingFolder != null)
                {
                    // A registry entry already linked to this server folder decides between simply
                    // adopting the id and merging.
                    var existingEntry = registryPersistence.LoadByBackendId(existingFolder.Id).FirstOrDefault();

                    if (existingEntry == null)
                    {
                        entry.BackendId = existingFolder.Id;
                    }
                    else
                    {
                        if (existingEntry.FileName != existingFolder.Name)
                        {
                            // The server folder is already synced under another local name, so the
                            // new local entry is merged into it instead of getting a second link
                            // to the same id.
                            fileSystemResource.MergeFolder(existingEntry, entry);
                        }
                        else if (existingEntry.BackendId != existingFolder.Id)
                        {
                            logger.ErrorFormat("Invalid folder state: Got a new folder with the same name ('{0}') as synced folder '{1}'.", Obfuscator.Path(entry.FileName),existingEntry.Id);
                            // A bare throw rethrows the original FolderAlreadyExistsException with
                            // its stack trace.
                            throw;
                        }
                    }

                } else
                {
                    // server did not give us the folder or we could not find it, we must choose another folder name
                    logger.ErrorFormat("Folder has been rejected as a folder with the same name '{0}' exists in collection '{1}', but we cannot find it.", Obfuscator.Path(entry.FileName), entry.CollectionId);
                    ResolveBackendFolderNameConflict(entry);
                    throw; // we let the error handling function of registry queue reprocess the registry entry
                }
            }

            registryPersistence.MarkAsUploaded(entry.EntityId, entry.BackendId, 0L);
            registryPersistence.MarkAsRenamed(entry.EntityId, entry.FileName, 0L);
            registryPersistence.MarkAsMoved(entry.Id, entry.ParentId);
        }

        /// <summary>
        /// Picks the next free "name (n)" among the entry's siblings in the registry. "Docs" starts
        /// at suffix 1, so the first try is "Docs (2)". "Docs (3)" matches the pattern, and cutting
        /// at the group index minus 2 removes " (", leaving "Docs" with suffix 3, so the first try
        /// is "Docs (4)". A number too large for int makes int.Parse throw.
        /// </summary>
        private void ResolveBackendFolderNameConflict(RegistryEntry entry)
        {
            var filename = entry.FileName;
            var fileNumberSuffix = 1;

            if (System.Text.RegularExpressions.Regex.IsMatch(filename, @"^.+ \(([0-9]+)\)$"))
            {
                var match = System.Text.RegularExpressions.Regex.Match(filename, @"^.+ \(([0-9]+)\)$");
                fileNumberSuffix = int.Parse(match.Groups[1].Value);
                filename = filename.Substring(0, match.Groups[1].Index - 2);
            }

            // The search for a free name and the rename run in one transaction, so no other
            // registry change can take the chosen name in between. Children are moved from the old
            // path to the new one.
            dbExecutor.Transactional(() =>
            {
                var newEntryName = filename + " (" + (++fileNumberSuffix).ToString() + ")";
                while (registryPersistence.LoadByNameAndParentId(newEntryName, entry.ParentId).Any())
                {
                    newEntryName = filename + " (" + (++fileNumberSuffix).ToString() + ")";
                }

                var originalFilePath = entry.FilePath;

                entry.Rename(newEntryName);
                this.registryPersistence.UpdateEntry(entry);
                this.registryPersistence.MoveChildren(originalFilePath, entry.FilePath);
            });
        }

        /// <summary>
        /// Lists the folders under the parent folder, or the collection's top level when there is
        /// no parent id or it is "none". It returns the first folder whose name matches the entry's
        /// name, ignoring case, or null when the list is missing or nothing matches.
        /// </summary>
        protected Folder GetExistingFolder(RegistryEntry entry, RegistryEntry parentEntry)
        {
            var parentFolderId = GetParentFolderId(parentEntry);
            FoldersResponse folders = null;
            if (parentFolderId != null && parentFolderId != "none")
            {
                folders = foldersRestClient.GetFolders(entry.UserId, parentFolderId: parentFolderId);
            }
            else
            {
                folders = foldersRestClient.GetFolders(entry.UserId, entry.CollectionId, "none");
            }

            return folders.Folders?.Find(folder => string.Equals(folder.Name, entry.FileName, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
