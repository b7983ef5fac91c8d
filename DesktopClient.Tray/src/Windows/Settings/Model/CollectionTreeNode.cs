using TorneTor.Model.Collection;

namespace DesktopClient.Tray.Windows.Settings.Model
{
    public class CollectionTreeNode : ContainerTreeNode
    {
        public CollectionTreeNode(CollectionBaseData collection, TenantTreeNode parent, bool isSynced, bool hasLocalChanges)
            : base(collection, parent, isSynced, hasLocalChanges)
        {
        }

        public override string Id => Collection.Id;

        public override string Name => Collection.Name;

        public override string FolderId => null;

        public bool Shared { get; set; }

        /// <summary>
        /// False for a collection the user must opt in to first; ToolTip then says why.
        /// </summary>
        public bool CanChangeStatus { get; set; } = true;

        public string ToolTip { get; set; }
    }
}
