/*
 * Tree node for one folder inside a collection; Id and FolderId both return the folder's id.
 */
using TorneTor.Model.Collection;
using TorneTor.Model.Folder;

namespace DesktopClient.Tray.Windows.Settings.Model
{
    public class FolderTreeNode : ContainerTreeNode
    {
        public FolderTreeNode(CollectionBaseData collection, TenantTreeNode root, SyncTreeNode parent, bool isSynced, bool containsUnsyncedChanges)
            : base(collection, root, isSynced, containsUnsyncedChanges)
        {
        }

        /// <summary>
        /// Assigned after construction; until then Id, Name and FolderId are null.
        /// </summary>
        public IFolderBaseData Folder { get; set; }

        public override string Id => Folder?.Id;

        public override string Name => Folder?.Name;

        public override string FolderId => Folder?.Id;
    }
}
