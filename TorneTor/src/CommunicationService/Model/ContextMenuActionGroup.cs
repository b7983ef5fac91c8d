namespace TorneTor.CommunicationService.Model
{
    /// <summary>
    /// Section of the context menu an action is shown in; crosses the pipe as int.
    /// </summary>
    public enum ContextMenuActionGroup
    {
        DOCUMENTS,
        COLLECTIONS,
        UTILITY
    }
}
