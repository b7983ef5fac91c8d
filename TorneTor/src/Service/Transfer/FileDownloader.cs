/*
 * Downloads one document version from the REST client into the local data folder and then either
 * puts it in place and records it as downloaded, or keeps it as a version file when the document
 * was changed locally in the meantime. DownloadDocument drives the flow. It derives a downloading
 * path and a completed path from the final path and version, and removes stale sibling files. It
 * then fills the completed file through DownloadDocumentToPath, resuming a partial temp file when
 * one exists, and only afterwards consults the registry. HashingStream lets a fresh download
 * compute its SHA-1 while copying, so the file need not be read a second time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Clients;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;
using Ninject;

namespace TorneTor.Service.Transfer
{
    /// <summary>
    /// Pass-through stream that feeds every byte read from or written to the wrapped stream into
    /// the given hash algorithm; the hash depends on seeing bytes strictly in order, so seeking and
    /// setting Position are refused, and ComputeHash belongs after the last Read or Write.
    /// </summary>
    public class HashingStream : Stream
    {
        private readonly Stream target;
        private readonly System.Security.Cryptography.HashAlgorithm hashAlgorithm;

        public HashingStream(Stream target, System.Security.Cryptography.HashAlgorithm hashAlgorithm)
        {
            this.target = target;
            this.hashAlgorithm = hashAlgorithm;

        }

        public override bool CanRead => target.CanRead;

        public override bool CanSeek => false;

        public override bool CanWrite => target.CanWrite;

        public override long Length => target.Length;

        public override long Position
        {
            get => target.Position;
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
            target.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var readcount = target.Read(buffer, offset, count);
            if (readcount > 0)
            {
                // Only the bytes actually returned are hashed; a zero-length read marks the end of
                // the stream and adds nothing.
                hashAlgorithm.TransformBlock(buffer, offset, readcount, null, 0);
            }
            return readcount;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            target.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            hashAlgorithm.TransformBlock(buffer, offset, count, null, 0);
            target.Write(buffer, offset, count);
        }

        /// <summary>
        /// Closes the hash with an empty final block and returns the digest of everything that
        /// passed through; the algorithm is finalized after this call.
        /// </summary>
        public byte[] ComputeHash()
        {
            hashAlgorithm.TransformFinalBlock(new byte[0], 0, 0);
            return hashAlgorithm.Hash;
        }
    }
    /// <summary>
    /// Performs the download for one transfer context; DownloadDocument is its entry point and
    /// every other method is a private step of it.
    /// </summary>
    public class FileDownloader
    {
        /// <summary>
        /// 81920 bytes per read in CopyTo, the same size that Stream.CopyTo uses by default.
        /// </summary>
        private const int DEFAULT_COPY_BUFFER_SIZE = 81920;
        /// <summary>
        /// Both names append the version to the final path, e.g. 'C:\data\doc.pdf' with version 3
        /// gives 'C:\data\doc.pdf.v3.temp' while bytes arrive and 'C:\data\doc.pdf.v3' once the
        /// body is complete.
        /// </summary>
        private const string DOWNLOADING_TEMP_FILE_FORMAT = "{0}.v{1}.temp";
        private const string DOWNLOADED_TEMP_FILE_FORMAT = "{0}.v{1}";

        private readonly IDocumentRestClient documentRestClient;
        private readonly FileUtils fileUtils;
        private readonly SettingsResource settingsResource;
        private readonly VersionFilesResource versionFilesResource;
        private readonly DbExecutor dbExecutor;
        private readonly ILog logger = LogManager.GetLogger(typeof(FileDownloader));

        [Inject]
        public FileDownloader(DbExecutor dbExecutor, IDocumentRestClient documentRestClient, FileUtils fileUtils, SettingsResource settingsResource, VersionFilesResource versionFilesResource)
        {
            this.dbExecutor = dbExecutor;
            this.documentRestClient = documentRestClient;
            this.fileUtils = fileUtils;
            this.settingsResource = settingsResource;
            this.versionFilesResource = versionFilesResource;
        }

        internal void DownloadDocument(FileTransferContext context)
        {
            // For VERSION entries this is the version file path, otherwise the document path, as
            // chosen by FileTransferContext.InternalFilePath.
            var finalDocumentPath = context.InternalFilePath;
            EnsureDocumentPathExists(finalDocumentPath);

            var tempDownloadPath = string.Format(DOWNLOADING_TEMP_FILE_FORMAT, finalDocumentPath, context.Version);
            var completedDownloadPath = string.Format(DOWNLOADED_TEMP_FILE_FORMAT, finalDocumentPath, context.Version);
            // Files from other versions left by earlier attempts are removed, but the current temp
            // and completed files survive, so a partial download can resume and a finished one is
            // reused.
            CleanupObsoleteTempFiles(finalDocumentPath, tempDownloadPath, completedDownloadPath);

            string sha1Hash = null;
            // A completed file from an earlier run is not fetched again and sha1Hash stays null,
            // so CompleteDownload hashes it from disk. The temp file is renamed only after the
            // full body arrived and passed the size check, so the completed name always denotes a
            // full file.
            if (!fileUtils.IsFile(completedDownloadPath))
            {
                sha1Hash = DownloadDocumentToPath(context, tempDownloadPath);
                fileUtils.MoveFile(tempDownloadPath, completedDownloadPath);
            }

            // The choice between overwriting and keeping a version file is made only after the
            // bytes are on disk, so it sees local changes made during the download.
            dbExecutor.Execute<RegistryPersistence>(registryPersistence =>
            {
                var entries = registryPersistence.LoadByEntityId(context.EntityId).ToList();
                var anyEntryIsChanged = entries.Any(e => e.ChangeType.HasFlag(RegistryChangeType.LOCAL));
                // Any entry with the LOCAL flag, or a document file locked by another process,
                // means the local copy must not be overwritten.
                if (anyEntryIsChanged || fileUtils.isDocumentLocked(finalDocumentPath))
                {
                    logger.WarnFormat("Document '{0}' has been modified locally while downloading. Creating a version file.", context.EntityId);
                    CreateVersionFile(context, registryPersistence, completedDownloadPath, entries);
                }
                else
                {
                    CompleteDownload(context, registryPersistence, finalDocumentPath, completedDownloadPath, sha1Hash);
                }
            });
        }

        private void CompleteDownload(FileTransferContext context, RegistryPersistence registryPersistence, string finalDocumentPath, string completedDownloadPath, string sha1Hash)
        {
            MoveAndSetFiletime(context, completedDownloadPath, finalDocumentPath);
            // A resumed or previously completed download carries no streamed hash, so the SHA-1 is
            // computed from the file just moved into place.
            var hash = sha1Hash ?? fileUtils.CalculateSha1Hash(context.InternalFilePath);
            registryPersistence.UpdateEntriesByEntityId(context.EntityId, hash, RegistryStatus.DOWNLOADED);
        }

        private void CreateVersionFile(FileTransferContext context, RegistryPersistence registryPersistence, string completedDownloadPath, IEnumerable<RegistryEntry> entries)
        {
            // Unlike DownloadToFile, this requests metadata without a version argument; the result
            // is handed to the version file resource for each entry.
            var documentMetadata = documentRestClient.GetDocumentMetadata<DocumentBasicMetadata>(context.UserId, context.BackendId);
            foreach (var entry in entries)
            {
                // When a version file is produced, the downloaded bytes replace it; otherwise the
                // completed file is deleted because a version file already exists, so no .vN file
                // is left for a later run to reuse.
                var version = versionFilesResource.DownloadLatestVersionFile(registryPersistence, documentMetadata, entry, out var downloaded);
                if (downloaded)
                {
                    MoveAndSetFiletime(context, completedDownloadPath, DataPathUtils.GetVersionFilePath(context.UserId, version));
                }
                else
                {
                    if (fileUtils.Exists(completedDownloadPath))
                    {
                        logger.DebugFormat("File '{0}' has been changed locally and version file already exists.", context.EntityId);
                        fileUtils.DeleteFile(completedDownloadPath);
                    }
                }
            }
        }

        private void MoveAndSetFiletime(FileTransferContext context, string srcPath, string dstPath)
        {
            fileUtils.MoveAndReplaceFile(srcPath, dstPath);
            // Timestamps come from the first registry entry that carries an upload date or a
            // version date; either may be null.
            fileUtils.SetFiletime(dstPath, context.UploadDate, context.VersionDate);
        }

        private string DownloadDocumentToPath(FileTransferContext context, string tempDownloadPath)
        {
            // The cancellation context is keyed by the transfer's registry ids and the DOWN
            // direction, and it is disposed when the copy ends, whatever the outcome.
            using (var cancellationContext = TaskManagementUtil.CreateCancellationContext(context.RegistryIds, FileTransferDirection.DOWN))
            {
                // A non-empty temp file is resumed from its current length, e.g. 4,194,304 bytes
                // already present becomes the range start; if the server rejects that range, the
                // temp file is recreated from scratch.
                var fileSize = fileUtils.GetFileSize(tempDownloadPath);
                if (fileSize > 0)
                {
                    try
                    {
                        return ResumeDownload(context, cancellationContext, tempDownloadPath, fileSize);
                    }
                    catch (RequestedRangeNotSatisfiableException)
                    {
                        return NewDownload(context, cancellationContext, tempDownloadPath);
                    }
                }
                return NewDownload(context, cancellationContext, tempDownloadPath);
            }
        }

        private string NewDownload(FileTransferContext context, TaskManagementUtil.SyncCancellationContext cancellationContext, string filepath)
        {
            // FileMode.Create truncates any leftover temp file, and this path hashes while
            // copying, so a fresh download returns its SHA-1.
            using (var fileStream = File.Open(filepath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                return DownloadToFile(context, cancellationContext, fileStream, filepath);
            }
        }

        private string ResumeDownload(FileTransferContext context, TaskManagementUtil.SyncCancellationContext cancellationContext, string filepath, long range)
        {
            // Appends after the existing bytes; the returned hash is null because the earlier part
            // was never hashed.
            using (var fileStream = File.Open(filepath, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                return DownloadToFile(context, cancellationContext, fileStream, filepath, range);
            }
        }

        private string DownloadToFile(FileTransferContext context, TaskManagementUtil.SyncCancellationContext cancellationContext, FileStream fileStream, string filepath, long? range = null)
        {
            // Metadata for the exact version supplies the expected size, which is used both for
            // the disk space check and for the completeness check.
            var metadata = documentRestClient.GetDocumentMetadata<DocumentBasicMetadata>(context.UserId, context.BackendId, context.Version);
            // If the free space cannot be read, this stays 0 and the comparison below then fails
            // for any positive requirement.
            ulong availableSpace = 0;
            try
            {
                availableSpace = fileUtils.GetAvailableFreeSpaceOnPath(filepath);
            }
            catch (Win32Exception w32Exp)
            {
                logger.WarnFormat("The available disk space could not be determined. Errorcode {0}, '{1}'", w32Exp.ErrorCode, w32Exp.Message);
            }

            // Required space is the full document size plus a threshold in MB, e.g. a 10 MB file
            // with a 100 MB threshold needs 115,343,360 bytes free; the full size is required even
            // when resuming.
            if (availableSpace < (ulong)(metadata.Size + settingsResource.MinimalSpaceLeftOnDeviceThresholdInMB * 1024L * 1024L))
            {
                logger.WarnFormat("The available disk space ({0}) is less than the size of the requested file ({1}) and the disk space threshold ({2}).", availableSpace, metadata.Size, settingsResource.MinimalSpaceLeftOnDeviceThresholdInMB * 1024L * 1024L);
                // A transfer that was already cancelled reports cancellation instead of a disk
                // space error.
                cancellationContext.Token.ThrowIfCancellationRequested();
                throw new FileTransferOutOfDiskSpaceException();
            }
            string sha1Hash = null;
            long totalBytesRead = 0;
            using (var downloadStream = documentRestClient.DownloadDocument(context.UserId, context.BackendId, context.Version, range))
            {
                try
                {
                    if (!range.HasValue || range <= 0)
                    {
                        totalBytesRead = CopyHashed(fileStream, downloadStream, out sha1Hash, cancellationContext.Token);
                    }
                    else
                    {
                        // The server sends only the bytes after the range, so the bytes already on
                        // disk are added back, e.g. 4 MB present plus 6 MB received gives 10 MB in
                        // total.
                        totalBytesRead = CopyTo(downloadStream, fileStream, cancellationContext.Token) + range.Value;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation raised in the copy loop is turned into the transfer-specific
                    // exception.
                    throw new FileTransferCancelledException();
                }
            }
            // A body shorter than the metadata size is rejected, and the temp file is left in
            // place for a later resume.
            if (totalBytesRead < metadata.Size)
            {
                throw new IncompleteFileTransferException("Only " + totalBytesRead + " of " + metadata.Size + " bytes were downloaded for document '" + context.BackendId + "'");
            }
            return sha1Hash;
        }

        private static long CopyHashed(FileStream fileStream, Stream downloadStream, out string sha1Hash, CancellationToken cancellationToken)
        {
            using (var hasher = System.Security.Cryptography.SHA1.Create())
            {
                // The hashing stream wraps the source, so each chunk is hashed as it is read and
                // before it is written to the file.
                var hasherTargetStream = new HashingStream(downloadStream, hasher);
                var readTotalBytes = CopyTo(hasherTargetStream, fileStream, cancellationToken);
                // BitConverter gives uppercase byte pairs separated by dashes; removing the dashes
                // leaves a 40-character hex string.
                sha1Hash = BitConverter.ToString(hasherTargetStream.ComputeHash()).Replace("-", string.Empty);
                return readTotalBytes;
            }
        }

        private static long CopyTo(Stream source, Stream destination, CancellationToken cancellationToken)
        {
            var buffer = new byte[DEFAULT_COPY_BUFFER_SIZE];
            long totalBytes = 0;
            int bytesRead;

            // A read of 0 bytes ends the loop; cancellation is checked after each read, so a
            // cancel discards the chunk just read instead of writing it.
            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                destination.Write(buffer, 0, bytesRead);
                totalBytes += bytesRead;
            }
            return totalBytes;
        }

        private void EnsureDocumentPathExists(string finalDocumentPath)
        {
            // Creates the parent folder so that opening the temp file cannot fail on a missing
            // directory.
            fileUtils.CreateDirectory(Path.GetDirectoryName(finalDocumentPath));
        }

        private void CleanupObsoleteTempFiles(string finalDocumentPath, string tempDownloadPath, string completedDownloadPath)
        {
            // Every file in the document's folder whose name starts with the document's file name
            // is considered, e.g. 'doc.pdf.v2.temp' and 'doc.pdf.v2' are deleted while version 3
            // is being fetched.
            foreach (var path in GetExistingFilePathsFor(finalDocumentPath))
            {
                if (path != finalDocumentPath && path != tempDownloadPath && path != completedDownloadPath)
                {
                    fileUtils.DeleteFile(path);
                }
            }
        }

        private string[] GetExistingFilePathsFor(string documentPath)
        {
            return fileUtils.GetFiles(Path.GetDirectoryName(documentPath), Path.GetFileName(documentPath) + "*");
        }
    }

    /// <summary>
    /// Thrown when a download or upload is stopped through its cancellation token, in place of the
    /// framework's cancellation exceptions.
    /// </summary>
    [Serializable]
    public class FileTransferCancelledException : Exception
    {
        public FileTransferCancelledException() { }
    }

    [Serializable]
    internal class FileTransferOutOfDiskSpaceException : Exception
    {
        public FileTransferOutOfDiskSpaceException()
        {
        }
    }

    [Serializable]
    internal class IncompleteFileTransferException : Exception
    {
        public IncompleteFileTransferException(string message) : base(message)
        {
        }
    }
}
