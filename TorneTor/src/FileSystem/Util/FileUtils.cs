/*
 * Puts local file operations behind one interface so the implementation can be swapped: existence
 * and type checks, size, SHA-1 hashing, moves, deletes, timestamps, lock checks and free space.
 */
using System;
using System.Threading;

namespace TorneTor.FileSystem.Util
{
    public interface FileUtils
    {
        string CalculateSha1Hash(string filepath);
        /// <summary>
        /// This overload also takes a CancellationToken, so the caller can stop a long hash.
        /// </summary>
        string CalculateSha1Hash(string filepath, CancellationToken token);
        bool Exists(string filepath);
        bool IsDirectory(string filepath);
        bool IsFile(string filepath);
        long GetFileSize(string filepath);
        void CreateDirectory(string filepath);
        void DeleteFile(string filepath);
        void MoveFile(string src, string dst);
        void MoveAndReplaceFile(string src, string dst);
        bool SetFiletime(string path, DateTime? creationDate, DateTime? lastWrite);
        string[] GetFiles(string path, string searchPattern);
        bool isDocumentLocked(string FileName);
        ulong GetAvailableFreeSpaceOnPath(string filepath);
    }
}
