using System.Collections.ObjectModel;
using System.Linq;
using TorneTor.Model.Collection;

namespace DesktopClient.Tray.Windows.Settings.Model
{
    /// <summary>
    /// A collection or folder node. Its subfolders are loaded when it is expanded; until then
    /// Folders holds a LoadingTreeNode.
    /// </summary>
    public abstract class ContainerTreeNode : SyncTreeNode
    {
        protected ContainerTreeNode(CollectionBaseData collection, TenantTreeNode root, bool isSynced, bool containsUnsyncedChanges)
        {
            Collection = collection;
            Root = root;
            IsChecked = isSynced;
            InitialCheckedStatus = isSynced;
            ContainsUnsyncedChanges = containsUnsyncedChanges;
        }

        public abstract string Name { get; }

        /// <summary>
        /// Null for a collection; the folder's id for a folder.
        /// </summary>
        public abstract string FolderId { get; }

        public string UserId => Root?.User?.Id;

        /// <summary>
        /// The collection the node belongs to; null for a shared folder outside any listed
        /// collection.
        /// </summary>
        public CollectionBaseData Collection { get; }

        public TenantTreeNode Root { get; }

        /// <summary>
        /// The checked state the tree was loaded with; saving compares IsChecked against it.
        /// </summary>
        public bool? InitialCheckedStatus { get; set; }

        public bool ContainsUnsyncedChanges { get; set; }

        public ObservableCollection<SyncTreeNode> Folders { get; } = new ObservableCollection<SyncTreeNode>();

        /// <summary>
        /// A checked or disabled node disables the folders loaded below it, since they are synced
        /// with it; unchecking enables them again.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(IsChecked) || propertyName == nameof(IsEnabled))
            {
                foreach (var folder in Folders.OfType<FolderTreeNode>())
                {
                    folder.IsEnabled = IsChecked != true && IsEnabled;
                }
            }
        }
    }
}
