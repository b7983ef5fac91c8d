/*
 * Shows the sync settings as a checkbox tree for each active user: a tenant node holding its
 * collections and top-level shared folders, with subfolders loaded only when a node is expanded.
 * Load and Refresh go through RefreshTenantsAndCollectionsView, which clears the tree, shows the
 * busy state and runs the shared worker. RetrieveTenantsAndCollections builds the nodes on the
 * worker thread, and UpdateTreeView puts them into the bound collection once the worker completes.
 * Save walks every loaded node on a background task and compares each node's initial check state
 * with its current one to decide what to sync or unsync. The search box sets a name filter on each
 * tenant's collection view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Model.Collection;
using TorneTor.Model.Folder;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.User;
using TorneTor.Resource;
using TorneTor.Resources;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using DesktopClient.Tray.Controls;
using DesktopClient.Tray.Windows.Settings.Model;
using log4net;
using Ninject;

namespace DesktopClient.Tray.Windows.Settings.Tabs
{
    public partial class SyncOptionsTab : TabItem, SettingsTab
    {
        private static ILog logger = LogManager.GetLogger(typeof(SyncOptionsTab));
        /// <summary>
        /// These services are resolved from the AppConfig.Bindings container when the tab is
        /// constructed and are shared by the refresh, expand and save paths.
        /// </summary>
        private readonly SyncResource syncResource = AppConfig.Bindings.Get<SyncResource>();
        private readonly SyncStatusResource syncStatusResource = AppConfig.Bindings.Get<SyncStatusResource>();
        private readonly UserPersistence userPersistence = AppConfig.Bindings.Get<UserPersistence>();
        private readonly TenantPersistence tenantPersistence = AppConfig.Bindings.Get<TenantPersistence>();
        private readonly RegistryPersistence registryPersistence = AppConfig.Bindings.Get<RegistryPersistence>();
        private readonly FileUtils fileUtils = AppConfig.Bindings.Get<FileUtils>();
        /// <summary>
        /// One worker serves every full refresh, and its handlers are attached once in the
        /// constructor. The isRefreshing flag stops a second refresh from calling RunWorkerAsync
        /// while this worker is still running.
        /// </summary>
        private readonly BackgroundWorker worker = new BackgroundWorker();
        /// <summary>
        /// The tree's ItemsSource is bound to this one instance, so refreshes clear and refill it
        /// rather than replacing it.
        /// </summary>
        private ObservableCollection<TenantTreeNode> tenantNodeItems = new ObservableCollection<TenantTreeNode>();

        /// <summary>
        /// 0 means idle and 1 means a refresh is running. RefreshTenantsAndCollectionsView sets it
        /// atomically, and UpdateTreeView resets it on both the success and the error path.
        /// </summary>
        private int isRefreshing;

        public SyncOptionsTab()
        {
            this.InitializeComponent();
            this.SyncTitle.Text = string.Format(Messages.SyncOptionsTitle, Assets.ApplicationName);
            this.SearchBox.SearchChanged += this.OnSearchChanged;
            this.treeView.ItemsSource = this.tenantNodeItems;
            // DoWork builds the tenant list off the UI thread, and RunWorkerCompleted hands the
            // result to UpdateTreeView.
            this.worker.DoWork += this.RetrieveTenantsAndCollections;
            this.worker.RunWorkerCompleted += this.UpdateTreeView;
        }

        public void Load() {
            this.RefreshTenantsAndCollectionsView();
        }

        public void Save()
        {
            // The tree is enabled only after a refresh has produced at least one tenant, so Save
            // does nothing on a hidden tab, during loading, or when no tenants exist.
            if (this.Visibility == Visibility.Visible && this.treeView.IsEnabled)
            {
                // Save returns before this work finishes. Each tenant gets its own try block, so
                // one failing tenant is logged and the remaining tenants are still saved.
                Task.Run(() =>
                {
                    foreach (var tenant in this.tenantNodeItems)
                    {
                        try
                        {
                            this.SaveTenantAndCollectionSyncStatus(tenant);
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Cannot sync node", ex);
                        }
                    }
                });
            }
        }

        public bool Validate()
        {
            return true;
        }

        public void SetNoActiveUserView()
        {
            // Hiding the tab also turns Save into a no-op, because Save checks Visibility.
            this.Visibility = Visibility.Hidden;
        }

        private void RefreshTenantsAndCollectionsView()
        {
            // CompareExchange writes 1 only when the flag is 0. A call made while a refresh is
            // running therefore returns without clearing the tree or starting the worker.
            if (Interlocked.CompareExchange(ref this.isRefreshing, 1, 0) == 0)
            {
                this.tenantNodeItems.Clear();
                this.SetLoadingTreeViewState();
                this.worker.RunWorkerAsync();
            }
        }

        private void SetRegularTreeViewState()
        {
            // The state changes are sent through the Dispatcher, so this method can be called from
            // any thread.
            this.Dispatcher.Invoke(() =>
            {
                this.busyIndicator.Visibility = Visibility.Hidden;
                // With no tenants, the busy indicator is hidden but the tree stays disabled and
                // shows the wait cursor. This is also what keeps Save inactive.
                if (this.tenantNodeItems.IsNullOrEmpty())
                {
                    return;
                }

                this.treeView.IsEnabled = true;
                this.treeView.Cursor = null;
            });
        }

        private void SetLoadingTreeViewState()
        {
            this.busyIndicator.Visibility = Visibility.Visible;
            this.treeView.IsEnabled = false;
            this.treeView.Cursor = Cursors.Wait;
        }

        private void SaveTenantAndCollectionSyncStatus(TenantTreeNode node)
        {
            // The tenant's own sync state is applied before its collections and folders.
            this.UpdateTenantSyncStatus(node);
            this.ApplySyncSettings(node);
        }

        /// <summary>
        /// Runs on the worker thread. If UpdateTenantData fails, the error is logged and the
        /// listing goes on using whatever tenant data is already stored.
        /// </summary>
        private void RetrieveTenantsAndCollections(object sender, DoWorkEventArgs e)
        {
            try
            {
                this.syncResource.UpdateTenantData();
            }
            catch (Exception ex)
            {
                logger.Error("Cannot update tenant data.", ex);
            }

            var rootlevelCollectionsAndFolders = new List<TenantTreeNode>();
            // Only users whose Status is exactly "active" get a tenant node, and each such user
            // gets one node.
            IEnumerable<UserData> activeUsers = this.userPersistence.LoadAllUsers().Where(u => u.Status == "active");
            foreach (var userData in activeUsers)
            {
                var collections = this.syncResource.GetAllCollections(userData.Id).ToList();
                var collectionIds = new HashSet<string>(collections.Select(c => c.Id));

                // Folders that belong to one of the listed collections are dropped, so they are
                // not also shown at the root. For collections {A, B}, a folder in A is dropped,
                // while a folder in C or in no collection is kept.
                var topLevelSharedFolders = this.syncResource.LoadAllTopLevelSharedFolders(userData.Id).Where(f => f.Collection == null || !collectionIds.Contains(f.Collection));

                // The registry entry may be missing. GetTenantTreeNode then uses empty id sets,
                // and the tenant counts as not synced.
                RegistryEntry tenant = this.registryPersistence.LoadByBackendId(userData.TenantId, RegistryType.Tenant).FirstOrDefault();

                rootlevelCollectionsAndFolders.Add(this.GetTenantTreeNode(tenant, userData, collections, topLevelSharedFolders));
            }

            e.Result = rootlevelCollectionsAndFolders;
        }

        /// <summary>
        /// On error the flag is reset so a later refresh can run. The tree is left empty in its
        /// loading state.
        /// </summary>
        private void UpdateTreeView(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                logger.Error("Error while fetching collections and tenants.", e.Error);
                this.isRefreshing = 0;
                return;
            }

            // Tenants are added in Name order. SetRegularTreeViewState then enables the tree only
            // if at least one tenant was added.
            if (e.Result is List<TenantTreeNode> tenantNodes)
            {
                this.tenantNodeItems.Clear();
                foreach (TenantTreeNode tenant in tenantNodes.OrderBy(t => t.Name))
                {
                    this.tenantNodeItems.Add(tenant);
                }

                this.SetRegularTreeViewState();
            }

            this.isRefreshing = 0;
        }

        private TenantTreeNode GetTenantTreeNode(RegistryEntry tenantData, UserData user, List<CollectionBaseData> collections, IEnumerable<IFolderBaseData> folders)
        {
            // Backend ids of folders that have a synced subfolder. Each child's loading
            // placeholder receives whether its id is in this set.
            var foldersWithSyncedChild = new HashSet<string>(tenantData == null ? Enumerable.Empty<string>() : this.registryPersistence.LoadBackendIdsWithSyncedSubfoldersByParent(tenantData.Id));

            var isSynced = this.IsTenantSynced(tenantData);
            var tenantNode = new TenantTreeNode(tenantData, user, isSynced);
            List<ContainerTreeNode> nodes = new List<ContainerTreeNode>();

            if (collections != null && collections.Count > 0)
            {
                foreach (CollectionTreeNode collectionTreeNode in this.GetCollectionTreeNodes(tenantNode, collections, foldersWithSyncedChild))
                {
                    nodes.Add(collectionTreeNode);
                }
            }

            if (folders != null)
            {
                // These registry queries run only when folders were supplied, and they fall back
                // to empty sets when there is no tenant entry.
                var folderBackendIdsContainingChanges = new HashSet<string>(tenantData == null ? Enumerable.Empty<string>() : this.registryPersistence.GetChildFolderBackendIdsContainingChanges(tenantData.Id,
                    RegistryChangeType.LocalOrigin));
                var syncedFolders = new HashSet<string>(tenantData == null ? Enumerable.Empty<string>() : this.registryPersistence.LoadBackendIdsByParentIdTypeAndStatus(tenantData.Id,
                    RegistryType.Folder, RegistryStatus.Synced));
                foreach (FolderTreeNode folderTreeNode in this.GetFolderTreeNodes(tenantNode, folders, foldersWithSyncedChild, syncedFolders, folderBackendIdsContainingChanges))
                {
                    nodes.Add(folderTreeNode);
                }
            }

            // Collections and folders are re-sorted together, so the two kinds are mixed under a
            // single ordering.
            Sort(nodes);
            foreach (var node in nodes)
            {
                tenantNode.Collections.Add(node);
            }
            // The tenant reports unsynced changes when any of its direct children does.
            tenantNode.ContainsUnsyncedChanges = nodes.Any(node => node.ContainsUnsyncedChanges);

            return tenantNode;
        }

        private IEnumerable<FolderTreeNode> GetFolderTreeNodes(TenantTreeNode root, IEnumerable<IFolderBaseData> folders, ISet<string> foldersWithSyncedChild, ISet<string> syncedFolders, ISet<string> folderBackendIdsContainingChanges)
        {
            var nodes = folders.Select(f => this.CreateFolderTreeNode(f, root, root, null,
                    syncedFolders.Contains(f.Id), foldersWithSyncedChild.Contains(f.Id),
                    folderBackendIdsContainingChanges.Contains(f.Id)))
                .ToList();
            // Checked folders come first, and folders with equal check state are ordered by Name.
            nodes.Sort((left, right) =>
            {
                if (left.IsChecked == right.IsChecked)
                {
                    return left.Name.CompareTo(right.Name);
                }

                return left.IsChecked == true ? -1 : 1;
            });
            return nodes;
        }

        private bool IsTenantSynced(RegistryEntry tenantData)
        {
            // A null entry counts as not synced. HasFlag means a status that combines Synced with
            // other flags also counts as synced.
            return tenantData?.Status.HasFlag(RegistryStatus.Synced) ?? false;
        }

        private static Predicate<object> GetCollectionFilter(string searchString)
        {
            if (!string.IsNullOrEmpty(searchString))
            {
                // A case-insensitive substring match on Name. An item that is not a
                // ContainerTreeNode makes the comparison null >= 0, which is false, so that item
                // is filtered out.
                return node => (node as ContainerTreeNode)?.Name.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // A null filter removes any filtering, so an empty search shows every node again.
            return null;
        }

        private void UpdateTenantSyncStatus(TenantTreeNode node)
        {
            // Nothing happens unless a registry entry exists and the node reports a change. Both
            // false and null (indeterminate) count as unsync.
            if (node.Tenant != null && node.HasChanged)
            {
                var tenant = node.Tenant;
                if (node.IsChecked == true)
                {
                    this.syncResource.SyncTenant(tenant);
                }
                else
                {
                    this.syncResource.UnsyncTenant(tenant);
                }

                // The tenant's stored sync status is refreshed by backend id after the sync or
                // unsync call.
                this.syncStatusResource.UpdateTenantSyncStatusByBackendId(tenant.BackendId);
            }
        }

        private void ApplySyncSettings(TenantTreeNode node)
        {
            var collectionsToSync = new List<string>();
            var collectionsToUnsync = new List<string>();
            var foldersToSync = new List<string>();
            var foldersToUnsync = new List<string>();

            foreach (ContainerTreeNode container in node.Collections)
            {
                // Only real transitions are collected. Something not initially checked becomes
                // sync only when it is now true, and something initially checked becomes unsync
                // when it is now false or null. For example, initial null to now false adds
                // nothing.
                if (container.InitialCheckedStatus != true)
                {
                    switch (container.IsChecked)
                    {
                        case true:
                            if (container is CollectionTreeNode)
                            {
                                collectionsToSync.Add(container.Id);
                            }
                            else
                            {
                                foldersToSync.Add(container.Id);
                            }

                            break;
                    }
                }
                else
                {
                    switch (container.IsChecked)
                    {
                        case false:
                        case null:
                            if (container is CollectionTreeNode)
                            {
                                collectionsToUnsync.Add(container.Id);
                            }
                            else
                            {
                                foldersToUnsync.Add(container.Id);
                            }

                            break;
                    }
                }

                // A breadth-first walk over the loaded descendants. Loading placeholders are
                // skipped by the type filter, so subtrees that were never expanded add nothing.
                Queue<FolderTreeNode> folders = new Queue<FolderTreeNode>(container.Folders.Where(treeNode => treeNode is FolderTreeNode).Cast<FolderTreeNode>());
                while (folders.Any())
                {
                    var folder = folders.Dequeue();
                    if (folder.InitialCheckedStatus != true)
                    {
                        switch (folder.IsChecked)
                        {
                            case true:
                                foldersToSync.Add(folder.Id);
                                break;
                        }
                    }
                    else
                    {
                        switch (folder.IsChecked)
                        {
                            case false:
                            case null:
                                foldersToUnsync.Add(folder.Id);
                                break;
                        }
                    }

                    foreach (var childFolder in folder.Folders.Where(treeNode => treeNode is FolderTreeNode).Cast<FolderTreeNode>())
                    {
                        folders.Enqueue(childFolder);
                    }
                }
            }

            // All four calls are made even when their lists are empty. Syncing collections and
            // folders needs the user, while unsyncing takes only the ids.
            this.syncResource.SyncCollections(node.User, collectionsToSync);
            this.syncResource.UnsyncCollections(collectionsToUnsync);
            this.syncResource.SyncFolders(node.User, foldersToSync);
            this.syncResource.UnsyncFolders(foldersToUnsync);
        }

        private IEnumerable<CollectionTreeNode> GetCollectionTreeNodes(TenantTreeNode parentNode, List<CollectionBaseData> collections, ISet<string> collectionsWithSyncedChild)
        {
            // Both sets are loaded once per tenant and then looked up by collection id for each
            // node.
            var syncedCollectionIds = new HashSet<string>(this.registryPersistence.LoadBackendIdsByTypeAndStatus(RegistryType.Collection, RegistryStatus.Synced));
            var collectionsWithChanges = new HashSet<string>(this.registryPersistence.GetCollectionIdsWithChangeType(RegistryChangeType.LocalOrigin));

            // collectionsWithSyncedChild is the tenant-level set from GetTenantTreeNode and is
            // used only for the loading placeholders.
            return collections.ConvertAll(collection => this.CreateTreeNode(parentNode, collection, syncedCollectionIds, collectionsWithChanges, collectionsWithSyncedChild));
        }

        private static void Sort(List<ContainerTreeNode> nodes)
        {
            // The order is checked first, then indeterminate (null), then unchecked, with ties
            // broken by Name. For example, B(false), A(null), C(true) sorts to C, A, B.
            nodes.Sort((left, right) =>
            {
                if (left.IsChecked == right.IsChecked)
                {
                    return left.Name.CompareTo(right.Name);
                }

                if (left.IsChecked == true || (left.IsChecked == null && right.IsChecked == false))
                {
                    return -1;
                }

                return 1;
            });
        }

        private CollectionTreeNode CreateTreeNode(TenantTreeNode parentNode, CollectionBaseData collection, ISet<string> syncedCollectionIds, ISet<string> collectionsWithChanges, ISet<string> collectionsWithSyncedChild)
        {
            var node = new CollectionTreeNode(collection, parentNode,
                syncedCollectionIds.Contains(collection.Id), collectionsWithChanges.Contains(collection.Id))
            {
                Shared = collection.Shared
            };

            // A collection that needs opt-in is locked against check changes and shows the opt-in
            // tooltip.
            if (NeedToOptIn(collection))
            {
                node.CanChangeStatus = false;
                node.ToolTip = Messages.OptInRequired;
            }

            // A placeholder child makes the collection expandable. It is replaced when
            // TreeViewItem_Expanded loads the real subfolders.
            if (collection.HasFolders)
            {
                node.Folders.Add(new LoadingTreeNode(node, collectionsWithSyncedChild.Contains(collection.Id)));
            }

            return node;
        }

        private static bool NeedToOptIn(CollectionBaseData collection)
        {
            // Only the Collection subtype can require opt-in. Any other CollectionBaseData returns
            // false.
            return (collection as Collection)?.NeedToOptIn ?? false;
        }

        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            Predicate<object> collectionFilter = GetCollectionFilter(this.SearchBox.Search);
            foreach (var tenantNodeItem in this.tenantNodeItems)
            {
                // The filter is set on each tenant's default collection view, so it matches only
                // the tenants' direct children.
                CollectionViewSource.GetDefaultView(tenantNodeItem.Collections).Filter = collectionFilter;
            }
        }

        public void Register(ISettingsWindow settingsWindow)
        {
        }

        public void Refresh()
        {
            this.RefreshTenantsAndCollectionsView();
        }

        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            // Loads a node's subfolders when it is expanded. Tenant nodes and other items that are
            // not containers are ignored by these checks.
            if (!(e.OriginalSource is TreeViewItem targetItem))
            {
                return;
            }

            if (!(targetItem.DataContext is ContainerTreeNode node))
            {
                return;
            }

            // These values are read on the UI thread before the worker starts and are captured by
            // the DoWork closure.
            CollectionBaseData collection = node.Collection;
            var userId = node.UserId;
            var folderId = node.FolderId;
            var collectionId = collection?.Id;
            // Each expansion gets its own worker, so expanding several nodes at once is not
            // blocked by the shared refresh worker.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, e1) =>
            {
                RegistryType type = node is CollectionTreeNode ? RegistryType.Collection : RegistryType.Folder;
                // Child state is looked up under the node's registry id. A node that is not in the
                // registry gets empty sets, so all of its subfolders show as unsynced and
                // unchanged.
                var parentId = this.registryPersistence.LoadByBackendId(node.Id, type).Select(r => r.Id).FirstOrDefault();
                IEnumerable<string> foldersWithSyncedChild, syncedFolders, folderBackendIdsContainingChanges;
                if (parentId != null)
                {
                    foldersWithSyncedChild = new HashSet<string>(this.registryPersistence.LoadBackendIdsWithSyncedSubfoldersByParent(parentId));
                    syncedFolders = new HashSet<string>(this.registryPersistence
                        .LoadBackendIdsByParentIdTypeAndStatus(parentId, RegistryType.Folder, RegistryStatus.Synced));
                    folderBackendIdsContainingChanges = new HashSet<string>(this.registryPersistence.GetChildFolderBackendIdsContainingChanges(
                        parentId, RegistryChangeType.LocalOrigin));
                }
                else
                {
                    syncedFolders = new string[] { };
                    foldersWithSyncedChild = new string[] { };
                    folderBackendIdsContainingChanges = new string[] { };
                }

                // The result is materialized here, so GetAllSubfolders and the node creation run
                // once, on the worker thread.
                e1.Result = this.syncResource.GetAllSubfolders(userId, collectionId, folderId).Select(f => this.CreateFolderTreeNode(f, node.Root, node, collection,
                    syncedFolders.Contains(f.Id), foldersWithSyncedChild.Contains(f.Id), folderBackendIdsContainingChanges.Contains(f.Id))).ToList();
            };

            worker.RunWorkerCompleted += (s, e1) =>
            {
                // The placeholder is removed even when loading failed. A failed load therefore
                // leaves the node with no children.
                var loadingNode = node.Folders.FirstOrDefault(f => f is LoadingTreeNode);
                if (loadingNode != null)
                {
                    node.Folders.Remove(loadingNode);
                }

                if (e1.Error == null && !e1.Cancelled && e1.Result != null)
                {
                    if (e1.Result is IEnumerable<FolderTreeNode> folders && folders.Any())
                    {
                        // Folders are cast so they can share the container ordering used at tenant
                        // level.
                        List<ContainerTreeNode> nodes = folders.Cast<ContainerTreeNode>().ToList();
                        Sort(nodes);

                        foreach(var folder in nodes)
                        {
                            // Ids already present are skipped, so a repeated expansion cannot add
                            // the same folder twice.
                            if (!node.Folders.Any(f => f.Id == folder.Id))
                            {
                                node.Folders.Add(folder);
                            }
                        }
                    }
                }
            };

            worker.RunWorkerAsync();
        }

        private FolderTreeNode CreateFolderTreeNode(IFolderBaseData f, TenantTreeNode root, SyncTreeNode parent, CollectionBaseData collection,
            bool isSynced, bool hasSyncedChild, bool containsUnsyncedChanges)
        {
            var node = new FolderTreeNode(collection, root, parent, isSynced, containsUnsyncedChanges) { Folder = f };
            // Under a checked or disabled collection or folder, a new child is disabled. Folders
            // directly under a tenant keep their own enabled state.
            if (!(parent is TenantTreeNode) && (parent.IsChecked == true || parent.IsEnabled == false))
            {
                node.IsEnabled = false;
            }

            // A null HasSubfolders (unknown) also gets a placeholder. Only a known false leaves
            // the folder without one.
            if (f.HasSubfolders != false)
            {
                node.Folders.Add(new LoadingTreeNode(node, hasSyncedChild));
            }

            return node;
        }
    }
}
