using System.Collections.Generic;

namespace TorneTor.CommunicationService.Model
{
    /// <summary>
    /// One context menu item sent to Explorer: Type is a ContextMenuActionType and Group a
    /// ContextMenuActionGroup as int, Paths the selected paths it applies to.
    /// </summary>
    public class ContextMenuAction
    {
        public int Type { get; set; }

        public string Label { get; set; }

        public int Group { get; set; }

        public IEnumerable<string> Paths { get; set; }
    }
}
