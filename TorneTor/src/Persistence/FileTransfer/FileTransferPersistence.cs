/*
 * Defines the transfer direction and status enums and a store for FileTransfer records. Records
 * can be counted, checked, status-updated and deleted by id, by entity or all at once.
 */
using System.Collections.Generic;

namespace TorneTor.Persistence.FileTransfer
{
    public enum FileTransferDirection
    {
        UP,
        DOWN
    }

    public enum FileTransferStatus
    {
        IDLE,
        RUNNING
    }

    
    public interface FileTransferPersistence
    {
        long Count { get; }
        long CountByDirection(FileTransferDirection direction);
        void Store(FileTransfer transfer);
        bool HasTransfer(string entityId, FileTransferDirection direction);
        /// <summary>
        /// A narrower overload that also matches status, for example only RUNNING uploads of one
        /// entity.
        /// </summary>
        bool HasTransfer(string entityId, FileTransferDirection direction, FileTransferStatus status);
        void Delete(string id);
        void DeleteForEntity(string entityId, FileTransferDirection direction, FileTransferStatus status);
        bool UpdateStatus(string id, FileTransferStatus status);
        int UpdateAllStates(FileTransferStatus status);
        IEnumerable<FileTransfer> LoadTransfers(FileTransferStatus status);
        void DeleteAll();
    }
}
