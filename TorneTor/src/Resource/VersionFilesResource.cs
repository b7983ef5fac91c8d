/*
 * Manages version-file registry entries, which are entries of RegistryType.Version kept beside a
 * user's original entry and named from the document's filename, its version and the uploader's
 * full name. DownloadLatestVersionFile and RenameOrCreateVersionFile decide whether to create,
 * rename or reuse these entries, and they report through needsDownload whether the caller must
 * fetch the file contents. RevertLocalChanges reads the server metadata and then either moves a
 * cached version file's data over the original or resets the entries so the caller downloads the
 * file. Each registry change goes through RegistryPersistence and is followed by an ExplorerUtils
 * notification for the affected path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using log4net;
using Ninject;

namespace TorneTor.Resource
{
    public class VersionFilesResource
    {
        private readonly SyncStatusResource syncStatusResource;
        private readonly IUserRestClient userRestClient;
        private readonly IDocumentRestClient documentRestClient;
        private readonly FileUtils fileUtils;
        private ILog logger = LogManager.GetLogger(typeof(VersionFilesResource));
        [Inject]
        public VersionFilesResource(SyncStatusResource syncStatusResource, IUserRestClient userRestClient,
            IDocumentRestClient documentRestClient, FileUtils fileUtils)
        {
            this.syncStatusResource = syncStatusResource;
            this.userRestClient = userRestClient;
            this.documentRestClient = documentRestClient;
            this.fileUtils = fileUtils;
        }

        /// <summary>
        /// Picks one of four cases from the version files registered under the document id,
        /// compared with the server version and the folder of the original entry. It returns the
        /// entity id shared by the document's version files.
        /// </summary>
        public string DownloadLatestVersionFile(RegistryPersistence registryPersistence, IDocumentBasicMetadata documentMetadata,
            RegistryEntry originalRegistry, out bool needsDownload)
        {
            string targetDirectory = Path.GetDirectoryName(originalRegistry.FilePath);
            List<RegistryEntry> versionFiles = registryPersistence.LoadVersionFiles(documentMetadata.Id).ToList();
            // All version files of a document share one entity id, and the id of the first one is
            // reused. A new GUID is used only when the list is empty, even though that argument is
            // built on every call.
            string entityId = versionFiles.Select(f => f.EntityId).DefaultIfEmpty(Guid.NewGuid().ToString()).First();

            // Case order matters here. For example, with server version 3, target folder B and
            // only a version-3 file in folder A, a version-3 entry for B is stored with A's entity
            // id and needsDownload is false.
            if (versionFiles.Any(f => f.Version == documentMetadata.Version && Path.GetDirectoryName(f.FilePath) != targetDirectory))
            {
                CreateAndStoreVersionFileWithEntityId(registryPersistence, documentMetadata, originalRegistry, entityId);
                needsDownload = false;
            }
            else if (versionFiles.Any(f => f.Version != documentMetadata.Version))
            {
                // Every listed version file is renamed to the server version, including any that
                // already hold it, so a mixed list ends up uniform.
                UpdateExistingVersionFiles(registryPersistence, documentMetadata, originalRegistry, versionFiles);

                // Uses the list read before the renaming; renaming keeps each file in its own
                // directory, so this folder test stays valid.
                if (!versionFiles.Any(f => Path.GetDirectoryName(f.FilePath) == targetDirectory))
                {
                    CreateAndStoreVersionFileWithEntityId(registryPersistence, documentMetadata, originalRegistry, entityId);
                }

                needsDownload = true;
            }
            else if (!versionFiles.Any())
            {
                // Only an empty list reaches this case, because a non-empty list either has a
                // differing version or matched an earlier case. The entity id used is the fresh
                // GUID.
                CreateAndStoreVersionFileWithEntityId(registryPersistence, documentMetadata, originalRegistry, entityId);
                needsDownload = true;
            }
            else
            {
                // Every version file already holds the server version and sits in the target
                // folder, so nothing is stored.
                needsDownload = false;
            }

            // Refreshes the status of the original entry's entity, which is not necessarily the
            // version-file entity id returned below.
            syncStatusResource.UpdateSyncStatusByEntityId(originalRegistry.EntityId);

            return entityId;
        }

        private void UpdateExistingVersionFiles(RegistryPersistence registryPersistence, IDocumentBasicMetadata documentMetadata,
            RegistryEntry originalRegistry, List<RegistryEntry> versionFiles)
        {
            // The uploader's name is looked up once through the user client and shared by every
            // renamed file.
            String uploaderName = GetUploaderName(originalRegistry.UserId, documentMetadata.Uploader);
            foreach (RegistryEntry versionFile in versionFiles)
            {
                String oldPath = versionFile.FilePath;
                String filename = GetVersionFileFilename(originalRegistry.DisplayName, documentMetadata.Filename,
                    documentMetadata.Version, uploaderName, Path.GetExtension(FileNameUtils.RemoveFileIllegalCharacters(documentMetadata.Filename)));
                versionFile.SetFileNameAndPath(Path.GetDirectoryName(versionFile.FilePath), filename);
                versionFile.Version = documentMetadata.Version;
                registryPersistence.UpdateEntry(versionFile);
                // oldPath was saved before SetFileNameAndPath changed FilePath, so Explorer
                // receives both the old path and the new path.
                ExplorerUtils.NotifyFileRenamed(oldPath, versionFile.FilePath);
            }
        }

        private void CreateAndStoreVersionFileWithEntityId(RegistryPersistence registryPersistence,
                   IDocumentBasicMetadata documentMetadata, RegistryEntry originalRegistry, string entityId)
        {
            RegistryEntry versionFile = CreateVersionFileEntry(documentMetadata, originalRegistry, entityId);
            registryPersistence.StoreRegistry(versionFile);
            ExplorerUtils.NotifyFileCreated(versionFile.FilePath);
        }

        public void RevertLocalChanges(RegistryPersistence registryPersistence, RegistryEntry originalRegistry, out bool needsDownload)
        {
            // Folder entries are skipped: needsDownload is set to false and no metadata is
            // fetched.
            if (originalRegistry.FileType.IsFolder())
            {
                needsDownload = false;
                return;
            }

            try
            {
                RevertLocalChangesWhileRunning(registryPersistence, originalRegistry, out needsDownload);
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Document '{0}' cannot be reverted: {1}", Obfuscator.Path(originalRegistry.FilePath), e);
                // Rethrows after logging, so the caller sees the failure and receives no
                // needsDownload value.
                throw;
            }
        }

        public string RenameOrCreateVersionFile(RegistryPersistence registryPersistence,
            DocumentBasicMetadata documentMetadata, RegistryEntry originalRegistry, out bool needsDownload)
        {
            // A version file with the same backend id under the same parent is renamed in place
            // and its entity id is returned. Otherwise the full DownloadLatestVersionFile logic
            // runs.
            RegistryEntry versionRegistry = registryPersistence.LoadVersionFilesForDocument(originalRegistry.BackendId, originalRegistry.ParentId);
            if (versionRegistry != null)
            {
                RenameVersionFile(registryPersistence, versionRegistry, documentMetadata, originalRegistry);
                needsDownload = false;
                return versionRegistry.EntityId;
            }
            else
            {
                return DownloadLatestVersionFile(registryPersistence, documentMetadata, originalRegistry, out needsDownload);
            }
        }

        public void RenameVersionFileAfterLocalRename(RegistryPersistence registryPersistence, RegistryEntry versionRegistry, long newVersion)
        {
            RegistryEntry originalRegistry = registryPersistence.LoadByBackendIdAndParentId(versionRegistry.BackendId, versionRegistry.ParentId);

            // The original entry may no longer be in the registry; the version file is then left
            // with its current name.
            if (originalRegistry != null)
            {
                // Builds the metadata from the original entry, so the new name uses the original's
                // filename and its user id as uploader, and only the version comes from the
                // argument.
                RenameVersionFile(registryPersistence, versionRegistry, new DocumentBasicMetadata()
                {
                    Uploader = originalRegistry.UserId,
                    Filename = originalRegistry.FileName,
                    Version = newVersion
                }, originalRegistry);
            }
        }

        public void DeleteAllVersionFiles(RegistryPersistence registryPersistence, string backendId)
        {
            // The query is read to the end before any row is deleted, for the same reason given in
            // RevertFileRegistry.
            foreach (RegistryEntry versionRegistryItem in registryPersistence
                .LoadVersionFiles(backendId)
                .ToList())
            {
                // Deletion is scheduled by the entry's id before the registry row is removed, and
                // Explorer is then told the path is gone.
                registryPersistence.ScheduleDocumentsForDeletionById(versionRegistryItem.Id);
                registryPersistence.DeleteRegistry(versionRegistryItem.Id);
                ExplorerUtils.NotifyFileRemoved(versionRegistryItem.FilePath);
            }
        }

        public void DeleteVersionFileInParent(RegistryPersistence registryPersistence, string backendId, string parentId)
        {
            // Handles a single version entry for this backend id and parent; a null result means
            // there is nothing to delete.
            RegistryEntry versionRecord = registryPersistence.LoadVersionFilesForDocument(backendId, parentId);

            if (versionRecord != null)
            {
                registryPersistence.ScheduleDocumentsForDeletionById(versionRecord.Id);
                registryPersistence.DeleteRegistry(versionRecord.Id);
                ExplorerUtils.NotifyFileRemoved(versionRecord.FilePath);
            }
        }

        private void RenameVersionFile(RegistryPersistence registryPersistence, RegistryEntry versionRegistry,
            DocumentBasicMetadata documentMetadata, RegistryEntry originalRegistry)
        {
            // The new path uses the original entry's folder and display name, so in the registry a
            // version file from another folder is moved into the original's folder.
            string newRegistryPath = GetVersionFileRegistryPath(documentMetadata, originalRegistry);
            string oldRegistryPath = versionRegistry.FilePath;
            versionRegistry.FileName = Path.GetFileName(newRegistryPath);
            // DisplayName is set equal to the file name, as CreateVersionFileEntry also does for
            // new version files.
            versionRegistry.DisplayName = versionRegistry.FileName;
            versionRegistry.FilePath = newRegistryPath;
            versionRegistry.Version = documentMetadata.Version;

            registryPersistence.UpdateEntry(versionRegistry);
            ExplorerUtils.NotifyFileRenamed(oldRegistryPath, newRegistryPath);
        }

        private void RevertLocalChangesWhileRunning(RegistryPersistence registryPersistence, RegistryEntry originalRegistry, out bool needsDownload)
        {
            // The server metadata is the target state, and its Version decides which cached
            // version file, if any, can replace the local edits.
            DocumentBasicMetadata documentMetadata = documentRestClient.GetDocumentMetadata<DocumentBasicMetadata>(
                originalRegistry.UserId, originalRegistry.BackendId);
            IEnumerable<RegistryEntry> versionFiles = registryPersistence.LoadVersionFiles(originalRegistry.BackendId);
            if (!versionFiles.Any())
            {
                RevertFileRegistry(registryPersistence, originalRegistry.EntityId, documentMetadata);
                needsDownload = true;
            }
            else
            {
                // A version file is usable only if it matches the server version and its data file
                // exists on disk. For example, with server version 5, a cached version 5 means no
                // download, while only a version 4, or a missing data file, means a download.
                RegistryEntry versionRegistry = versionFiles.FirstOrDefault(e => e.Version == documentMetadata.Version && File.Exists(DataPathUtils.GetDataFilePath(e)));

                if (versionRegistry != null)
                {
                    RevertFileFromLocal(registryPersistence, documentMetadata, versionRegistry, originalRegistry);
                    needsDownload = false;
                }
                else
                {
                    // No usable local copy exists, so the entries are reset to the server metadata
                    // and the caller downloads the file.
                    RevertFileRegistry(registryPersistence, originalRegistry.EntityId, documentMetadata);
                    needsDownload = true;
                }
            }
        }

        private void RevertFileFromLocal(RegistryPersistence registryPersistence, DocumentBasicMetadata documentMetadata,
            RegistryEntry versionRegistry, RegistryEntry originalRegistry)
        {
            // The cached data is moved over the original's data file first. RevertFileRegistry
            // then deletes all version entries, including this one, whose data has already been
            // moved.
            fileUtils.MoveAndReplaceFile(DataPathUtils.GetDataFilePath(versionRegistry), DataPathUtils.GetDataFilePath(originalRegistry));
            RevertFileRegistry(registryPersistence, originalRegistry.EntityId, documentMetadata);

        }

        private void RevertFileRegistry(RegistryPersistence registryPersistence, string entityId, DocumentBasicMetadata documentMetadata)
        {
            // Version entries are removed first, by document id, and then every entry sharing the
            // entity id is reset to the server state.
            DeleteAllVersionFiles(registryPersistence, documentMetadata.Id);
            // Read at once: a reader left open while the entries are updated pins its snapshot, so a
            // write committed meanwhile on another connection (an upload's) fails the update.
            foreach (RegistryEntry entityEntry in registryPersistence.LoadByEntityId(entityId).ToList())
            {
                UpdateRegistryEntry(registryPersistence, entityEntry, documentMetadata);
            }
            syncStatusResource.UpdateSyncStatusByEntityId(entityId);
        }

        private void UpdateRegistryEntry(RegistryPersistence registryPersistence, RegistryEntry entry, DocumentBasicMetadata documentMetadata)
        {
            // Renames only when the server filename differs from the stored one.
            if (documentMetadata.Filename != entry.FileName)
            {
                UpdateRevertFilename(entry, documentMetadata);
            }

            entry.Version = documentMetadata.Version;
            // Marks the entry as unchanged and synced, which drops any pending local change on it.
            entry.ChangeType = RegistryChangeType.NoChange;
            entry.IconOverlayStatus = IconStatus.Synced;
            registryPersistence.UpdateEntry(entry);
        }

        private void UpdateRevertFilename(RegistryEntry originalEntry, DocumentBasicMetadata documentMetadata)
        {
            // The new path replaces the old file name inside FilePath with the server filename,
            // and DisplayName is then taken from that new path.
            string filePath = originalEntry.FilePath.Replace(originalEntry.FileName, documentMetadata.Filename);
            originalEntry.FilePath = filePath;
            originalEntry.DisplayName = Path.GetFileName(filePath);
            originalEntry.FileName = documentMetadata.Filename;
        }

        private string GetVersionFileRegistryPath(IDocumentBasicMetadata documentMetadata, RegistryEntry originalRegistry)
        {
            // Joins the original's folder with the formatted version-file name; the extension
            // comes from the server filename after illegal characters are removed from it.
            return Path.Combine(Path.GetDirectoryName(originalRegistry.FilePath), GetVersionFileFilename(originalRegistry.DisplayName, documentMetadata.Filename,
                documentMetadata.Version, GetUploaderName(originalRegistry.UserId, documentMetadata.Uploader), Path.GetExtension(FileNameUtils.RemoveFileIllegalCharacters(documentMetadata.Filename))));
        }

        private string GetVersionFileFilename(string fileName, string newFileName, long version, string uploader, string extension)
        {
            // The format arguments, in order, are the original display name without its extension,
            // the version, the server filename, the uploader name and the extension; the resource
            // string decides which of them appear.
            return string.Format(Messages.LatestVerisonFilenameFormat, Path.GetFileNameWithoutExtension(fileName), version, newFileName, uploader, extension);
        }

        private string GetUploaderName(string userId, string uploaderId)
        {
            // Makes one user-client call each time, passing the owning user's id together with the
            // uploader's id.
            return userRestClient.GetUserData(userId, uploaderId).GetFullName();
        }

        private RegistryEntry CreateVersionFileEntry(IDocumentBasicMetadata documentMetadata, RegistryEntry originalRegistry, string entityId)
        {
            String path = GetVersionFileRegistryPath(documentMetadata, originalRegistry);
            // New entries are typed RegistryType.Version, marked NoChange with the Marked icon
            // overlay, and copy the user, backend, collection and parent ids from the original
            // entry.
            RegistryEntry entry = new RegistryEntry
            {
                UserId = originalRegistry.UserId,
                EntityId = entityId,
                BackendId = originalRegistry.BackendId,
                CollectionId = originalRegistry.CollectionId,
                ParentId = originalRegistry.ParentId,
                FileName = Path.GetFileName(path),
                DisplayName = Path.GetFileName(path),
                FilePath = path,
                FileType = RegistryType.Version,
                Version = documentMetadata.Version,
                ChangeType = RegistryChangeType.NoChange,
                IconOverlayStatus = IconStatus.Marked,
                LastModified = DateTime.Now
            };

            return entry;
        }
    }
}
