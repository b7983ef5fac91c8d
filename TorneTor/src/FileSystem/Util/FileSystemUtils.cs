/*
 * File helpers for the file system layer, on top of FileUtils: SHA-1 content hashing with optional
 * cancellation, existence and type checks, file time updates, moves, lock detection and free space
 * queries. Each method is a thin wrapper over System.IO or a NativeMethods call. The native
 * wrappers turn a failed call into a managed exception built from the last Win32 error. Only
 * GetAvailableFreeSpaceOnPath uses the instance logger.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using TorneTor.Common.Native;
using TorneTor.VirtualFileSystem.FileSystem;
using System.Threading;
using log4net;

namespace TorneTor.FileSystem.Util
{
    public class FileSystemUtils : FileUtils
    {
        private ILog logger = LogManager.GetLogger(typeof(FileSystemUtils));

        public static List<FileAttributes> IGNORE_ATTRIBUTES = new FileAttributes[] {
            FileAttributes.Hidden,
            FileAttributes.System,
            FileAttributes.Temporary,
        }.ToList();

        public string CalculateSha1Hash(string filepath)
        {
            // The sharing flags let other processes keep reading, writing or deleting the file
            // while it is hashed. The result is the 20-byte digest as 40 uppercase hex characters,
            // with BitConverter's dashes stripped.
            using (SHA1 sha1 = SHA1.Create())
            using (FileStream stream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                byte[] hash = sha1.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        public string CalculateSha1Hash(string filepath, CancellationToken token)
        {
            // Checked up front, so an already cancelled token never opens the file.
            token.ThrowIfCancellationRequested();

            using (SHA1 sha1 = SHA1.Create())
            using (FileStream stream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (token.Register(() => stream.Close()))
            {
                try
                {
                    byte[] hash = sha1.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", string.Empty);
                }
                catch (ObjectDisposedException e)
                {
                    throw new OperationCanceledException("Calculating hash was cancelled", e, token);
                }
            }
        }

        public bool Exists(string filepath)
        {
            return File.Exists(filepath) || Directory.Exists(filepath);
        }

        public bool IsDirectory(string path)
        {
            return Directory.Exists(path);
        }

        public bool IsFile(string filepath)
        {
            return File.Exists(filepath);
        }

        public bool SetFiletime(string path, DateTime? creationDate, DateTime? lastWrite)
        {
            try
            {
                // A null date leaves that timestamp unchanged. Any exception returns false, and if
                // setting the write time fails, the creation time may already have been changed.
                if (creationDate != null)
                {
                    File.SetCreationTime(path, (DateTime)creationDate);
                }
                if (lastWrite != null)
                {
                    File.SetLastWriteTime(path, (DateTime)lastWrite);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        ///     Get all Files in Directory.
        /// </summary>
        /// <param name="path">Directory path.</param>
        /// <param name="searchPattern">Any System.IO supported search patterns are valid.</param>
        /// <returns>Array of strings with all complete paths.</returns>
        public string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }

        public long GetFileSize(string filepath)
        {
            FileInfo info = new FileInfo(filepath);
            // Missing files report 0, so a 0 result does not tell an empty file from an absent
            // one.
            return info.Exists ? info.Length : 0;
        }

        public void CreateDirectory(string filepath)
        {
            if (!Directory.Exists(filepath))
            {
                Directory.CreateDirectory(filepath);
            }
        }

        public void DeleteFile(string filepath)
        {
            // A missing file is ignored rather than reported.
            if (File.Exists(filepath))
            {
                File.Delete(filepath);
            }
        }

        public void MoveFile(string src, string dst)
        {
            // File.Move throws if dst already exists; MoveAndReplaceFile below overwrites instead.
            File.Move(src, dst);
        }

        public void MoveAndReplaceFile(string src, string dst)
        {
            // MoveFileEx with ReplaceExisting overwrites an existing dst. On failure, the last
            // Win32 error is converted to an HRESULT and thrown as the matching managed exception.
            if (!NativeMethods.MoveFileEx(src, dst, NativeMethods.MoveFileFlags.ReplaceExisting))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
        }

        /// <summary>
        /// Check if document is locked
        /// </summary>
        /// <param name="FilePath"></param>
        /// <returns></returns>
        public bool isDocumentLocked(string FilePath)
        {
            FileStream fs = null;
            try
            {
                // An exclusive open (FileShare.None) fails while any other handle is open. Because
                // of OpenOrCreate, a missing file in an existing directory is created empty and
                // reported as not locked.
                fs = File.Open(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (DirectoryNotFoundException e)
            {
                // The directories of the docs are not created yet. So thats
                // not a lock.
                return false;
            }
            catch (Exception e)
            {
                // The file is locked by another process.
                return true;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }

            return false;
        }

        /// <summary>
        /// Get amount of free space for the partition the given path is located
        /// </summary>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public ulong GetAvailableFreeSpaceOnPath(string filepath)
        {
            string rootPath = Path.GetPathRoot(filepath);

            // GetDiskFreeSpaceEx takes a root directory ending in a backslash. Path.GetPathRoot
            // returns "C:" for "C:file", which becomes "C:\" here.
            if (!rootPath.EndsWith("\\"))
            {
                rootPath += "\\";
            }

            ulong freeBytesAvailableToCaller, totalNumberOfBytes, totalNumberOfFreeBytes;

            if (NativeMethods.GetDiskFreeSpaceEx(rootPath, out freeBytesAvailableToCaller, out totalNumberOfBytes, out totalNumberOfFreeBytes))
            {
                // Bytes available to the calling user, which can be less than
                // totalNumberOfFreeBytes when disk quotas apply.
                return freeBytesAvailableToCaller;
            }
            // Win32Exception with no arguments picks up the last Win32 error, so it is created
            // right after the failed call, before logging runs.
            var ex = new Win32Exception();
            logger.ErrorFormat("GetAvailableFreeSpace failed: {0}, {1}, filepath: '{2}'", ex.ErrorCode, ex.Message, filepath);
            throw ex;
        }
    }
}
