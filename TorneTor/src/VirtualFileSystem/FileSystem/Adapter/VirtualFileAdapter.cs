/*
 * Answers Dokan open and create requests for documents by pairing a backend element with a data
 * stream kept in the request's FileSystemContext. An open of an existing element marks directories
 * and returns; for a document asking for data rights, it consults the optional process restrictor
 * and then AddStreamToContext. A create asks IFileSystemOperations for a new element, wraps it in
 * a context and opens its stream the same way. AddStreamToContext refuses missing or read-only
 * cases, retries sharing violations and maps failures to OperationResult codes, while desktop.ini
 * opens skip the backend and read a local file.
 */
using System.IO;
using System.Threading;
using TorneTor.CommunicationService.Model;
using TorneTor.Model.Registry;
using TorneTor.VirtualFileSystem.FileSystem;
using DokanNet;
using DokanNet.Logging;
using FileAccess = DokanNet.FileAccess;

namespace TorneTor.VirtualFileSystem.FileSystem.Adapter
{
    internal class VirtualFileAdapter
    {
        /// <summary>
        /// Rights that count as writing. Delete is included, so a delete-access open of a read-only
        /// element is refused, and any of these rights makes the backing stream ReadWrite.
        /// </summary>
        private const FileAccess DataWriteAccess = FileAccess.AppendData | FileAccess.Delete |
                                                   FileAccess.GenericWrite | FileAccess.WriteData;

        private readonly ILogger logger;
        private readonly IFileSystemOperations operations;
        /// <summary>
        /// May be null: the null-conditional check then yields null rather than false, and the
        /// stream open is allowed.
        /// </summary>
        private readonly IProcessRestrictor processRestrictor;
        private readonly IDesktopIniResource desktopIniResource;

        /// <summary>
        /// Win32 error code for a sharing violation. We want to give a proper feedback - therefore sharing violation makes sense as return code.
        /// Similar to https://msdn.microsoft.com/en-us/library/windows/desktop/ms681382(v=vs.85).aspx
        /// </summary>
        private const long ERROR_SHARING_VIOLATION = 0x00000020L;
        /// <summary>
        /// Five attempts in total. Failures one to four sleep 50, 100, 150 and 200 ms, 500 ms
        /// overall, and the fifth failure goes to the outer handler.
        /// </summary>
        private const int SHARING_VIOLATION_RETRIES = 5;

        public VirtualFileAdapter(ILogger logger, IFileSystemOperations operations, IProcessRestrictor processRestrictor, IDesktopIniResource desktopIniResource)
        {
            this.logger = logger;
            this.operations = operations;
            this.processRestrictor = processRestrictor;
            this.desktopIniResource = desktopIniResource;
        }

        public NtStatus OpenExistingDocument(string fileName, ref IDokanFileInfo info, FileAccess access,
            FileShare share,
            FileMode mode, FileOptions options)
        {
            var context = info.Context as FileSystemContext;

            // Directories get no stream, so flagging IsDirectory is all their open needs.
            if (context.Element.FileType.IsDirectoryRepresentation())
            {
                info.IsDirectory = true;

                return OperationResult.Success;
            }

            info.IsDirectory = false;

            // An open asking only for rights such as ReadAttributes or Synchronize succeeds
            // without a stream.
            if (RequiresStream(access))
            {
                if (processRestrictor?.IsAllowedToOpenStream(info.ProcessId, options, context.Element) == false)
                {
                    return OperationResult.AccessDenied;
                }

                return AddStreamToContext(fileName, ref context, access, share, mode, options);
            }

            return OperationResult.Success;
        }

        /// <summary>
        /// Example: ReadAttributes | Synchronize gives false, while GenericRead alone gives true.
        /// </summary>
        private static bool RequiresStream(FileAccess access)
        {
            return access.HasFlag(FileAccess.ReadData)
                   || access.HasFlag(FileAccess.WriteData)
                   || access.HasFlag(FileAccess.Execute)
                   || access.HasFlag(FileAccess.AppendData)
                   || access.HasFlag(FileAccess.GenericRead)
                   || access.HasFlag(FileAccess.GenericWrite)
                   || access.HasFlag(FileAccess.GenericExecute)
                   || access.HasFlag(FileAccess.GenericAll);
        }

        /// <summary>
        /// The directory of fileName goes to desktopIniResource, and an existing file found there
        /// is opened read-only with read sharing into a new context that has no Element. A null
        /// fileName or a missing file yields FileNotFound.
        /// </summary>
        public NtStatus OpenDesktopIni(string fileName, IDokanFileInfo info)
        {
            if (fileName != null)
            {
                string absoluteFilePath = desktopIniResource.GetDesktopIniForPath(Path.GetDirectoryName(fileName));
                if (absoluteFilePath != null && File.Exists(absoluteFilePath))
                {
                    info.Context = new FileSystemContext
                    {
                        FileStream = new FileStream(absoluteFilePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read)
                    };

                    return OperationResult.Success;
                }
            }

            return OperationResult.FileNotFound;
        }

        /// <summary>
        /// If the backend fails, info.Context is left untouched and the backend status is returned.
        /// Otherwise the context is attached to info even when opening its stream fails.
        /// </summary>
        public NtStatus CreateNewDocument(string fileName, ref IDokanFileInfo info, FileAccess access,
            FileShare share,
            FileMode mode, FileOptions options)
        {
            FileSystemContext context = null;

            var result = this.CreateDocumentInBackend(fileName, out context);

            if (result != OperationResult.Success)
            {
                return result;
            }

            NtStatus ret = this.AddStreamToContext(fileName, ref context, access, share, mode, options);
            info.Context = context;
            info.IsDirectory = false;

            return ret;
        }

        private NtStatus CreateDocumentInBackend(string fileName, out FileSystemContext context)
        {
            IFileSystemElement document;
            var result = this.operations.CreateDocument(fileName, out document);

            context = document == null
                          ? null
                          : new FileSystemContext { Element = document };

            return result;
        }

        /// <summary>
        /// The existence and read-only checks run before any stream is opened. Share and Access are
        /// stored only after the retry loop, and the existing-file check comes last, so the stream
        /// stays on the context even when AlreadyExists is returned.
        /// </summary>
        public NtStatus AddStreamToContext(string fileName, ref FileSystemContext context,
            FileAccess access, FileShare share,
            FileMode mode, FileOptions options)
        {
            bool exists = context.Element.Exists;

            // A missing element can still be opened with FileMode.Open when it carries the Offline
            // flag; otherwise the caller gets NotReady rather than FileNotFound.
            if (!exists && mode == FileMode.Open && !context.Element.Attributes.HasFlag(FileAttributes.Offline))
            {
                logger.Warn("Trying to open non existing file '{0}' with attributes '{1}'.", context.Element.Id, context.Element.Attributes);
                return OperationResult.NotReady;
            }

            if ((access & DataWriteAccess) != 0 && context.Element.Attributes.HasFlag(FileAttributes.ReadOnly))
            {
                return OperationResult.AccessDenied;
            }

            try
            {
                for (int i = 0; i < SHARING_VIOLATION_RETRIES; i++)
                {
                    try
                    {
                        context.FileStream = operations.OpenStream(fileName, context.Element, share, mode, GetEffectiveAccess(access, mode), GetEffectiveOptions(options));
                        break;
                    }
                    catch (IOException e) when (IsSharingViolation(e) && i < SHARING_VIOLATION_RETRIES - 1)
                    {
                        Thread.Sleep(50 * (i + 1));
                        logger.Info("Opening stream failed in try {0} with exception: {1}. Retrying...", i, e);
                    }
                }

                context.Share = share;
                context.Access = access;
            }
            catch (FileNotFoundException)
            {
                return OperationResult.FileNotFound;
            }
            catch (IOException e) when (IsSharingViolation(e))
            {
                logger.Error("Unable to open file '{0}' due to access sharing violation.", context.Element.Id);
                return OperationResult.SharingViolation;
            }

            // A pre-existing element opened with OpenOrCreate or Create is reported as
            // AlreadyExists while its stream stays open on the context.
            if (exists)
            {
                if (mode == FileMode.OpenOrCreate || mode == FileMode.Create)
                {
                    return OperationResult.AlreadyExists;
                }
            }

            return OperationResult.Success;
        }

        /// <summary>
        /// An HRESULT built from a Win32 error keeps that code in its low 16 bits. Example:
        /// 0x80070020 &amp; 0xFFFF = 0x20, which is error 32.
        /// </summary>
        private static bool IsSharingViolation(IOException e)
        {
            return (e.HResult & 0xFFFF) == ERROR_SHARING_VIOLATION;
        }

        /// <summary>
        /// Examples: ReadData with Open gives Read, ReadData with Create or CreateNew gives
        /// ReadWrite, and AppendData with any mode gives ReadWrite.
        /// </summary>
        private static System.IO.FileAccess GetEffectiveAccess(FileAccess access, FileMode mode)
        {
            if ((access & DataWriteAccess) == 0 && mode != FileMode.Create && mode != FileMode.CreateNew)
            {
                return System.IO.FileAccess.Read;
            }

            return System.IO.FileAccess.ReadWrite;
        }

        /// <summary>
        /// Only DeleteOnClose is masked out, so the backing data file is not removed when its
        /// stream closes.
        /// </summary>
        private static FileOptions GetEffectiveOptions(FileOptions options)
        {
            return options & ~FileOptions.DeleteOnClose;
        }
    }
}
