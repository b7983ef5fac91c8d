/*
 * Exposes the registry of synchronised entries as a Dokan-mounted file system, so Explorer-style
 * create, delete, move, list and open calls become changes to registry rows and to data files on
 * disk. Each public operation looks up entries by path or id and validates the request. It then
 * changes entries inside a dbExecutor transaction and refreshes sync status only after the
 * transaction returns. Failures become NtStatus values: FileSystemOperationException carries its
 * own status, and DeniedActionOperationException is passed to deniedActionResource. Documents with
 * a BackendId that are deleted or moved away are remembered by lower-cased path in
 * previousDocumentPaths. A later create or move onto that same path is then stored as a change of
 * the earlier document rather than as a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TorneTor.CommunicationService.Model;
using TorneTor.Common.Config;
using TorneTor.FileSystem.Exceptions;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Delete;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Tenant;
using TorneTor.Resource;
using TorneTor.Service.Transfer;
using TorneTor.Utils;
using TorneTor.VirtualFileSystem.FileSystem;
using DokanNet;
using log4net;
using Ninject;

namespace TorneTor.FileSystem.Local
{
    /// <summary>
    /// The only state shared between calls is previousDocumentPaths. Everything else is injected,
    /// and per-operation persistence objects come from dbExecutor, so the map is what ties a delete
    /// or move to a later create at the same path.
    /// </summary>
    public class LocalFileSystemOperations : VirtualFileSystem.FileSystem.IFileSystemOperations
    {
        private readonly ILog logger = LogManager.GetLogger(typeof (LocalFileSystemOperations));

        private readonly SyncStatusResource syncStatusResource;
        private readonly FileTransferService fileTransferService;
        private readonly LocalDeleteResource localDeleteResource;
        private readonly SettingsResource settingsResource;
        private readonly DbExecutor dbExecutor;
        private readonly RegistryPersistence registryPersistence;
        private readonly DeniedActionResource deniedActionResource;
        private readonly FileUtils fileUtils;

        /// <summary>
        /// Keys are lower-cased file paths and values are entries stored through Clone() by
        /// RememberEntryForReplacement. CreateDocumentTransactional and MoveOrReplace read it to
        /// detect a document reappearing at a path it just left. The map is constructed with
        /// Constants.SyncDelay as its timeout.
        /// </summary>
        private readonly TimeoutMap<string, RegistryEntry> previousDocumentPaths =
            new TimeoutMap<string, RegistryEntry>(Constants.SyncDelay);

        /// <summary>
        /// Ninject calls this constructor with every collaborator; each one is stored as given
        /// without checks.
        /// </summary>
        [Inject]
        public LocalFileSystemOperations(DbExecutor dbExecutor, SettingsResource settingsResource,
            SyncStatusResource syncStatusResource, FileTransferService fileTransferService,
            RegistryPersistence registryPersistence, LocalDeleteResource localDeleteResource,
            DeniedActionResource deniedActionResource, FileUtils fileUtils)
        {
            this.dbExecutor = dbExecutor;
            this.settingsResource = settingsResource;
            this.syncStatusResource = syncStatusResource;
            this.fileTransferService = fileTransferService;
            this.localDeleteResource = localDeleteResource;
            this.registryPersistence = registryPersistence;
            this.deniedActionResource = deniedActionResource;
            this.fileUtils = fileUtils;
        }

        /// <summary>
        /// Rejects an existing path before any transaction is opened, then builds and stores the
        /// entry transactionally and updates sync status afterwards. On every failure path the out
        /// parameter is null; exceptions other than the two caught types propagate to the caller.
        /// </summary>
        public NtStatus CreateDirectory(string fileName, out IFileSystemElement directory)
        {
            var existingEntry = registryPersistence.LoadByFilePath(fileName);
            if (existingEntry != null)
            {
                directory = null;
                return GetErrorForExistingDirectory(existingEntry);
            }
            try
            {
                RegistryEntry entry = null;
                // entry is assigned inside the lambda and is only read after Transactional
                // returns; if validation throws, control jumps to a catch block before entry is
                // dereferenced.
                dbExecutor.Transactional(
                    () => { entry = CreateDirectoryTransactional(registryPersistence, fileName); });

                // Runs after the commit, so sync status is computed from the stored entry.
                syncStatusResource.UpdateSyncStatusByEntityId(entry.EntityId);
                directory = FileSystemElementConverter.ToFileSystemElement(entry, false);
                return DokanResult.Success;
            }
            catch (FileSystemOperationException e)
            {
                directory = null;
                logger.ErrorFormat("Could not create directory '{0}': {1}.", Obfuscator.Path(fileName), e);
                return e.Status;
            }
            catch (DeniedActionOperationException e)
            {
                directory = null;
                logger.ErrorFormat("Could not create directory '{0}': {1}.", Obfuscator.Path(fileName), e);
                return deniedActionResource.DeniedActionPerformed(e.DeniedAction);
            }
        }

        /// <summary>
        /// An existing entry that is still flagged Delete yields DeviceBusy plus a balloon tip; any
        /// other existing entry yields FileExists. For example, recreating "Docs" while the old
        /// "Docs" is pending deletion returns DeviceBusy rather than FileExists.
        /// </summary>
        private NtStatus GetErrorForExistingDirectory(RegistryEntry existingEntry)
        {
            if (existingEntry.ChangeType.HasFlag(RegistryChangeType.Delete))
            {
                logger.WarnFormat("Cannot create folder '{0}' as it is currently being deleted.",
                    Obfuscator.Path(existingEntry.FilePath));
                // The null-conditional Invoke shows the tip only when a handler has been attached
                // to Notifications.ShowErrorBalloonTip.
                Notifications.ShowErrorBalloonTip?.Invoke(Messages.PathBeingDeleted);
                return NtStatus.DeviceBusy;
            }

            return DokanResult.FileExists;
        }

        /// <summary>
        /// Uses the persistence passed in rather than the field; CreateDirectory passes the
        /// injected registryPersistence inside dbExecutor.Transactional.
        /// </summary>
        private RegistryEntry CreateDirectoryTransactional(RegistryPersistence _registryPersistence, string fileName)
        {
            // Throws DeniedActionOperationException when the parent is the root directory, or
            // FileSystemOperationException with PathNotFound when the parent has no entry, so
            // nothing is stored in either case.
            var parentEntry = LoadParentByPathIfNotRoot(_registryPersistence, fileName);

            ValidationUtils.ValidateCreateFolder(_registryPersistence, fileName, parentEntry, settingsResource.UseCloudView);

            var newEntry = CreateDirectoryEntry(fileName, parentEntry);
            _registryPersistence.StoreRegistry(newEntry);
            return newEntry;
        }

        /// <summary>
        /// A folder created directly under a SHARED_FOLDER_VIRTUAL parent becomes a collection
        /// entry with REMOVE_CLONE added to its existing status flags; under any other parent it
        /// becomes a plain local folder entry.
        /// </summary>
        private static RegistryEntry CreateDirectoryEntry(string fileName, RegistryEntry parentEntry)
        {
            if (parentEntry.FileType == RegistryType.SHARED_FOLDER_VIRTUAL)
            {
                var entry = RegistryEntryUtils.CreatedNewLocalCollectionEntry(fileName, parentEntry);
                entry.Status |= RegistryStatus.REMOVE_CLONE;
                return entry;
            }
            return RegistryEntryUtils.CreatedNewLocalFolderEntry(fileName, parentEntry);
        }

        /// <summary>
        /// Unlike CreateDirectory there is no pre-check outside the transaction: an existing
        /// document at the path is reused inside CreateDocumentTransactional instead of producing
        /// FileExists. The element is converted before the sync status update.
        /// </summary>
        public NtStatus CreateDocument(string fileName, out IFileSystemElement document)
        {
            try
            {
                RegistryEntry entry = null;
                // The lambda's parameters are persistence objects supplied by dbExecutor for this
                // transaction; everything CreateDocumentTransactional touches in the database goes
                // through them.
                dbExecutor.ExecuteTransactional(
                    (RegistryPersistence _registryPersistence,
                        FileTransferPersistence _fileTransferPersistence,
                        LocalDeletePersistence _localDeletePersistence) =>
                    {
                        entry = CreateDocumentTransactional(_registryPersistence, _fileTransferPersistence,
                            _localDeletePersistence, fileName);
                    });
                document = FileSystemElementConverter.ToFileSystemElement(entry, false);

                syncStatusResource.UpdateSyncStatusByEntityId(entry.EntityId);
                return DokanResult.Success;
            }
            catch (FileSystemOperationException e)
            {
                document = null;
                logger.ErrorFormat("Could not create document '{0}': {1}.", Obfuscator.Path(fileName), e);
                return e.Status;
            }
            catch (DeniedActionOperationException e)
            {
                document = null;
                logger.ErrorFormat("Could not create document '{0}': {1}.", Obfuscator.Path(fileName), e);
                return deniedActionResource.DeniedActionPerformed(e.DeniedAction);
            }
        }

        /// <summary>
        /// Resolves to one of three outcomes. A document already registered at the path is reset
        /// and returned as is. A path recently vacated by a backend document gets a new entry
        /// stored as a change of that document. Otherwise a fresh entry is stored and its data
        /// directory is created.
        /// </summary>
        private RegistryEntry CreateDocumentTransactional(
            RegistryPersistence _registryPersistence,
            FileTransferPersistence _fileTransferPersistence,
            LocalDeletePersistence _localDeletePersistence,
            string fileName)
        {
            var parentEntry = LoadParentByPathIfNotRoot(_registryPersistence, fileName);

            ValidationUtils.ValidateCreateDocument(_registryPersistence, fileName, parentEntry, settingsResource.UseCloudView);

            var replacedDocument = _registryPersistence.LoadByFilePath(fileName);
            // Only a document type is reused here; any other kind of entry found at the path falls
            // through to the creation of a new document entry.
            if (replacedDocument != null && replacedDocument.FileType.IsDocument())
            {
                ReplaceExistingDocument(_registryPersistence, replacedDocument);
                return replacedDocument;
            }

            var createdDocument = RegistryEntryUtils.CreateNewLocalDocumentEntry(Path.GetFileName(fileName),
                fileName, parentEntry);

            // The lookup lower-cases the path just as RememberEntryForReplacement does for keys.
            // For example, deleting "Team\Report.docx" and then creating "team\report.docx" still
            // finds the remembered entry.
            var previousDocument = previousDocumentPaths.Get(fileName.ToLower());
            if (previousDocument != null)
            {
                RecreatePreviousDocument(_registryPersistence, _fileTransferPersistence, _localDeletePersistence, createdDocument, previousDocument);
            }
            else
            {
                // The data directory is created on disk before the entry is stored, so the data
                // file path of the new entry has a folder to be written into.
                EnsureDocumentDirectoryExists(createdDocument);
                _registryPersistence.StoreRegistry(createdDocument);
            }

            return createdDocument;
        }

        /// <summary>
        /// Shared by folder and document creation even though the exception text mentions
        /// documents. A parent that DataPathUtils treats as root is denied with
        /// OPERATION_NOT_SUPPORTED_ON_PATH; otherwise the parent must exist.
        /// </summary>
        private static RegistryEntry LoadParentByPathIfNotRoot(RegistryPersistence _registryPersistence, string fileName)
        {
            var parentDirectoryName = Path.GetDirectoryName(fileName);
            if (DataPathUtils.IsRootDirectory(parentDirectoryName))
            {
                throw new DeniedActionOperationException("Creating documents in root folder is not allowed",
                    DeniedAction.OPERATION_NOT_SUPPORTED_ON_PATH);
            }
            return LoadEntryOrNotFoundException(_registryPersistence, parentDirectoryName);
        }

        /// <summary>
        /// Directory.CreateDirectory also creates missing intermediate folders and does nothing
        /// when the folder already exists.
        /// </summary>
        private static void EnsureDocumentDirectoryExists(RegistryEntry createdDocument)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DataPathUtils.GetDataFilePath(createdDocument)));
        }

        /// <summary>
        /// Before reusing the earlier document's BackendId, every entry that currently carries that
        /// BackendId is loaded. If any of them is flagged Delete, the create fails with
        /// DokanResult.Error and the transaction throws.
        /// </summary>
        private void RecreatePreviousDocument(RegistryPersistence _registryPersistence,
            FileTransferPersistence _fileTransferPersistence,
            LocalDeletePersistence _localDeletePersistence,
            RegistryEntry createdDocument, RegistryEntry previousDocument)
        {
            logger.DebugFormat("Created document '{0}' will be handled as change for '{1}' ('{2}').",
                Obfuscator.Path(createdDocument.FileName), Obfuscator.Path(previousDocument.FileName), previousDocument.BackendId);

            var currentBackendIdOwner = _registryPersistence.LoadByBackendId(previousDocument.BackendId);
            if (currentBackendIdOwner.Any(e => e.ChangeType.HasFlag(RegistryChangeType.Delete)))
            {
                throw new FileSystemOperationException(
                    "Cannot move a document while registry entries with other type exist",
                    DokanResult.Error);
            }

            StoreAsUpdateOfPreviousDocument(_registryPersistence, _fileTransferPersistence, _localDeletePersistence, createdDocument, previousDocument, currentBackendIdOwner);
        }

        /// <summary>
        /// Uploads are cancelled before the entry is rewritten as a change, so no transfer keeps
        /// working on the old state of the previous document.
        /// </summary>
        private static void StoreAsUpdateOfPreviousDocument(RegistryPersistence _registryPersistence,
            FileTransferPersistence _fileTransferPersistence,
            LocalDeletePersistence _localDeletePersistence,
            RegistryEntry entry, RegistryEntry previousDocument, IEnumerable<RegistryEntry> currentBackendIdOwner)
        {
            CancelAllRunningUploads(_registryPersistence, _fileTransferPersistence, previousDocument.EntityId, currentBackendIdOwner);

            PreviousDocumentUtils.StoreAsChangeOf(_registryPersistence, _localDeletePersistence, entry, previousDocument, currentBackendIdOwner);
        }

        /// <summary>
        /// Idle upward transfer records are deleted by entity id, while running tasks are cancelled
        /// per registry id of each entry. The result is true only if at least one running task was
        /// cancelled; deleting idle records alone leaves it false.
        /// </summary>
        private static bool CancelAllRunningUploads(RegistryPersistence _registryPersistence,
           FileTransferPersistence _fileTransferPersistence,
            string entityId, IEnumerable<RegistryEntry> entries)
        {
            var cancelled = false;
            _fileTransferPersistence.DeleteForEntity(entityId, FileTransferDirection.UP, FileTransferStatus.IDLE);
            foreach (var entry in entries)
            {
                if (TaskManagementUtil.CancelRegistryId(_registryPersistence, entry.Id, FileTransferDirection.UP))
                {
                    cancelled = true;
                }
            }
            return cancelled;
        }

        /// <summary>
        /// Opens its own transaction and cancels uploads for every entry sharing the entity id.
        /// OpenStream uses the result to decide whether retrying a locked file is worthwhile.
        /// </summary>
        private bool CancelAllRunningUploads(string entityId)
        {
            var cancelled = false;
            dbExecutor.ExecuteTransactional(
                (RegistryPersistence _registryPersistence,
                    FileTransferPersistence _fileTransferPersistence) =>
                {
                    cancelled = CancelAllRunningUploads(_registryPersistence, _fileTransferPersistence, entityId,
                        _registryPersistence.LoadByEntityId(entityId));
                });

            return cancelled;
        }

        /// <summary>
        /// Every entry of the entity, including copies in other collections, loses Delete, gains
        /// Add and loses SYNCED. The stored document file for the user and entity is then removed.
        /// If any update fails, the transaction aborts with Error before the file is touched.
        /// </summary>
        private void ReplaceExistingDocument(RegistryPersistence _registryPersistence, RegistryEntry replacedDocument)
        {
            logger.DebugFormat("Created document will be handled as change for '{0}' ('{1}').",
                Obfuscator.Path(replacedDocument.FileName), replacedDocument.BackendId);

            foreach (var existingEntry in _registryPersistence.LoadByEntityId(replacedDocument.EntityId))
            {
                // Bitwise flag edits keep unrelated flags: for example ChangeType Delete|Rename
                // becomes Add|Rename.
                existingEntry.ChangeType &= ~RegistryChangeType.Delete;
                existingEntry.ChangeType |= RegistryChangeType.Add;
                existingEntry.Status &= ~RegistryStatus.SYNCED;
                if (!_registryPersistence.UpdateEntry(existingEntry))
                {
                    throw new FileSystemOperationException("Cannot update registry entry", DokanResult.Error);
                }
            }

            fileUtils.DeleteFile(DataPathUtils.GetDocumentFilePath(replacedDocument.UserId, replacedDocument.EntityId));
        }

        /// <summary>
        /// A path with no entry returns PathNotFound without logging. Otherwise the entry is
        /// validated and its tasks are cancelled, then it is deleted either as a collection or
        /// through DeleteTransactional. Any unexpected exception is logged and mapped to
        /// InternalError.
        /// </summary>
        public NtStatus Delete(string fileName)
        {
            var entry = registryPersistence.LoadByFilePath(fileName);
            if (entry == null)
            {
                return DokanResult.PathNotFound;
            }

            try
            {
                ValidationUtils.ValidateDelete(entry);

                // Cancellation runs before, and outside, the delete transaction, so a running
                // transfer for this entry is stopped before its registry rows change.
                TaskManagementUtil.CancelRegistryId(registryPersistence, entry.Id);

                // Collections take a separate path with tenant persistence; they trigger no delete
                // notification and are never remembered for replacement.
                if (entry.FileType == RegistryType.COLLECTION)
                {
                    DeleteCollection(entry);
                }
                else
                {
                    ShowDeleteNotification(entry);
                    dbExecutor.ExecuteTransactional(
                        (RegistryPersistence _registryPersistence,
                            LocalDeletePersistence _localDeletePersistence) =>
                        {
                            DeleteTransactional(_registryPersistence, _localDeletePersistence, entry);
                        });
                }

                // Refreshes the parent's sync status by registry id rather than the deleted
                // entry's own status.
                syncStatusResource.UpdateSyncStatusByRegistryId(entry.ParentId);

                return NtStatus.Success;
            }
            catch (FileSystemOperationException ex)
            {
                logger.ErrorFormat("Cannot delete file '{0}': {1}", Obfuscator.Path(entry.FilePath), ex.Message);

                return ex.Status;
            }
            catch (DeniedActionOperationException ex)
            {
                logger.ErrorFormat("Cannot delete file '{0}': {1}", Obfuscator.Path(entry.FilePath), ex.Message);

                return deniedActionResource.DeniedActionPerformed(ex.DeniedAction);
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Something went wrong while deleting file from '{0}': {1}", Obfuscator.Path(entry.FilePath), ex);

                return DokanResult.InternalError;
            }
        }

        /// <summary>
        /// MethodImplOptions.Synchronized on an instance method locks on this instance, so two
        /// concurrent deletes cannot both read DeleteInfoShown as false and show the information
        /// twice.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ShowDeleteNotification(RegistryEntry entry)
        {
            // Shown only for a plain DOCUMENT that has a BackendId, while backend deletion is
            // switched off and the information has not been shown before.
            if (entry.BackendId != null && entry.FileType == RegistryType.DOCUMENT &&
                !settingsResource.DeleteDocumentsInBackend && !settingsResource.DeleteInfoShown)
            {
                // The notification callback runs on the thread pool, so the delete does not wait
                // for it; the flag is set right after scheduling, before the callback necessarily
                // runs.
                Task.Run(() =>
                {
                    Notifications.DeleteElementInfo?.Invoke();
                });
                settingsResource.DeleteInfoShown = true;
            }
        }

        /// <summary>
        /// A false result from DeleteCollection throws FileNotFound inside the transaction, so the
        /// transaction does not complete and Delete returns that status.
        /// </summary>
        private void DeleteCollection(RegistryEntry deletedEntry)
        {
            dbExecutor.ExecuteTransactional(
                (RegistryPersistence _registryPersistence,
                    TenantPersistence _tenantPersistence) =>
                {
                    if (!localDeleteResource.DeleteCollection(_registryPersistence, _tenantPersistence, deletedEntry))
                    {
                        throw new FileSystemOperationException("Unable to update registry entry", DokanResult.FileNotFound);
                    }
                });
        }

        /// <summary>
        /// Ignored entries, and documents whose path RegistryEntryUtils.IsLostFoundPath accepts,
        /// are deleted at once as files, and version files at once as directories. All other
        /// entries go through DeleteFileOrFolder, where false throws FileNotFound. It is also
        /// called by ReplaceEntry to remove the source of a move.
        /// </summary>
        private void DeleteTransactional(RegistryPersistence _registryPersistence,
            LocalDeletePersistence _localDeletePersistence, RegistryEntry deletedEntry)
        {
            if (deletedEntry.FileType.IsIgnored() ||
                (deletedEntry.FileType == RegistryType.DOCUMENT && RegistryEntryUtils.IsLostFoundPath(_registryPersistence, deletedEntry.FilePath)))
            {
                localDeleteResource.DeleteFileImmediately(_registryPersistence, _localDeletePersistence, deletedEntry);
            }
            else if (deletedEntry.FileType == RegistryType.VERSION_FILE)
            {
                localDeleteResource.DeleteDirectoryImmediately(_registryPersistence, deletedEntry);
            }
            else if (!localDeleteResource.DeleteFileOrFolder(_registryPersistence, _localDeletePersistence,
                deletedEntry))
            {
                throw new FileSystemOperationException("Unable to update registry entry",
                    DokanResult.FileNotFound);
            }
            // Reached after every branch that did not throw, but RememberEntryForReplacement keeps
            // only documents that have a BackendId.
            RememberEntryForReplacement(deletedEntry);
        }

        /// <summary>
        /// The key is the lower-cased path. In MoveOrReplace this runs before MoveEntry changes
        /// FilePath and other fields of the same movedEntry object, and the value stored is the
        /// result of Clone().
        /// </summary>
        private void RememberEntryForReplacement(RegistryEntry entry)
        {
            if (entry.BackendId != null && entry.FileType.IsDocument())
            {
                previousDocumentPaths
                    .Add(entry.FilePath.ToLower(), entry.Clone());
            }
        }

        /// <summary>
        /// Returns null both when no entry exists at the path and when
        /// RegistryEntryUtils.IsEntryAvailable rejects the entry.
        /// </summary>
        public IFileSystemElement GetBackendElement(string fileName, IFileSystemElement parent, IDokanFileInfo info)
        {
            var entry = registryPersistence.LoadByFilePath(fileName);

            if (RegistryEntryUtils.IsEntryAvailable(entry))
            {
                return ConvertRegistryEntryToFileSystemElement(fileName, parent, entry);
            }

            return null;
        }

        /// <summary>
        /// parent is dereferenced for its Id, so it must not be null. Every available entry with
        /// that name under the parent is returned, and an empty list means none matched.
        /// </summary>
        public IEnumerable<IFileSystemElement> GetBackendElementByFilename(string fileName, IFileSystemElement parent,
            IDokanFileInfo info)
        {
            var entries = registryPersistence.LoadByNameAndParentId(fileName, parent.Id);

            var elements = new List<IFileSystemElement>();
            foreach (var entry in entries)
            {
                if (RegistryEntryUtils.IsEntryAvailable(entry))
                {
                    elements.Add(ConvertRegistryEntryToFileSystemElement(fileName, parent, entry));
                }
            }

            return elements;
        }

        /// <summary>
        /// Read-only when the containing directory is root or its type is VERSION_FILE. The type
        /// comes from parent when given, otherwise from a lookup by the directory path; for
        /// example, a file listed inside a version-file folder gets readOnly true.
        /// </summary>
        private IFileSystemElement ConvertRegistryEntryToFileSystemElement(string fileName, IFileSystemElement parent,
            RegistryEntry registry)
        {
            bool readOnlyPath = DataPathUtils.IsRootDirectory(Path.GetDirectoryName(fileName)) ||
                                (parent?.FileType ??
                                 registryPersistence.GetFileType(Path.GetDirectoryName(fileName))) ==
                                RegistryType.VERSION_FILE;

            return FileSystemElementConverter.ToFileSystemElement(registry, readOnlyPath);
        }

        /// <summary>
        /// The root lists tenant entries; any other path lists the registry children of that path.
        /// </summary>
        public IList<IFileSystemElement> GetChildren(string fileName, IFileSystemElement parent)
        {
            if (DataPathUtils.IsRootDirectory(fileName))
            {
                return GetTenants();
            }

            return GetChildElements(fileName, parent);
        }

        /// <summary>
        /// Filtering happens after loading all children, using Dokan wildcard matching with
        /// ignoreCase true, so "*.txt" matches "Notes.TXT".
        /// </summary>
        public IList<IFileSystemElement> GetChildren(string fileName, string searchPattern, IFileSystemElement parent)
        {
            return GetChildren(fileName, parent)
                .Where(c => DokanHelper.DokanIsNameInExpression(searchPattern, c.FileName, true))
                .ToList();
        }

        /// <summary>
        /// Only DOCUMENT entries are handled; unknown ids and other types are ignored. A changed
        /// file gets its status updated with IS_WRITING and NONE and its change type with NONE and
        /// Add, both in one transaction. An unchanged file only gets its change type updated with
        /// Add and NONE, outside a transaction.
        /// </summary>
        public void HandleFileWritten(IFileSystemElement element)
        {
            var entry = registryPersistence.LoadById(element.Id);

            if (entry?.FileType == RegistryType.DOCUMENT)
            {
                if (IsChanged(entry))
                {
                    dbExecutor.Transactional(() =>
                    {
                        registryPersistence.UpdateStatusByEntityId(entry.EntityId, RegistryStatus.IS_WRITING, RegistryStatus.NONE);
                        registryPersistence.UpdateChangeType(entry.EntityId, RegistryChangeType.NONE, RegistryChangeType.Add);
                    });
                }
                else
                {
                    registryPersistence.UpdateChangeType(entry.EntityId, RegistryChangeType.Add, RegistryChangeType.NONE);
                }

                // Runs for both branches, after the registry updates, so the status reflects the
                // new change type.
                syncStatusResource.UpdateSyncStatusByEntityId(entry.EntityId);
            }
        }

        /// <summary>
        /// Treats the file as changed whenever it cannot prove otherwise: a null checksum or a
        /// hashing failure both return true. The SHA-1 comparison ignores case, so "AB12" and
        /// "ab12" count as equal.
        /// </summary>
        private bool IsChanged(RegistryEntry registryEntry)
        {
            if (registryEntry.Checksum != null)
            {
                try
                {
                    return string.Compare(
                        fileUtils.CalculateSha1Hash(DataPathUtils.GetDataFilePath(registryEntry)),
                        registryEntry.Checksum, StringComparison.OrdinalIgnoreCase) != 0;
                }
                catch // if changes in file is ongoing
                {
                    logger.DebugFormat("Cannot calculate hash for '{0}', treating as changed.",
                        registryEntry.EntityId);
                }
            }

            return true;
        }

        /// <summary>
        /// Loads the source (PathNotFound if it is missing) and checks the shared-folder rule
        /// before opening the transaction. The move itself and its side effects run in one
        /// transaction, and sync status is refreshed for the resulting entity and the old parent
        /// after commit.
        /// </summary>
        public NtStatus Move(string srcPath, string dstPath, bool replace)
        {
            try
            {
                string previousParentId = null;
                string newEntityId = null;

                var movedEntry = LoadEntryOrNotFoundException(registryPersistence, srcPath);
                if (!CanUserPerformSharedFolderActions(movedEntry))
                {
                    throw new DeniedActionOperationException("Renaming of shared folder not allowed",
                        DeniedAction.SHARED_FOLDER_RENAME);
                }

                dbExecutor.ExecuteTransactional(
                    (RegistryPersistence p,
                        FileTransferPersistence f,
                        LocalDeletePersistence d) =>
                    {
                        var targetEntry = p.LoadByFilePath(dstPath);
                        // Ordinal string comparison: identical paths do nothing and return
                        // Success, while a case-only rename such as "a.txt" to "A.txt" is treated
                        // as a real move.
                        if (srcPath != dstPath)
                        {
                            ValidationUtils.ValidateMove(p, movedEntry, targetEntry, srcPath, dstPath, replace,
                                settingsResource.UseCloudView);
                            // Captured before MoveOrReplace reassigns movedEntry.ParentId; both
                            // HandleMoveSideEffects and the later sync status refresh need the old
                            // parent.
                            previousParentId = movedEntry.ParentId;
                            newEntityId = MoveOrReplace(p, f, d, srcPath, dstPath, movedEntry, targetEntry);
                            HandleMoveSideEffects(p, f, srcPath, dstPath, previousParentId);
                        }
                    });
                // When srcPath equals dstPath, both ids are still null here because the
                // transaction body skipped the move.
                syncStatusResource.UpdateSyncStatusByEntityId(newEntityId);
                syncStatusResource.UpdateSyncStatusByRegistryId(previousParentId);
            }
            catch (FileSystemOperationException ex)
            {
                logger.ErrorFormat("Cannot move file from '{0}' -> '{1}': {2}", Obfuscator.Path(srcPath), Obfuscator.Path(dstPath), ex.Message);
                return ex.Status;
            }
            catch (DeniedActionOperationException ex)
            {
                // Only the log text differs for a denied shared-folder rename; the returned status
                // comes from deniedActionResource in both cases.
                if (DeniedAction.SHARED_FOLDER_RENAME.Equals(ex.DeniedAction))
                {
                    logger.ErrorFormat("Cannot rename file from '{0}' -> '{1}': {2}", Obfuscator.Path(srcPath), Obfuscator.Path(dstPath), ex.Message);
                }
                else
                {
                    logger.ErrorFormat("Cannot move file from '{0}' -> '{1}': {2}", Obfuscator.Path(srcPath), Obfuscator.Path(dstPath), ex.Message);
                }
                return deniedActionResource.DeniedActionPerformed(ex.DeniedAction);
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Something went wrong while moving file from '{0}' -> '{1}': {2}",
                    Obfuscator.Path(srcPath), Obfuscator.Path(dstPath), ex);
                return DokanResult.InternalError;
            }

            return DokanResult.Success;
        }

        /// <summary>
        /// Also used to load parent directories, so the "Source path" message can refer to a
        /// missing parent.
        /// </summary>
        private static RegistryEntry LoadEntryOrNotFoundException(RegistryPersistence p, string srcPath)
        {
            var entry = p.LoadByFilePath(srcPath);
            if (entry == null)
            {
                throw new FileSystemOperationException("Source path could not be found", DokanResult.PathNotFound);
            }
            return entry;
        }

        /// <summary>
        /// Runs only when the containing directory changes; a rename inside the same folder skips
        /// it. The entry is reloaded by dstPath because MoveOrReplace has already updated or
        /// replaced what lives there.
        /// </summary>
        private void HandleMoveSideEffects(RegistryPersistence p, FileTransferPersistence f, string srcPath,
            string dstPath, string previousParentId)
        {
            if (Path.GetDirectoryName(srcPath) != Path.GetDirectoryName(dstPath))
            {
                UpdateSyncStatus(p, f, srcPath, p.LoadByFilePath(dstPath));
                CleanupParents(srcPath, p, previousParentId);
            }
        }

        /// <summary>
        /// Empty, unsynced parents left behind are removed only when the old directory is not a
        /// synced path and cloud view is off.
        /// </summary>
        private void CleanupParents(string srcPath, RegistryPersistence p, string previousParentId)
        {
            if (!RegistryEntryUtils.IsSyncedPath(p, Path.GetDirectoryName(srcPath)) && !settingsResource.UseCloudView)
            {
                SyncUtils.RemoveAllNotSyncedEmptyParents(p, previousParentId);
            }
        }

        /// <summary>
        /// Only acts when the destination is a synced path. A delayed-download document without a
        /// local data file gets a download ensured. A folder arriving from an unsynced location has
        /// its status updated with NONE and SYNC_COLLECTION.
        /// </summary>
        private void UpdateSyncStatus(RegistryPersistence _registryPersistence,
            FileTransferPersistence _fileTransferPersistence, string srcPath, RegistryEntry entry)
        {
            if (RegistryEntryUtils.IsSyncedPath(_registryPersistence, entry.FilePath))
            {
                if (entry.FileType == RegistryType.DOCUMENT && entry.Status.HasFlag(RegistryStatus.DELAYED_DOWNLOAD) &&
                    !File.Exists(DataPathUtils.GetDataFilePath(entry)))
                {
                    fileTransferService.EnsureDownloadExists(_registryPersistence, _fileTransferPersistence, entry.EntityId);
                }
                else if (entry.FileType == RegistryType.FOLDER && !RegistryEntryUtils.IsSyncedPath(_registryPersistence, srcPath))
                {
                    _registryPersistence.UpdateStatusById(entry.Id, RegistryStatus.NONE, RegistryStatus.SYNC_COLLECTION);
                }
            }
        }

        /// <summary>
        /// The moved entry is remembered first, so a later create at srcPath can be stored as a
        /// change of it. Then an existing target is overwritten, or a remembered document at
        /// dstPath is continued, or the entry is plainly moved. The returned entity id is the one
        /// whose sync status Move refreshes.
        /// </summary>
        private string MoveOrReplace(RegistryPersistence _registryPersistence,
            FileTransferPersistence _fileTransferPersistence,
            LocalDeletePersistence _localDeletePersistence,
            string srcPath, string dstPath,
            RegistryEntry movedEntry, RegistryEntry targetEntry)
        {
            RememberEntryForReplacement(movedEntry);

            if (targetEntry != null)
            {
                return ReplaceEntry(_registryPersistence, _localDeletePersistence, movedEntry, targetEntry);
            }

            var previousDocument = previousDocumentPaths.Get(dstPath.ToLower());
            if (previousDocument != null && !movedEntry.Status.HasFlag(RegistryStatus.DELAYED_DOWNLOAD))
            {
                logger.DebugFormat("Moved document '{0}' will be handled as change for '{1}' ('{2}').",
                    Obfuscator.Path(movedEntry.FileName), Obfuscator.Path(previousDocument.FileName), previousDocument.BackendId);

                var currentBackendIdOwner = _registryPersistence.LoadByBackendId(previousDocument.BackendId);
                // Unlike RecreatePreviousDocument, the previous document's own id is excluded, so
                // only other entries flagged Delete block the move.
                if (currentBackendIdOwner.Any(e => e.ChangeType.HasFlag(RegistryChangeType.Delete) && e.Id != previousDocument.Id))
                {
                    throw new FileSystemOperationException(
                        "Cannot move a document while registry entries with other type exist",
                        DokanResult.Error);
                }

                StoreAsUpdateOfPreviousDocument(_registryPersistence, _fileTransferPersistence, _localDeletePersistence, movedEntry, previousDocument, currentBackendIdOwner);

                return movedEntry.EntityId;
            }

            // Delayed-download entries are never stored as a change of a previous document; this
            // only logs and then falls through to a plain move.
            if (movedEntry.Status.HasFlag(RegistryStatus.DELAYED_DOWNLOAD))
            {
                logger.DebugFormat(
                    "Only local documents can be handled changes for previous documents. Ignoring '{0}' ('{1}').",
                    Obfuscator.Path(movedEntry.FileName), movedEntry.BackendId);
            }

            return MoveEntry(_registryPersistence, srcPath, dstPath, movedEntry);
        }

        /// <summary>
        /// Steps run in order: reparent when the directory changes, move children of directory
        /// types, mark renames, switch ignored state, store the new path, and finally update copies
        /// and version files for file types.
        /// </summary>
        private string MoveEntry(RegistryPersistence _registryPersistence, string srcPath, string dstPath,
            RegistryEntry movedEntry)
        {
            var srcDirectoryName = Path.GetDirectoryName(srcPath);
            var dstDirectoryName = Path.GetDirectoryName(dstPath);
            // Kept before reparenting because MoveVersionFile searches for the version file under
            // the old parent.
            var previousParentId = movedEntry.ParentId;
            if (srcDirectoryName != dstDirectoryName)
            {
                UpdateEntryParentWithoutUpdatingFilepath(_registryPersistence, movedEntry, dstDirectoryName);
            }

            if (movedEntry.FileType.IsDirectoryRepresentation())
            {
                // Passes movedEntry.CollectionId, which UpdateEntryParentWithoutUpdatingFilepath
                // has already set to the destination collection when the directory changed.
                _registryPersistence.MoveChildrenAndUpdateCollectionId(srcPath, dstPath,
                    movedEntry.CollectionId);
            }

            var dstDisplayName = Path.GetFileName(dstPath);
            // Compares against DisplayName but assigns FileName, so renaming "a.txt" to "b.txt"
            // sets FileName to "b.txt" and adds Rename.
            if (movedEntry.DisplayName != dstDisplayName)
            {
                movedEntry.FileName = dstDisplayName;
                movedEntry.ChangeType |= RegistryChangeType.Rename;
            }

            // Moving onto a name that FileNameUtils.IsIgnoredEntry accepts marks the entry
            // ignored; moving off such a name clears it. Directories apply the same change to all
            // children under dstPath.
            if (!movedEntry.FileType.IsIgnored() && FileNameUtils.IsIgnoredEntry(movedEntry.FileType, dstPath))
            {
                RegistryEntryUtils.SetEntryIgnored(movedEntry, true);
                if (movedEntry.FileType.IsDirectoryRepresentation())
                {
                    RegistryEntryUtils.SetEntryIgnoredAllChildren(registryPersistence, dstPath, true);
                }
            }
            else if (movedEntry.FileType.IsIgnored() && !FileNameUtils.IsIgnoredEntry(movedEntry.FileType, dstPath))
            {
                RegistryEntryUtils.SetEntryIgnored(movedEntry, false);
                if (movedEntry.FileType.IsDirectoryRepresentation())
                {
                    RegistryEntryUtils.SetEntryIgnoredAllChildren(registryPersistence, dstPath, false);
                }
            }

            // FilePath and DisplayName are changed only now; the earlier steps work from srcPath
            // and dstPath passed in explicitly.
            movedEntry.FilePath = dstPath;
            movedEntry.DisplayName = dstDisplayName;

            _registryPersistence.UpdateEntry(movedEntry);

            if (movedEntry.FileType.IsFileRepresentation())
            {
                RenameDocumentsInOtherCollections(_registryPersistence, movedEntry);
                MoveVersionFile(_registryPersistence, movedEntry, previousParentId);
            }

            return movedEntry.EntityId;
        }

        /// <summary>
        /// The version file is looked up by BackendId under the old parent id; if none exists,
        /// nothing happens.
        /// </summary>
        private static void MoveVersionFile(RegistryPersistence _registryPersistence, RegistryEntry movedEntry, string oldParentId)
        {
            var versionFile = _registryPersistence.LoadVersionFilesForDocument(movedEntry.BackendId, oldParentId);
            if (versionFile != null)
            {
                VersionFileUtils.MoveVersionEntry(_registryPersistence, movedEntry, versionFile);
            }
        }

        /// <summary>
        /// Overwrites an existing target with the source. Targets of another UserId are denied, as
        /// are sources that are delayed-download or lack a local data file. The data file is copied
        /// over the target's and, unless the target is ignored, all of its entries are reset. The
        /// source is then deleted, and the target's entity id is returned.
        /// </summary>
        private string ReplaceEntry(RegistryPersistence _registryPersistence,
            LocalDeletePersistence _localDeletePersistence,
            RegistryEntry sourceEntry, RegistryEntry targetEntry)
        {
            if (IsMoveBetweenTenants(sourceEntry, targetEntry))
            {
                throw new DeniedActionOperationException("Cannot move between tenants",
                    DeniedAction.MOVE_BETWEEN_TENANTS);
            }

            if (sourceEntry.Status.HasFlag(RegistryStatus.DELAYED_DOWNLOAD) ||
                !File.Exists(DataPathUtils.GetDataFilePath(sourceEntry)))
            {
                throw new DeniedActionOperationException("Cannot move between tenants",
                    DeniedAction.MOVED_ITEM_BEING_DOWNLOADED);
            }

            // The third argument true lets File.Copy overwrite the target's existing data file.
            File.Copy(DataPathUtils.GetDataFilePath(sourceEntry), DataPathUtils.GetDataFilePath(targetEntry), true);
            if (!targetEntry.FileType.IsIgnored())
            {
                foreach (var existingEntry in _registryPersistence.LoadByEntityId(targetEntry.EntityId))
                {
                    existingEntry.ChangeType &= ~RegistryChangeType.Delete;
                    existingEntry.ChangeType |= RegistryChangeType.Add;
                    existingEntry.IconOverlayStatus = IconStatus.NOT_SYNCED;
                    // Status is taken from the source minus SYNCED, replacing the target's own
                    // flags; with source flags SYNCED plus one other flag, every target entry ends
                    // up with just that other flag.
                    existingEntry.Status = sourceEntry.Status & ~RegistryStatus.SYNCED;
                    if (!_registryPersistence.UpdateEntry(existingEntry))
                    {
                        throw new FileSystemOperationException("Cannot update registry entry",
                            DokanResult.Error);
                    }
                }
            }

            // Deleting through DeleteTransactional also remembers the source for replacement, so a
            // create at srcPath can later continue it.
            DeleteTransactional(_registryPersistence, _localDeletePersistence, sourceEntry);
            return targetEntry.EntityId;
        }

        /// <summary>
        /// Other entries of the same entity that are file representations, such as copies in other
        /// collections, take the moved entry's BackendId and FileType. A differing name adds Rename
        /// and renames them; UpdateWithUniqueName stores each one.
        /// </summary>
        private void RenameDocumentsInOtherCollections(RegistryPersistence _registryPersistence, RegistryEntry movedEntry)
        {
            foreach (var entry in _registryPersistence.LoadByEntityId(movedEntry.EntityId).Where(r =>
                r.Id != movedEntry.Id && r.FileType.IsFileRepresentation()))
            {
                entry.BackendId = movedEntry.BackendId;
                entry.FileType = movedEntry.FileType;
                if (entry.FileName != movedEntry.FileName)
                {
                    entry.ChangeType |= RegistryChangeType.Rename;
                    entry.Rename(movedEntry.FileName);
                }
                _registryPersistence.UpdateWithUniqueName(entry);
            }
        }

        /// <summary>
        /// Non-folders are always allowed. A folder is refused when its BackendId matches one of
        /// the user's top-level shared folders.
        /// </summary>
        private bool CanUserPerformSharedFolderActions(RegistryEntry entry)
        {
            if (entry.FileType != RegistryType.FOLDER)
            {
                return true;
            }

            return registryPersistence
                .GetTopLevelFolderSharedFoldersForUser(entry.UserId)
                .Where(f => f.BackendId == entry.BackendId)
                .FirstOrDefault() == null;
        }

        /// <summary>
        /// Sets parent and collection but leaves FilePath to MoveEntry. Collections cannot move,
        /// and the destination must belong to the same UserId and must not be a tenant. Top shared
        /// folders are refused, and duplicates in the target collection are removed before the Move
        /// flag is set.
        /// </summary>
        private void UpdateEntryParentWithoutUpdatingFilepath(RegistryPersistence _registryPersistence, RegistryEntry movedEntry, string dstDirectoryName)
        {
            if (movedEntry.FileType.IsCollection())
            {
                throw new DeniedActionOperationException("Cannot move a collection",
                    DeniedAction.CANNOT_MOVE_COLLECTION);
            }

            var dstDirectory = _registryPersistence.LoadByFilePath(dstDirectoryName);
            if (IsMoveBetweenTenants(dstDirectory, movedEntry) || dstDirectory.FileType.IsTenant())
            {
                throw new DeniedActionOperationException("Cannot move between tenants",
                    DeniedAction.MOVE_BETWEEN_TENANTS);
            }

            if (!CanUserPerformSharedFolderActions(movedEntry))
            {
                throw new DeniedActionOperationException("Cannot move top shared folder",
                    DeniedAction.CANNOT_MOVE_TOP_SHARED_FOLDERS);
            }

            RemoveDocumentIdsInTargetCollection(_registryPersistence, movedEntry, dstDirectory);

            // The origin is recorded only while both fields are null. For a move A to B to C, the
            // first move stores A's data and the second leaves it, so both fields keep pointing at
            // A.
            if (movedEntry.PrevFolderId == null && movedEntry.PrevCollectionId == null)
            {
                var parentEntity = _registryPersistence.LoadById(movedEntry.ParentId);
                // PrevFolderId is set only when the old parent is a FOLDER; for any other parent
                // type only PrevCollectionId is recorded.
                if (parentEntity.FileType == RegistryType.FOLDER)
                {
                    movedEntry.PrevFolderId = parentEntity.BackendId;
                }
                movedEntry.PrevCollectionId = movedEntry.CollectionId;
            }

            movedEntry.ParentId = dstDirectory.Id;
            movedEntry.CollectionId = dstDirectory.CollectionId;

            movedEntry.ChangeType |= RegistryChangeType.Move;
        }

        /// <summary>
        /// Acts only when the entry has a BackendId, the destination has a collection, and the two
        /// collection ids differ. Documents remove their own duplicate from the target collection;
        /// directories remove duplicates for documents under their path.
        /// </summary>
        private static void RemoveDocumentIdsInTargetCollection(RegistryPersistence _registryPersistence,
            RegistryEntry movedEntry,
            RegistryEntry dstDirectory)
        {
            if (movedEntry.BackendId != null && dstDirectory.CollectionId != null &&
                movedEntry.CollectionId != dstDirectory.CollectionId)
            {
                if (movedEntry.FileType.IsFileRepresentation())
                {
                    _registryPersistence.RemoveDuplicateOfDocumentInCollection(movedEntry.Id, movedEntry.BackendId,
                        dstDirectory.CollectionId);
                }
                else
                {
                    _registryPersistence.RemoveDuplicateTargetDocumentsForMove(movedEntry.FilePath,
                        dstDirectory.CollectionId);
                }
            }
        }

        /// <summary>
        /// Tenants are compared by UserId; two entries with equal UserId count as the same tenant.
        /// </summary>
        private static bool IsMoveBetweenTenants(RegistryEntry sourceEntry, RegistryEntry targetEntry)
        {
            return targetEntry.UserId != sourceEntry.UserId;
        }

        /// <summary>
        /// Top-level listing: only available tenant entries, each converted with readOnly false.
        /// </summary>
        private IList<IFileSystemElement> GetTenants()
        {
            return registryPersistence.LoadTenants()
                .Where(RegistryEntryUtils.IsEntryAvailable)
                .Select(e => FileSystemElementConverter.ToFileSystemElement(e, false))
                .ToList();
        }

        /// <summary>
        /// A given parent supplies its id and type without a database read; otherwise the path is
        /// loaded. An unknown path gives an empty array. Children of a version file or of the root
        /// are marked read-only.
        /// </summary>
        private IList<IFileSystemElement> GetChildElements(string fileName, IFileSystemElement parent)
        {
            var pathEntry = parent == null ? registryPersistence.LoadByFilePath(fileName) : null;
            var parentFileType = parent?.FileType ?? pathEntry?.FileType;
            var pathEntityId = parent?.Id ?? pathEntry?.Id;

            if (pathEntityId != null)
            {
                bool readOnlyPath = parentFileType == RegistryType.VERSION_FILE ||
                                    DataPathUtils.IsRootDirectory(fileName);
                return registryPersistence.LoadByParentId(pathEntityId)
                    .Where(RegistryEntryUtils.IsEntryAvailable)
                    .Select(e => FileSystemElementConverter.ToFileSystemElement(e, readOnlyPath))
                    .ToList();
            }
            return new IFileSystemElement[0];
        }

        /// <summary>
        /// Throws FileNotFoundException when no element or entry exists, and records the current
        /// time as the last access time before opening. A sharing violation cancels running uploads
        /// and retries once after 100 ms; if nothing was cancelled, the original exception is
        /// rethrown.
        /// </summary>
        public FileStream OpenStream(string fileName, IFileSystemElement element, FileShare share, FileMode mode,
            System.IO.FileAccess fileAccess, FileOptions fileOptions)
        {
            if (element == null)
            {
                logger.ErrorFormat("Stream to '{0}' could not be opened as no element was provided.", Obfuscator.Path(fileName));
                throw new FileNotFoundException();
            }

            var entry = registryPersistence.LoadById(element.Id);
            if (entry == null)
            {
                logger.ErrorFormat("Stream to '{0}' could not be opened as entry was not found.", element.Id);
                throw new FileNotFoundException();
            }
            registryPersistence.SetFileTime(entry.EntityId, null, null, DateTime.Now);

            // The low 16 bits of an IOException HResult hold the Win32 error code, so for example
            // 0x80070020 & 0xFFFF gives 0x20, which equals 32.
            const int ERROR_SHARING_VIOLATION = 32;
            FileStream stream = null;
            try
            {
                stream = new FileStream(element.DataFilePath, mode, fileAccess, share, 4096, fileOptions);
            }
            catch (IOException e) when ((e.HResult & 0xFFFF) == ERROR_SHARING_VIOLATION)
            {
                if (CancelAllRunningUploads(entry.EntityId))
                {
                    logger.DebugFormat(
                        "Accessing file '{0}' ('{1}') failed as it is currently being uploaded. Interrupting transfer and trying again.",
                        entry.EntityId, entry.BackendId);
                    System.Threading.Thread.Sleep(100);
                    // The retry is not guarded, so a second sharing violation propagates to the
                    // caller.
                    stream = new FileStream(element.DataFilePath, mode, fileAccess, share, 4096, fileOptions);
                }
                else
                {
                    throw;
                }
            }
            // File.SetAttributes replaces all attributes, so a freshly created or recreated file
            // ends up with Archive only, dropping flags such as ReadOnly or Hidden.
            if (mode == FileMode.Create || mode == FileMode.CreateNew)
            {
                File.SetAttributes(element.DataFilePath, System.IO.FileAttributes.Archive);
            }
            return stream;
        }

        /// <summary>
        /// parent must not be null because its Id is read directly. A null Id falls back to a
        /// lookup by path, and an unknown path returns false.
        /// </summary>
        public bool HasChildren(string fileName, IFileSystemElement parent)
        {
            var parentId = parent.Id ?? registryPersistence.LoadByFilePath(fileName)?.Id;
            return parentId != null && registryPersistence.HasChildren(parentId);
        }
        /// <summary>
        /// Maps the element id to its entity id and passes all three times through as given,
        /// including nulls; an unknown id returns FileNotFound.
        /// </summary>
        public NtStatus SetFileTime(IFileSystemElement element, DateTime? creationTime, DateTime? lastWriteTime, DateTime? lastAccessTime)
        {
            var entityId = registryPersistence.GetEntityIdForId(element.Id);
            if (entityId == null)
            {
                return DokanResult.FileNotFound;
            }
            registryPersistence.SetFileTime(entityId, creationTime, lastWriteTime, lastAccessTime);
            return NtStatus.Success;
        }
    }
}
