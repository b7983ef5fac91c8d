using System.Collections.ObjectModel;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.User;

namespace DesktopClient.Tray.Windows.Settings.Model
{
    /// <summary>
    /// Root node of one account: its tenant and the collections and top-level shared folders
    /// below it.
    /// </summary>
    public class TenantTreeNode : SyncTreeNode
    {
        private readonly bool initialCheckedStatus;

        public TenantTreeNode(RegistryEntry tenant, UserData user, bool isSynced)
        {
            Tenant = tenant;
            User = user;
            initialCheckedStatus = isSynced;
            IsChecked = isSynced;
        }

        public RegistryEntry Tenant { get; }

        public UserData User { get; }

        public string Name => Tenant?.FileName;

        public override string Id => Tenant?.BackendId;

        /// <summary>
        /// True when the checkbox differs from the state the tree was loaded with.
        /// </summary>
        public bool HasChanged => IsChecked != initialCheckedStatus;

        public bool ContainsUnsyncedChanges { get; set; }

        public ObservableCollection<ContainerTreeNode> Collections { get; } = new ObservableCollection<ContainerTreeNode>();
    }
}
