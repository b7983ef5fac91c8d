/*
 * Row shape of the FileTransfer table; Dapper maps its properties to columns by name.
 */
namespace TorneTor.Persistence.FileTransfer
{
    public class FileTransfer
    {
        public string Id { get; set; }

        public string EntityId { get; set; }

        public FileTransferDirection Direction { get; set; }

        public FileTransferStatus Status { get; set; }

        public int Priority { get; set; }
    }
}
