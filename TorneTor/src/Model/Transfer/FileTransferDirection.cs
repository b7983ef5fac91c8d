namespace TorneTor.Model.Transfer
{
    /// <summary>
    /// Direction of a transfer as shown in the transfers window; same order as the stored
    /// Persistence.FileTransfer.FileTransferDirection.
    /// </summary>
    public enum FileTransferDirection
    {
        UP,
        DOWN
    }
}
