/*
 * Lists why a file transfer can be blocked; exceeded disk space is the only reason.
 */
namespace TorneTor.Service.Transfer
{
    public enum FileTransferBlockedReason
    {
        DISK_SPACE_EXCEEDED
    }
}
