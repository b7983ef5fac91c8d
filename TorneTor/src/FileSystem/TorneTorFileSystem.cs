/*
 * Answers Dokan's callbacks for the mounted drive by sending each request either to the
 * file-system operations or to the virtual file adapter. CreateFile decides for each path whether
 * it is the root, a desktop.ini, an existing backend element or a new item. It stores a
 * FileSystemContext in info.Context, which the later callbacks read. Reads and writes use the
 * context's stream on the element's data file, or a short-lived stream when paging I/O arrives
 * after Cleanup. Each batch of writes is handed to the operations once, in Cleanup or CloseFile.
 * Deletes and moves are refused for the root and its direct children.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using TorneTor.CommunicationService.Model;
using TorneTor.FileSystem.Exceptions;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Utils;
using TorneTor.VirtualFileSystem.FileSystem;
using TorneTor.VirtualFileSystem.FileSystem.Adapter;
using DokanNet;
using DokanNet.Logging;
using FileAccess = DokanNet.FileAccess;

namespace TorneTor.FileSystem
{
    /// <summary>
    /// The drive Dokan mounts. Paths are relative to the mount point; each handle keeps a
    /// FileSystemContext in info.Context holding its element and the stream on the element's data
    /// file.
    /// </summary>
    public class TorneTorFileSystem : IDokanOperations
    {
        private const string DESKTOP_INI = "desktop.ini";

        private readonly string name;
        private readonly string mountPath;
        /// <summary>
        /// In this class, dataPath is used only to pick the disk whose free-space figures are
        /// reported.
        /// </summary>
        private readonly string dataPath;
        private readonly ILogger logger;
        private readonly IFileSystemOperations fileSystemOperations;
        private readonly IDeniedActionResource deniedActionResource;
        /// <summary>
        /// The adapter is built from the same operations object, so this class and the adapter work
        /// on one backend view.
        /// </summary>
        private readonly VirtualFileAdapter adapter;

        public TorneTorFileSystem(string name, string mountPath, string dataPath, ILogger logger,
            IFileSystemOperations fileSystemOperations, IProcessRestrictor processRestrictor,
            IDesktopIniResource desktopIniResource, IDeniedActionResource deniedActionResource)
        {
            this.name = name;
            this.mountPath = mountPath;
            this.dataPath = dataPath;
            this.logger = logger;
            this.fileSystemOperations = fileSystemOperations;
            this.deniedActionResource = deniedActionResource;
            adapter = new VirtualFileAdapter(logger, fileSystemOperations, processRestrictor, desktopIniResource);
        }

        /// <summary>
        /// Order matters here. The root and desktop.ini are answered before any backend lookup. An
        /// existing element then wins over creation, so only a missing path with a create mode
        /// reaches the create branches.
        /// </summary>
        public NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode,
            FileOptions options, FileAttributes attributes, IDokanFileInfo info)
        {
            // The root is no registry entry; it is always there as a directory.
            if (DataPathUtils.IsRootDirectory(fileName))
            {
                info.IsDirectory = true;
                info.Context = new FileSystemContext();
                return DokanResult.Success;
            }

            // The name comparison ignores case, so Desktop.ini or DESKTOP.INI in any folder also
            // goes to the adapter.
            if (DESKTOP_INI.Equals(Path.GetFileName(fileName), StringComparison.OrdinalIgnoreCase))
            {
                return adapter.OpenDesktopIni(fileName, info);
            }

            var element = fileSystemOperations.GetBackendElement(fileName, null, info);
            if (element != null)
            {
                // CreateNew must fail when the item exists. OpenOrCreate, Create and the other
                // modes open the item and leave the mode to the adapter.
                if (mode == FileMode.CreateNew)
                {
                    return DokanResult.FileExists;
                }

                // The context holding the element is set before the call, and info is passed by
                // ref, so the adapter works on this context.
                info.Context = new FileSystemContext { Element = element };
                return adapter.OpenExistingDocument(fileName, ref info, access, share, mode, options);
            }

            // Open and Truncate need an existing item. Create, CreateNew, OpenOrCreate and Append
            // go on to create it.
            if (mode == FileMode.Open || mode == FileMode.Truncate)
            {
                return DokanResult.FileNotFound;
            }

            if (info.IsDirectory)
            {
                var status = fileSystemOperations.CreateDirectory(fileName, out IFileSystemElement directory);
                // The new directory's element is stored in the context whatever status
                // CreateDirectory returned.
                info.Context = new FileSystemContext { Element = directory };
                return status;
            }

            return adapter.CreateNewDocument(fileName, ref info, access, share, mode, options);
        }

        /// <summary>
        /// The last handle was closed: the stream is released, then a pending delete or the written
        /// content goes to the operations.
        /// </summary>
        public void Cleanup(string fileName, IDokanFileInfo info)
        {
            var context = info.Context as FileSystemContext;
            // The stream is closed before Delete or HandleWritten, so this handle no longer holds
            // the data file open.
            CloseStream(context);

            if (info.DeletePending)
            {
                // Dropping the context keeps CloseFile from handing over content of a deleted file.
                info.Context = null;
                fileSystemOperations.Delete(fileName);
            }
            else
            {
                HandleWritten(context);
            }
        }

        /// <summary>
        /// Paging writes may come after Cleanup, so their content is handed over here.
        /// </summary>
        public void CloseFile(string fileName, IDokanFileInfo info)
        {
            var context = info.Context as FileSystemContext;
            CloseStream(context);
            // This catches writes that set Written after Cleanup. If Cleanup already handed them
            // over, Written is false and nothing is sent twice.
            HandleWritten(context);
            info.Context = null;
        }

        /// <summary>
        /// Null is allowed for both the context and the stream: the root's context has no stream,
        /// and a deleted handle's context was dropped in Cleanup.
        /// </summary>
        private static void CloseStream(FileSystemContext context)
        {
            if (context?.FileStream != null)
            {
                context.FileStream.Dispose();
                context.FileStream = null;
            }
        }

        private void HandleWritten(FileSystemContext context)
        {
            if (context != null && context.Written)
            {
                // The flag is cleared before the call, so a second call from CloseFile does
                // nothing unless new writes came in between.
                context.Written = false;
                fileSystemOperations.HandleFileWritten(context.Element);
            }
        }

        public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
        {
            var context = (FileSystemContext)info.Context;
            if (context.FileStream == null)
            {
                // Paging read after Cleanup closed the handle's stream.
                using (var stream = new FileStream(context.Element.DataFilePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // At most buffer.Length bytes are read from offset. Near the end fewer bytes
                    // come back, and at or past the end bytesRead is 0.
                    stream.Position = offset;
                    bytesRead = stream.Read(buffer, 0, buffer.Length);
                }

                return DokanResult.Success;
            }

            // The lock keeps setting the position and reading together when several threads use
            // the same handle.
            lock (context.FileStream)
            {
                context.FileStream.Position = offset;
                bytesRead = context.FileStream.Read(buffer, 0, buffer.Length);
            }

            return DokanResult.Success;
        }

        public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
        {
            var context = (FileSystemContext)info.Context;
            if (context.FileStream == null)
            {
                // Paging write after Cleanup closed the handle's stream.
                using (var stream = new FileStream(context.Element.DataFilePath, FileMode.Open, System.IO.FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    // ReadWrite and Delete sharing let this temporary stream open the data file
                    // while other handles on it stay open.
                    bytesWritten = Write(stream, buffer, offset, info);
                }
            }
            else
            {
                lock (context.FileStream)
                {
                    bytesWritten = Write(context.FileStream, buffer, offset, info);
                }
            }

            // Written is set for both paths, so Cleanup or CloseFile hands the content over.
            context.Written = true;
            return DokanResult.Success;
        }

        /// <summary>
        /// Paging writes come in whole pages and must not make the file longer than it is.
        /// </summary>
        private static int Write(FileStream stream, byte[] buffer, long offset, IDokanFileInfo info)
        {
            // WriteToEndOfFile ignores the offset and appends at the current length.
            long position = info.WriteToEndOfFile ? stream.Length : offset;
            int count = buffer.Length;
            if (info.PagingIo)
            {
                // Example: a 4096-byte paging write at offset 8192 into a 10000-byte file gives
                // count = min(4096, 10000 − 8192) = 1808. At or beyond the end, count is 0 and
                // WriteFile still reports success.
                count = (int)Math.Max(0, Math.Min(count, stream.Length - position));
            }

            stream.Position = position;
            stream.Write(buffer, 0, count);
            return count;
        }

        /// <summary>
        /// With no context or no stream this does nothing and still returns success.
        /// </summary>
        public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
        {
            (info.Context as FileSystemContext)?.FileStream?.Flush();
            return DokanResult.Success;
        }

        public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
        {
            // The as cast lets a missing context through; in that case the element is looked up by
            // path.
            var context = info.Context as FileSystemContext;

            if (DataPathUtils.IsRootDirectory(fileName))
            {
                fileInfo = new FileInformation { FileName = fileName, Attributes = FileAttributes.Directory };
                return DokanResult.Success;
            }

            // desktop.ini is served from a local file and has no element.
            if (context?.Element == null && context?.FileStream != null)
            {
                var file = new FileInfo(context.FileStream.Name);
                fileInfo = new FileInformation
                {
                    FileName = Path.GetFileName(fileName),
                    Attributes = file.Attributes,
                    Length = file.Length,
                    CreationTime = file.CreationTime,
                    LastAccessTime = file.LastAccessTime,
                    LastWriteTime = file.LastWriteTime
                };
                return DokanResult.Success;
            }

            // The handle's element is used first; the path lookup runs only when the context holds
            // none.
            var element = context?.Element ?? fileSystemOperations.GetBackendElement(fileName, null, info);
            if (element == null)
            {
                // The empty FileInformation only keeps the out parameter assigned for the
                // FileNotFound result.
                fileInfo = new FileInformation();
                return DokanResult.FileNotFound;
            }

            fileInfo = ToFileInformation(element);
            return DokanResult.Success;
        }

        /// <summary>
        /// The element's fields are copied one to one, with Size becoming Length.
        /// </summary>
        private static FileInformation ToFileInformation(IFileSystemElement element)
        {
            return new FileInformation
            {
                FileName = element.FileName,
                Attributes = element.Attributes,
                Length = element.Size,
                CreationTime = element.CreationTime,
                LastAccessTime = element.LastAccessTime,
                LastWriteTime = element.LastWriteTime
            };
        }

        /// <summary>
        /// The directory's element from the context, or null, goes to the operations along with the
        /// path.
        /// </summary>
        public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
        {
            files = fileSystemOperations.GetChildren(fileName, (info.Context as FileSystemContext)?.Element)
                .Select(ToFileInformation).ToList();
            return DokanResult.Success;
        }

        public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
        {
            // The search pattern is passed on unchanged, so matching is left to the operations.
            files = fileSystemOperations.GetChildren(fileName, searchPattern, (info.Context as FileSystemContext)?.Element)
                .Select(ToFileInformation).ToList();
            return DokanResult.Success;
        }

        /// <summary>
        /// Attributes are not stored; only tenant and collection folders refuse a change.
        /// </summary>
        public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
        {
            // Without an element, as on the root, the change is accepted and nothing is stored.
            var element = (info.Context as FileSystemContext)?.Element;
            if (element != null && element.FileType.IsTenant())
            {
                // The resource's status is returned to Dokan as is, so the refusal is whatever
                // status it gives.
                return deniedActionResource.DeniedActionPerformed(DeniedAction.CHANGE_ATTRIBUTES_TENANT_FOLDER);
            }

            if (element != null && element.FileType.IsCollection())
            {
                return deniedActionResource.DeniedActionPerformed(DeniedAction.CHANGE_ATTRIBUTES_COLLECTION_FOLDER);
            }

            return DokanResult.Success;
        }

        public NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime,
            DateTime? lastWriteTime, IDokanFileInfo info)
        {
            var element = (info.Context as FileSystemContext)?.Element;
            // Handles with no element, such as the root, accept new times without storing them.
            if (element == null)
            {
                return DokanResult.Success;
            }

            // The operations' status is returned directly.
            return fileSystemOperations.SetFileTime(element, creationTime, lastWriteTime, lastAccessTime);
        }

        /// <summary>
        /// Only checks; the delete itself happens in Cleanup once the handle is closed.
        /// </summary>
        public NtStatus DeleteFile(string fileName, IDokanFileInfo info)
        {
            return CheckDelete(fileName, info);
        }

        public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info)
        {
            var status = CheckDelete(fileName, info);
            if (status != DokanResult.Success)
            {
                return status;
            }

            // This check runs after the deny rules, so a tenant folder reports the denial rather
            // than DirectoryNotEmpty.
            return fileSystemOperations.HasChildren(fileName, (info.Context as FileSystemContext)?.Element)
                ? OperationResult.DirectoryNotEmpty
                : DokanResult.Success;
        }

        /// <summary>
        /// The root and the tenant folders directly under it cannot be deleted, nor what the
        /// operations refuse to delete for its type.
        /// </summary>
        private NtStatus CheckDelete(string fileName, IDokanFileInfo info)
        {
            if (DataPathUtils.IsRootDirectory(fileName))
            {
                return deniedActionResource.DeniedActionPerformed(DeniedAction.DELETE_ROOT_FOLDER);
            }

            // A path whose parent is the root, such as \A but not \A\B, counts as a tenant folder
            // here.
            if (DataPathUtils.IsRootDirectory(Path.GetDirectoryName(fileName)))
            {
                return deniedActionResource.DeniedActionPerformed(DeniedAction.DELETE_TENANT_FOLDER);
            }

            var element = (info.Context as FileSystemContext)?.Element;
            try
            {
                // Without an element there is no type to check, and the delete is allowed.
                if (element != null)
                {
                    ValidationUtils.ValidateDelete(element.FileType);
                }
            }
            catch (DeniedActionOperationException e)
            {
                // The validator refuses by throwing, and the exception's DeniedAction decides
                // which denial is reported.
                return deniedActionResource.DeniedActionPerformed(e.DeniedAction);
            }

            return DokanResult.Success;
        }

        public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
        {
            if (DataPathUtils.IsRootDirectory(oldName))
            {
                return deniedActionResource.DeniedActionPerformed(DeniedAction.MOVE_ROOT_FOLDER);
            }

            // Only oldName is checked against these rules; the target name and replace go to the
            // operations unchanged.
            if (DataPathUtils.IsRootDirectory(Path.GetDirectoryName(oldName)))
            {
                return deniedActionResource.DeniedActionPerformed(DeniedAction.MOVE_TENANT_FOLDER);
            }

            return fileSystemOperations.Move(oldName, newName, replace);
        }

        public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info)
        {
            var context = (FileSystemContext)info.Context;
            context.FileStream.SetLength(length);
            // Marking the content as written means the new length is handed over when the handle
            // closes.
            context.Written = true;
            return DokanResult.Success;
        }

        public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info)
        {
            // Allocation can only shrink a file here; growing needs no action.
            var context = (FileSystemContext)info.Context;
            // Example: allocating 0 bytes for a 500-byte file truncates it to 0, while allocating
            // 1000 leaves it at 500.
            if (length < context.FileStream.Length)
            {
                context.FileStream.SetLength(length);
                context.Written = true;
            }

            return DokanResult.Success;
        }

        /// <summary>
        /// Ranges are locked on the handle's stream of the data file, and UnlockFile releases a
        /// range by the same offset and length.
        /// </summary>
        public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info)
        {
            ((FileSystemContext)info.Context).FileStream.Lock(offset, length);
            return DokanResult.Success;
        }

        public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info)
        {
            ((FileSystemContext)info.Context).FileStream.Unlock(offset, length);
            return DokanResult.Success;
        }

        /// <summary>
        /// The drive reports the space of the disk holding the local data.
        /// </summary>
        public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes,
            out long totalNumberOfFreeBytes, IDokanFileInfo info)
        {
            // GetPathRoot turns a path such as C:\Data\Docs into C:\, the drive whose sizes are
            // reported.
            var drive = new DriveInfo(Path.GetPathRoot(dataPath));
            freeBytesAvailable = drive.AvailableFreeSpace;
            totalNumberOfBytes = drive.TotalSize;
            totalNumberOfFreeBytes = drive.TotalFreeSpace;
            return DokanResult.Success;
        }

        public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features,
            out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
        {
            volumeLabel = name;
            // Without CaseSensitiveSearch, the volume reports that names keep their case but does
            // not claim case-sensitive lookup.
            features = FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk;
            fileSystemName = "NTFS";
            maximumComponentLength = 255;
            return DokanResult.Success;
        }

        /// <summary>
        /// Not implemented: Dokan then applies its default security.
        /// </summary>
        public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity security,
            AccessControlSections sections, IDokanFileInfo info)
        {
            security = null;
            return DokanResult.NotImplemented;
        }

        public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security,
            AccessControlSections sections, IDokanFileInfo info)
        {
            // Security changes are answered with NotImplemented and not applied.
            return DokanResult.NotImplemented;
        }

        public NtStatus Mounted(string mountPoint, IDokanFileInfo info)
        {
            // Dokan's mountPoint argument is not used; the configured mountPath is logged instead.
            logger.Info("Mounted '{0}' at '{1}'.", name, mountPath);
            return DokanResult.Success;
        }

        public NtStatus Unmounted(IDokanFileInfo info)
        {
            logger.Info("Unmounted '{0}' from '{1}'.", name, mountPath);
            return DokanResult.Success;
        }

        public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
        {
            // An empty list together with NotImplemented reports no alternate data streams.
            streams = new FileInformation[0];
            return DokanResult.NotImplemented;
        }
    }
}
