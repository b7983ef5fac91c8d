namespace TorneTor.CommunicationService.Model
{
    /// <summary>
    /// Names the occasion of an error report; it is written into the report's outline.
    /// </summary>
    public enum ErrorReportTag
    {
        UncaughtException
    }
}
