namespace DesktopClient.Tray.Windows.Settings.Model
{
    /// <summary>
    /// Placeholder child that gives a node its expander until the subfolders are loaded. A
    /// synced folder below an unsynced parent shows the parent as partly synced (IsChecked null).
    /// </summary>
    public class LoadingTreeNode : SyncTreeNode
    {
        public LoadingTreeNode(ContainerTreeNode parent, bool hasSyncedChild)
        {
            if (hasSyncedChild && parent.IsChecked != true)
            {
                parent.IsChecked = null;
                parent.InitialCheckedStatus = null;
            }
        }
    }
}
