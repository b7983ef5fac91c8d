/*
 * Wraps a local file-system implementation and pulls server-side entries into the local registry
 * before delegating, but only when the client is connected to the backend and the cloud view
 * setting is on. Creating, deleting, moving and HasChildren first call
 * EnsureCloudViewDataAvailable. That call resolves a path through the path resolver only if the
 * path is not synced, not already registered, and its parent is either absent from the registry or
 * flagged UBER_COLLECTION. Listing a directory can start a background fetch and wait a bounded
 * time when the local listing is empty. Opening a stream downloads a missing file with a bounded
 * wait. Registry persistence is the shared state that every one of these decisions reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorneTor.Common.Config;
using TorneTor.CommunicationService.Model;
using TorneTor.FileSystem.Local;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Service;
using TorneTor.Service.Transfer;
using TorneTor.Utils;
using TorneTor.VirtualFileSystem.FileSystem;
using DokanNet;
using log4net;
using Ninject;

namespace TorneTor.FileSystem
{
    public class CloudViewFileSystemOperations : IFileSystemOperations
    {
        /// <summary>
        /// Inner implementation that creation, deletion, moves, listings, timestamps and streams
        /// are finally delegated to; this class only adds the remote lookups around those calls.
        /// </summary>
        private readonly IFileSystemOperations local;
        private readonly ConnectivityTracker connectivityTracker;
        private readonly RegistryPersistence registryPersistence;
        private readonly SettingsResource settingsResource;
        private readonly FileTransferService fileTransferService;
        private readonly CloudViewBackgroundFetcher cloudViewBackgroundFetcher;
        private readonly CloudViewPathResolver cloudViewPathResolver;
        private readonly SyncStatusResource syncStatusResource;
        private static readonly ILog logger = LogManager.GetLogger(typeof(CloudViewFileSystemOperations));

        [Inject]
        public CloudViewFileSystemOperations(IFileSystemOperations local,
            ConnectivityTracker connectivityTracker,
            RegistryPersistence registryPersistence,
            SettingsResource settingsResource,
            FileTransferService fileTransferService,
            CloudViewBackgroundFetcher cloudViewBackgroundFetcher,
            CloudViewPathResolver cloudViewPathResolver,
            SyncStatusResource syncStatusResource)
        {
            this.local = local;
            this.connectivityTracker = connectivityTracker;
            this.registryPersistence = registryPersistence;
            this.settingsResource = settingsResource;
            this.fileTransferService = fileTransferService;
            this.cloudViewBackgroundFetcher = cloudViewBackgroundFetcher;
            this.cloudViewPathResolver = cloudViewPathResolver;
            this.syncStatusResource = syncStatusResource;
        }

        /// <summary>
        /// Resolving first puts a server-only path into the registry before the local create runs;
        /// a resolver exception is logged and rethrown, so the local create is then never
        /// attempted.
        /// </summary>
        public NtStatus CreateDirectory(string fileName, out IFileSystemElement directory)
        {
            EnsureCloudViewDataAvailable(fileName);
            return local.CreateDirectory(fileName, out directory);
        }

        public NtStatus CreateDocument(string fileName, out IFileSystemElement document)
        {
            EnsureCloudViewDataAvailable(fileName);
            return local.CreateDocument(fileName, out document);
        }

        public NtStatus Delete(string fileName)
        {
            // Same pattern as the create methods: the path is resolved remotely if needed, and
            // only then is the local delete run.
            EnsureCloudViewDataAvailable(fileName);
            return local.Delete(fileName);
        }

        /// <summary>
        /// A registry entry that exists and is available is converted directly; its UBER flag
        /// depends on the parent's file type, which comes from the parent object or, when no parent
        /// is given, from a registry lookup on the directory part of the path.
        /// </summary>
        public IFileSystemElement GetBackendElement(string fileName, IFileSystemElement parent, IDokanFileInfo info)
        {
            RegistryEntry registryEntry = registryPersistence.LoadByFilePath(fileName);
            if (RegistryEntryUtils.IsEntryAvailable(registryEntry))
            {
                RegistryType? parentType = parent == null
                    ? registryPersistence.GetFileType(Path.GetDirectoryName(fileName))
                    : (RegistryType?)parent.FileType;
                return FileSystemElementConverter.ToFileSystemElement(registryEntry, parentType == RegistryType.UBER);
            }

            // Only a path with no registry row at all, not ignored for its file or directory kind,
            // and passing ShouldFetchRemoteElement is resolved from the server; an entry that
            // exists but is not available yields null.
            if (registryEntry == null && !FileNameUtils.IsIgnoredFileOrDirectory(fileName, info.IsDirectory) && ShouldFetchRemoteElement(fileName))
            {
                return ResolvePath(fileName);
            }

            return null;
        }

        /// <summary>
        /// Same conversion as GetBackendElement, but over every registry row with this name under
        /// the parent's id, so one name can yield several elements; when there are no rows, the
        /// result is an empty list.
        /// </summary>
        public IEnumerable<IFileSystemElement> GetBackendElementByFilename(string fileName, IFileSystemElement parent, IDokanFileInfo info)
        {
            IEnumerable<RegistryEntry> registryEntries = registryPersistence.LoadByNameAndParentId(fileName, parent.Id);
            List<IFileSystemElement> fileSystemElements = new List<IFileSystemElement>();
            foreach (var registryEntry in registryEntries)
            {
                if (RegistryEntryUtils.IsEntryAvailable(registryEntry))
                {
                    RegistryType? parentType = parent == null
                        ? registryPersistence.GetFileType(Path.GetDirectoryName(fileName))
                        : (RegistryType?)parent.FileType;
                    fileSystemElements.Add(FileSystemElementConverter.ToFileSystemElement(registryEntry, parentType == RegistryType.UBER));
                }
                else if (registryEntry == null && !FileNameUtils.IsIgnoredFileOrDirectory(fileName, info.IsDirectory) && ShouldFetchRemoteElement(fileName))
                {
                    fileSystemElements.Add(ResolvePath(fileName));
                }
            }
            
            return fileSystemElements;
        }

        /// <summary>
        /// Returns the local listing, and when connected with cloud view on, also checks whether
        /// the directory's registry entry qualifies for a server fetch.
        /// </summary>
        public IList<IFileSystemElement> GetChildren(string fileName, IFileSystemElement parent)
        {
            IList<IFileSystemElement> fileSystemElements = local.GetChildren(fileName, parent);

            if (connectivityTracker.IsConnectedToBackend && settingsResource.UseCloudView)
            {
                RegistryEntry parentEntry = registryPersistence.LoadByFilePath(fileName);
                if (RegistryEntryUtils.IsEntryAvailable(parentEntry) && ShouldFetchChildrenFromServer(parentEntry))
                {
                    // The background fetch starts for a qualifying directory even when local
                    // children exist, so the current listing is returned at once while fresher
                    // content loads behind it.
                    BackgroundFetchContext context = cloudViewBackgroundFetcher.FetchContentInBackground(parentEntry);
                    if (!fileSystemElements.Any())
                    {
                        // Only an empty listing waits: on success the directory is listed locally
                        // again, so the rows the fetch just wrote are picked up.
                        if (TryLoadingChildrenWithTimeout(context))
                        {
                            return local.GetChildren(fileName, parent);
                        }

                        logger.DebugFormat("Could not fetch content of '{0}' in time. Requesting explorer notification on finish.", Obfuscator.Path(fileName));
                        // On timeout the fetch keeps running, and this flag asks it to notify the
                        // shell when it finishes, so the view that was shown as empty gets
                        // refreshed.
                        context.NotifyExplorer = true;
                    }
                }
            }

            return fileSystemElements;
        }

        public IList<IFileSystemElement> GetChildren(string fileName, string searchPattern, IFileSystemElement parent)
        {
            return local.GetChildren(fileName, searchPattern, parent);
        }

        /// <summary>
        /// Wait returns false when the loading timeout elapses; a faulted or cancelled task makes
        /// Wait throw, which is swallowed here and also counts as not loaded.
        /// </summary>
        private static bool TryLoadingChildrenWithTimeout(BackgroundFetchContext context)
        {
            try
            {
                return context.CompletionSource.Task.Wait(Constants.BackgroundContentLoadingTimeout);
            }
            catch
            {
                return false;
            }
        }

        public void HandleFileWritten(IFileSystemElement element)
        {
            local.HandleFileWritten(element);
        }

        /// <summary>
        /// Falls back to the path resolver only when nothing is found locally, the path's own
        /// registry status has UBER_COLLECTION, and its top-level collection is known and not a
        /// SYNC_COLLECTION.
        /// </summary>
        public bool HasChildren(string fileName, IFileSystemElement parent)
        {
            // The returned element is discarded; the call is made for its side effect of
            // registering remote data before the local check.
            EnsureCloudViewDataAvailable(fileName);

            bool dataFoundLocally = local.HasChildren(fileName, parent);
            if (!dataFoundLocally)
            {
                RegistryStatus? colStatus = registryPersistence.GetStatusForPath(fileName);

                if (colStatus?.HasFlag(RegistryStatus.UBER_COLLECTION) ?? false)
                {
                    if (IsCloudCollection(fileName))
                    {
                        return cloudViewPathResolver.HasChildren(fileName);
                    }
                }
            }

            return dataFoundLocally;
        }

        /// <summary>
        /// Both the source and the destination path go through remote resolution before the local
        /// move runs; a failure on either aborts the move by rethrowing.
        /// </summary>
        public NtStatus Move(string srcPath, string dstPath, bool replace)
        {
            EnsureCloudViewDataAvailable(srcPath);
            EnsureCloudViewDataAvailable(dstPath);

            return local.Move(srcPath, dstPath, replace);
        }

        /// <summary>
        /// Looks the element up by id, maps it to a data file path and opens through the local
        /// implementation only once element.DataFilePath is set; every other outcome ends in
        /// FileNotFoundException.
        /// </summary>
        public FileStream OpenStream(string fileName,
            IFileSystemElement element,
            FileShare share,
            FileMode mode,
            System.IO.FileAccess fileAccess,
            FileOptions fileOptions)
        {
            RegistryEntry entry = registryPersistence.LoadById(element.Id);
            if (entry != null)
            {
                string filePath = DataPathUtils.GetDataFilePath(entry);

                if (filePath != null)
                {
                    if (File.Exists(filePath))
                    {
                        // A file present on disk clears the OUTDATED flag and refreshes the sync
                        // status for that entity before the stream opens.
                        if (entry.Status.HasFlag(RegistryStatus.OUTDATED))
                        {
                            registryPersistence.UpdateStatus(entry.EntityId, RegistryStatus.OUTDATED, RegistryStatus.NONE);
                            syncStatusResource.UpdateSyncStatusByEntityId(entry.EntityId);
                        }

                        element.DataFilePath = filePath;
                    }
                    else if (entry.Status.HasFlag(RegistryStatus.NOT_AVAILABLE))
                    {
                        element.DataFilePath = DownloadWithTimeoutOrThrow(entry);
                    }

                    if (element.DataFilePath != null)
                    {
                        return local.OpenStream(fileName, element, share, mode, fileAccess, fileOptions);
                    }
                }
            }

            logger.ErrorFormat("Stream to '{0}' could not be opened (entry found: {1}).", element.Id, entry != null);
            throw new FileNotFoundException($"{fileName} does not exist locally.");
        }

        public NtStatus SetFileTime(IFileSystemElement element, DateTime? creationTime, DateTime? lastWriteTime, DateTime? lastAccessTime)
        {
            return local.SetFileTime(element, creationTime, lastWriteTime, lastAccessTime);
        }

        /// <summary>
        /// Reuses a transfer already running for the entity, otherwise queues one at HIGH priority,
        /// then blocks for at most OpenDocumentDownloadWait and returns the downloaded path.
        /// </summary>
        private string DownloadWithTimeoutOrThrow(RegistryEntry entry)
        {
            // Checking disk space up front throws before any transfer is queued.
            if (fileTransferService.IsTransferBlockedDueToDiskSpaceLimitation(entry.UserId))
            {
                throw handleDiskSpaceExceededAndCreateException(entry);
            }

            Task<string> downloadTask = fileTransferService.GetExistingTaskForEntity(entry.EntityId)
                                        ?? fileTransferService.QueueDownload(entry.EntityId, FileTransferService.Priority.HIGH);

            try
            {
                // Result is read only after Wait returned true; a completed task with a null path
                // counts as failure and falls through to the timeout exception.
                if (downloadTask.Wait(Constants.OpenDocumentDownloadWait) &&
                    downloadTask.Result != null &&
                    !downloadTask.IsFaulted &&
                    !downloadTask.IsCanceled)
                {
                    return downloadTask.Result;
                }
            }
            catch (AggregateException aggregateException)
            {
                // A faulted task makes Wait throw AggregateException. A disk-space failure becomes
                // the same exception as the up-front check. Any other failure returns null, which
                // OpenStream turns into FileNotFoundException.
                if (containsFileTransferOutOfDiskSpaceException(aggregateException))
                {
                    throw handleDiskSpaceExceededAndCreateException(entry);
                }

                logger.ErrorFormat("A unexpected error occured. {0}", aggregateException);
                return null;
            }

            // On timeout the user is notified and the open fails; this method does not cancel the
            // transfer, so it can still complete later.
            logger.DebugFormat("File '{0}' could not be downloaded in time.", entry.EntityId);
            Notifications.ShowInfoBalloonTip(Messages.CouldNotDownloadInTime);
            throw new FileNotFoundException($"{entry.FileName} could not be downloaded in time");
        }

        /// <summary>
        /// Checks only the direct inner exceptions of the aggregate, without flattening nested
        /// aggregates.
        /// </summary>
        private bool containsFileTransferOutOfDiskSpaceException(AggregateException e)
        {
            foreach (var innerException in e.InnerExceptions)
            {
                if (innerException is FileTransferOutOfDiskSpaceException)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Logs, shows the disk-space notice and returns the exception for the caller to throw, so
        /// the up-front check and the failed-task path report the same way.
        /// </summary>
        private FileNotFoundException handleDiskSpaceExceededAndCreateException(RegistryEntry entry)
        {
            logger.DebugFormat("Skipping download of entityId '{0}' as not enough space left on device.", entry.EntityId);
            Notifications.ShowInfoBalloonTip(Messages.NotEnoughDiskSpaceLeftOnDevice);
            return new FileNotFoundException($"{entry.FileName} could not be downloaded due to missing disk space");
        }

        private IFileSystemElement EnsureCloudViewDataAvailable(string filePath)
        {
            if (ShouldFetchRemoteElement(filePath))
            {
                return ResolvePath(filePath);
            }

            return null;
        }

        /// <summary>
        /// Logs and rethrows the original exception unchanged, so the file-system call that
        /// triggered resolution fails with the resolver's error.
        /// </summary>
        private IFileSystemElement ResolvePath(string filePath)
        {
            try
            {
                return cloudViewPathResolver.ResolvePath(filePath);
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Unable to fetch cloud data for '{0}': {1}", Obfuscator.Path(filePath), e);
                throw;
            }
        }

        /// <summary>
        /// Qualifies server-backed collection, folder or group entries flagged UBER_COLLECTION that
        /// were not created manually; entries under a synced path are skipped.
        /// </summary>
        private bool ShouldFetchChildrenFromServer(RegistryEntry parentEntry)
        {
            // A null entry, a missing BackendId, a missing UBER_COLLECTION flag or a
            // MANUALLY_CREATED change type each disqualify the entry on its own.
            if (parentEntry == null ||
                parentEntry.BackendId == null ||
                !parentEntry.Status.HasFlag(RegistryStatus.UBER_COLLECTION) ||
                parentEntry.ChangeType.HasFlag(RegistryChangeType.MANUALLY_CREATED))
            {
                return false;
            }

            return (parentEntry.FileType == RegistryType.COLLECTION ||
                    parentEntry.FileType == RegistryType.FOLDER ||
                    parentEntry.FileType == RegistryType.GROUP) &&
                   !IsSyncedPath(parentEntry.FilePath); // Synced collections are available locally
        }

        /// <summary>
        /// Example: for \A\b.txt with no registry row, a null status for \A leads to a fetch, while
        /// a status for \A without UBER_COLLECTION does not.
        /// </summary>
        private bool ShouldFetchRemoteElement(string fileName)
        {
            if (connectivityTracker.IsConnectedToBackend &&
                settingsResource.UseCloudView &&
                !IsSyncedPath(fileName) &&
                !((IRegistryPathCheck)registryPersistence).HasPath(fileName))
            {
                RegistryStatus? collectionStatus = GetParentStatus(fileName);
                return collectionStatus == null ||
                       collectionStatus.Value.HasFlag(RegistryStatus.UBER_COLLECTION); // Only show uber files from uber collections
            }

            return false;
        }

        /// <summary>
        /// Unlike GetParentStatus, this reads the status of the top-level collection rather than of
        /// the immediate parent directory.
        /// </summary>
        private RegistryStatus? GetCollectionStatus(string fileName)
        {
            string collectionPath = GetCollectionPath(fileName);
            return registryPersistence.GetStatusForPath(collectionPath);
        }

        private RegistryStatus? GetParentStatus(string fileName)
        {
            string collectionPath = Path.GetDirectoryName(fileName);
            return registryPersistence.GetStatusForPath(collectionPath);
        }

        /// <summary>
        /// Keeps at most the first two segments: \A\B\c.txt gives \A\B, while \A gives \A. An empty
        /// path gives just the separator.
        /// </summary>
        private static string GetCollectionPath(string fileName)
        {
            char separator = Path.DirectorySeparatorChar;
            return separator + Path.Combine(fileName.Trim(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar).Take(2).ToArray());
        }

        private bool IsSyncedPath(string dstPath)
        {
            return RegistryEntryUtils.IsSyncedPath(registryPersistence, dstPath);
        }

        /// <summary>
        /// An unknown collection status counts as not cloud; otherwise any collection without
        /// SYNC_COLLECTION is treated as cloud.
        /// </summary>
        private bool IsCloudCollection(string dstPath)
        {
            RegistryStatus? colStatus = GetCollectionStatus(dstPath);
            if (colStatus == null)
            {
                return false;
            }

            return !colStatus.Value.HasFlag(RegistryStatus.SYNC_COLLECTION);
        }
    }
}
