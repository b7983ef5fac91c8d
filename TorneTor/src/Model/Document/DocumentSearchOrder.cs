namespace TorneTor.Model.Document
{
    /// <summary>
    /// Sort order of a document search. Score leaves the order to the server's relevance.
    /// </summary>
    public enum DocumentSearchOrder
    {
        Score,
        A_TO_Z,
        Z_TO_A,
        NEWEST_FIRST,
        OLDEST_FIRST,
        TitleAZ = A_TO_Z,
        TitleZA = Z_TO_A,
        DateNewFirst = NEWEST_FIRST,
        DateOldFirst = OLDEST_FIRST
    }
}
