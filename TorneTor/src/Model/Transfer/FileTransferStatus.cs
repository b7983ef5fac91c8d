namespace TorneTor.Model.Transfer
{
    /// <summary>
    /// State of a transfer as shown in the transfers window; not stored.
    /// </summary>
    public enum FileTransferStatus
    {
        Pending,
        IN_PROGRESS_DOWN,
        IN_PROGRESS_UP,
        ABORTED_DOWN,
        ABORTED_UP,
        COMPLETED,
        Completed = COMPLETED,
        InProgress = IN_PROGRESS_DOWN
    }
}
