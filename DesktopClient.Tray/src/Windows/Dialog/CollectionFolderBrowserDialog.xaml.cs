/*
 * Shows a tree of the user's collections and top-level shared folders so one can be picked,
 * loading everything from the server off the UI thread. When the window loads, a background worker
 * fetches collections and shared folders, merges them into one name-sorted, filtered list and
 * binds it to the tree. Items that report children get a placeholder child so they can be
 * expanded. Expanding a node starts a separate worker that fetches its subfolders, swaps out the
 * placeholder and adds the new nodes. The caller must set UserId before showing the window, and
 * reads SelectedCollection and SelectedFolder after it closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using TorneTor.Localization;
using TorneTor.Model.Collection;
using TorneTor.Model.Folder;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Exceptions;

using Ninject;


namespace DesktopClient.Tray.Windows.Dialog
{
    /// <summary>
    /// Interaction logic for CollectionFolderBrowserDialog.xaml
    /// </summary>
    public partial class CollectionFolderBrowserDialog : Window
    {
        /// <summary>
        /// Runs only the initial root load; each node expansion creates its own worker instead.
        /// </summary>
        private readonly BackgroundWorker worker = new BackgroundWorker();

        private SyncResource syncResource;

        private RegistryPersistence registryPersistence;

        public string UserId { get; set; }

        public string SelectedCollection
        {
            get
            {
                // A collection node yields its own id here; a folder node yields the collection it
                // belongs to, which can be null for a shared folder outside any collection.
                return (this.treeView.SelectedValue as FolderBrowserItem)?.CollectionId;
            }
        }

        public string SelectedFolder
        {
            get
            {
                // Null when a collection node, not a folder, is selected.
                return (this.treeView.SelectedValue as FolderBrowserItem)?.FolderId;
            }
        }

        /// <summary>
        /// Optional test applied to root and child items before they are shown; items it rejects
        /// never enter the tree.
        /// </summary>
        public Predicate<FolderBrowserItem> Filter { get; set; }

        public CollectionFolderBrowserDialog()
        {
            this.InitializeComponent();
            // Both services are resolved from the shared Ninject kernel, so the window takes no
            // constructor arguments.
            this.syncResource = AppConfig.Bindings.Get<SyncResource>();
            this.registryPersistence = AppConfig.Bindings.Get<RegistryPersistence>();

            this.worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.CollectionsLoaded);
            this.worker.DoWork += new DoWorkEventHandler(this.LoadCollections);

            this.Loaded += new RoutedEventHandler(this.LoadContent);
        }

        private void LoadContent(object sender, RoutedEventArgs e)
        {
            // Without a UserId nothing is loaded, and since only CollectionsLoaded collapses the
            // busy indicator, it stays visible.
            if (this.UserId != null)
            {
                this.worker.RunWorkerAsync();
            }
        }

        private void LoadCollections(object sender, DoWorkEventArgs e)
        {
            List<CollectionBaseData> collections = this.syncResource.LoadCollectionsFromServer(this.UserId);
            var collectionIds = new HashSet<string>(collections.Select(c => c.Id));

            // A shared folder whose collection is already in the list is dropped, so it is not
            // shown both as a root and under its collection.
            IEnumerable<IFolderBaseData> topLevelFolders = this.syncResource.LoadTopLevelSharedFoldersFromServer(this.UserId)
                .Where(f => f.Collection == null || !collectionIds.Contains(f.Collection));

            // ToList forces the merge, sort and filter to run on the worker thread; for example,
            // collections "B" and "D" plus folder "C" come out as B, C, D.
            e.Result = collections.Select(this.CreateFolderBrowserItem)
                .Concat(topLevelFolders.Select(this.CreateFolderBrowserItem))
                .OrderBy(f => f.Name)
                .Where(this.ApplyFilter)
                .ToList();
        }

        private void CollectionsLoaded(object sender, RunWorkerCompletedEventArgs e)
        {
            this.busyIndicator.Visibility = Visibility.Collapsed;

            if (!e.Cancelled && e.Error == null)
            {
                // The cast matches the List built in LoadCollections.
                this.treeView.ItemsSource = e.Result as List<FolderBrowserItem>;
                return;
            }

            // Any failure disables the dialog, but only a lost connection changes the description
            // text.
            if (e.Error is NotConnectedException)
            {
                Description.Text = Messages.InternetConnectionRequired;
            }

            this.treeView.Visibility = Visibility.Collapsed;
            this.IsEnabled = false;
        }

        private FolderBrowserItem CreateFolderBrowserItem(IFolderBaseData data)
        {
            // A folder item gets FolderId equal to its Id, which is how Image and SelectedFolder
            // tell it apart from a collection; a null HasSubfolders counts as no children.
            return this.AddLoadingTreeNodeIfRequired(
                new FolderBrowserItem
                {
                    Name = data.Name,
                    HasChildren = data.HasSubfolders.GetValueOrDefault(),
                    CollectionId = data.Collection,
                    Id = data.Id,
                    FolderId = data.Id,
                    Shared = data.Shared,
                });
        }

        private FolderBrowserItem CreateFolderBrowserItem(CollectionBaseData data)
        {
            // FolderId stays null here, marking the item as a collection.
            return this.AddLoadingTreeNodeIfRequired(
                new FolderBrowserItem
                {
                    Name = data.Name,
                    HasChildren = data.HasFolders,
                    Id = data.Id,
                    CollectionId = data.Id,
                    Shared = data.Shared,
                });
        }

        private FolderBrowserItem AddLoadingTreeNodeIfRequired(FolderBrowserItem item)
        {
            // A placeholder child makes the tree show an expander before the real children are
            // fetched.
            if (item.HasChildren)
            {
                item.Children.Add(
                    new FolderBrowserLoadingItem
                    {
                        Name = Messages.Loading,
                    });
            }

            return item;
        }

        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem expandedItem = e.OriginalSource as TreeViewItem;

            if (expandedItem == null)
            {
                return;
            }

            FolderBrowserItem nodeData = expandedItem.DataContext as FolderBrowserItem;

            if (nodeData == null)
            {
                return;
            }

            // Collection nodes have no FolderId, so the literal "none" is passed instead.
            string folderId = nodeData.FolderId ?? "none";
            string collectionId = nodeData.CollectionId;

            BackgroundWorker childLoadingWorker = new BackgroundWorker();

            childLoadingWorker.DoWork += (s, e1) =>
            {
                // Result holds a deferred query: only GetAllSubfolders runs here, while the
                // projection, filter and sort run when the completion handler enumerates it on the
                // UI thread.
                e1.Result = this.syncResource.GetAllSubfolders(this.UserId, collectionId, folderId)
                    .Select(this.CreateFolderBrowserItem)
                    .Where(this.ApplyFilter)
                    .OrderBy(f => f.Name);
            };

            childLoadingWorker.RunWorkerCompleted += (s, e1) =>
            {
                if (e1.Error == null && !e1.Cancelled && e1.Result != null)
                {
                    // The placeholder is removed only after a successful load, so a failed load
                    // leaves the node showing it.
                    var loadingNode = nodeData.Children.FirstOrDefault(f => f is FolderBrowserLoadingItem);
                    if (loadingNode != null)
                    {
                        nodeData.Children.Remove(loadingNode);
                    }

                    var children = e1.Result as IEnumerable<FolderBrowserItem>;

                    if (children != null && children.Any())
                    {
                        foreach (FolderBrowserItem node in children)
                        {
                            // Children are matched by Id, so expanding the same node again does
                            // not add duplicates.
                            if (!nodeData.Children.Any(f => f.Id == node.Id))
                            {
                                nodeData.Children.Add(node);
                            }
                        }
                    }
                }
            };

            childLoadingWorker.RunWorkerAsync();
        }

        private bool ApplyFilter(FolderBrowserItem item)
        {
            // With no Filter set, every item is kept.
            if (this.Filter == null)
            {
                return true;
            }

            return this.Filter(item);
        }

        private void OkButtonClicked(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void CancelButtonClicked(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }

    public class FolderBrowserItem
    {
        public FolderBrowserItem()
        {
            this.Children = new System.Collections.ObjectModel.ObservableCollection<FolderBrowserItem>();
        }

        public string Name { get; set; }

        public string Image
        {
            get
            {
                // A non-null FolderId picks a folder icon, otherwise a collection icon; Shared
                // chooses the variant.
                if (this.FolderId != null)
                {
                    return this.Shared
                        ? "/DesktopClient.Resources;component/Resources/folder_shared.png"
                        : "/DesktopClient.Resources;component/Resources/folder_private.png";
                }
                else
                {
                    return this.Shared
                        ? "/DesktopClient.Resources;component/Resources/collection_shared.png"
                        : "/DesktopClient.Resources;component/Resources/collection_private.png";
                }
            }
        }

        public string ImageSelected
        {
            get
            {
                // This differs from Image only for private folders, which use a separate icon when
                // selected.
                if (this.FolderId != null)
                {
                    return this.Shared
                        ? "/DesktopClient.Resources;component/Resources/folder_shared.png"
                        : "/DesktopClient.Resources;component/Resources/folder_white_16.png";
                }
                else
                {
                    return this.Shared
                        ? "/DesktopClient.Resources;component/Resources/collection_shared.png"
                        : "/DesktopClient.Resources;component/Resources/collection_private.png";
                }
            }
        }

        public string Id { get; set; }

        public bool HasChildren { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<FolderBrowserItem> Children { get; set; }

        public string CollectionId { get; set; }

        public string FolderId { get; set; }

        public bool Shared { get; set; }
    }

    /// <summary>
    /// Marker type for the placeholder child; the expand handler finds it by type and removes it.
    /// </summary>
    class FolderBrowserLoadingItem : FolderBrowserItem
    {
        public FolderBrowserLoadingItem()
        { 
        }
    }
}
