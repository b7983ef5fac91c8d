/*
 * Document search window that queries either for the user picked in the tenant selector or within
 * a scoped collection or folder, fifty results per page. Pressing Enter, changing sort order,
 * tenant or scope, or toggling the server-data checkbox builds a SearchContext and passes it to
 * RunSearchAsync. RunSearchAsync disables the window and runs SearchResource.Search on a
 * BackgroundWorker. UpdateResults then fills the list, the counter and the paging flags, and
 * re-enables the window. While the window is visible, a one-second timer refreshes the overlay
 * status of visible rows from the local registry. UiSearchResult wraps each hit for binding and
 * resolves its paths and previews lazily.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using TorneTor.Common.Config;
using TorneTor.Localization;
using TorneTor.Model.Document;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.User;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Documents;
using DesktopClient.Tray.Extensions;
using DesktopClient.Tray.Utils;
using Ninject;

namespace DesktopClient.Tray.Windows.Search
{
    /// <summary>
    /// Interaction logic for SearchWindow.xaml
    /// </summary>
    public partial class SearchWindow : Window, ISearchWindow, IShowableWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Number of results requested per call; the paging handlers move offset by this amount.
        /// </summary>
        private const int PAGE_SIZE = 50;
        private RegistryPersistence registryPersistence;
        private TenantPersistence tenantPersistence;
        private UserPersistence userPersistence;

        private readonly SearchResource searchResource;
        private readonly BackgroundWorker searchWorker;

        /// <summary>
        /// Context of the most recent request. RunSearchAsync compares the incoming context with it
        /// to decide whether to reset offset, and the paging handlers rerun it.
        /// </summary>
        private SearchContext lastSearch;
        /// <summary>
        /// Zero-based index of the first result on the current page. PerformSearch reads it on the
        /// worker thread when the search runs.
        /// </summary>
        private int offset;

        private bool _hasNextPage;
        /// <summary>
        /// The setter raises PropertyChanged so bindings can follow it; WindowKeyUp also checks it
        /// before paging forward.
        /// </summary>
        public bool HasNextPage
        {
            get { return this._hasNextPage; }
            private set
            {
                _hasNextPage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.HasNextPage)));
            }
        }

        private bool _hasPrevPage;
        public bool HasPrevPage
        {
            get { return this._hasPrevPage; }
            private set
            {
                _hasPrevPage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.HasPrevPage)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private TorneTor.Persistence.Registry.RegistryEntry _searchScope;
        /// <summary>
        /// Assigning a scope always starts a search. Null or a tenant entry hides the scope bubble
        /// and shows the tenant picker, while a collection or folder does the reverse. A non-null
        /// scope also moves the picker to the entry with the same UserId, or to null if none
        /// matches.
        /// </summary>
        public TorneTor.Persistence.Registry.RegistryEntry SearchScope
        {
            get => _searchScope;
            set
            {
                _searchScope = value;
                if (value == null || value.FileType == TorneTor.Model.Registry.RegistryType.Tenant)
                {
                    ScopeBubble.Visibility = Visibility.Collapsed;
                    SearchTenant.Visibility = Visibility.Visible;
                }
                else
                {
                    InitScopeBubble(value);
                    ScopeBubble.Visibility = Visibility.Visible;
                    SearchTenant.Visibility = Visibility.Collapsed;
                }
                if (value != null)
                {
                    SearchTenant.SelectedItem = this.SearchTenant.ItemsSource
                        .OfType<SearchTenant>().FirstOrDefault(t => t.UserId == value.UserId);
                }
                RunSearchAsync(GetSearchContext());
            }
        }

        /// <summary>
        /// Shows the scope's file name with a collection or folder icon, and throws for any other
        /// type. The text comes from _searchScope, so the setter must assign the field before
        /// calling this.
        /// </summary>
        private void InitScopeBubble(TorneTor.Persistence.Registry.RegistryEntry value)
        {
            ScopeBubble.Text = _searchScope.FileName;
            if (value.FileType == TorneTor.Model.Registry.RegistryType.Collection)
            {
                ScopeBubble.ImageSource = "/DesktopClient.Resources;component/Resources/collection_private.png";
            }
            else if (value.FileType == TorneTor.Model.Registry.RegistryType.Folder)
            {
                ScopeBubble.ImageSource = "/DesktopClient.Resources;component/Resources/cd_folder_white_16.png";
            }
            else
                throw new ArgumentException("Scope can only be set to tenants, collections or folders", nameof(SearchScope));
        }


        public SearchWindow()
        {
            InitializeComponent();
            // Services are resolved from AppConfig.Bindings, not injected through the constructor.
            this.registryPersistence = AppConfig.Bindings.Get<RegistryPersistence>();
            this.tenantPersistence = AppConfig.Bindings.Get<TenantPersistence>();
            this.userPersistence = AppConfig.Bindings.Get<UserPersistence>();

            // The picker is filled and its first entry selected before OnSelectionChanged is
            // subscribed, so this initial selection does not start a search.
            this.SearchTenant.ItemsSource = GetSearchTenants();
            this.SearchTenant.SelectedIndex = 0;

            this.SearchTenant.OnSelectionChanged += this.SearchButton_Click;

            // Load the search resource
            this.searchResource = AppConfig.Bindings.Get<SearchResource>();

            // Load the setting to see if search should query cloud or not and read the checkbox startup value from that
            var settings = AppConfig.Bindings.Get<SettingsResource>();
            var includeServerData = settings.UseCloudView;
            this.IncludeServerData.IsChecked = includeServerData;

            // create background worker 
            this.searchWorker = new BackgroundWorker();
            this.searchWorker.DoWork += this.PerformSearch;
            this.searchWorker.RunWorkerCompleted += this.UpdateResults;

            this.HasNextPage = false;
            this.HasPrevPage = false;
            // update sort order
            this.UpdateSortOrders(includeServerData);
            // This is subscribed only after UpdateSortOrders has set the initial selection, so
            // filling the box in the constructor does not start a search.
            this.SortOrder.SelectionChanged += this.SearchButton_Click;

            // The IsVisibleChanged handler below starts this timer when the window becomes visible
            // and stops it when it is hidden, so the registry is polled only while results can be
            // seen.
            var searchResultUpdateTimer = new System.Windows.Threading.DispatcherTimer {Interval = TimeSpan.FromSeconds(1)};
            searchResultUpdateTimer.Tick += (s, e) => UpdateVisibleSearchResults();

            this.IsVisibleChanged += (s,e) =>
            {
                if (e.NewValue as bool? == true)
                {
                    searchResultUpdateTimer.Start();
                }
                else
                {
                    searchResultUpdateTimer.Stop();
                }
            };
        }

        /// <summary>
        /// Looks up each visible row by backend id in the local registry and takes the first
        /// entry's overlay status. The status is assigned only when it differs, so change
        /// notifications fire only on real changes. Rows with no local entry keep their current
        /// status.
        /// </summary>
        private void UpdateVisibleSearchResults()
        {
            var visibleItems =  SearchResults.GetVisibleItems().Cast<UiSearchResult>();
            foreach (var item in visibleItems)
            {
                var entries = registryPersistence.LoadByBackendId(item.Id);
                if (entries.Any())
                {
                    var status = entries.Select(entry => entry.IconOverlayStatus).FirstOrDefault();
                    if (status != item.IconOverlayStatus)
                    {
                        item.IconOverlayStatus = status;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the sort list for the current server-data mode and tries to reselect the
        /// previous choice. If that item is not in the new list, SelectedIndex is -1 and the first
        /// entry is chosen.
        /// </summary>
        private void UpdateSortOrders(bool includeServerData)
        {
            object selectedOrder = this.SortOrder.SelectedItem; // resolve this before modifing the SortOrder box.
            this.SortOrder.Items.Clear();
            foreach (SearchOrder order in GetSortOrders(includeServerData))
            {
                this.SortOrder.Items.Add(order);
            }
            if (selectedOrder != null) { this.SortOrder.SelectedItem = selectedOrder; }
            if (this.SortOrder.SelectedIndex == -1)
            {
                this.SortOrder.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Relevance is yielded only when server data is included, so it is the first entry and the
        /// fallback default in that mode; otherwise Name A–Z is.
        /// </summary>
        private static IEnumerable<SearchOrder> GetSortOrders(bool includeServerData)
        {
            if (includeServerData)
            {
                yield return new SearchOrder 
                { 
                    Label = Messages.Relevance, 
                    Order = DocumentSearchOrder.Score
                };
            }
            yield return new SearchOrder
            {
                Label = Messages.NameAZ,
                Order = DocumentSearchOrder.TitleAZ
            };
            yield return new SearchOrder
            {
                Label = Messages.NameZA,
                Order = DocumentSearchOrder.TitleZA
            };
            yield return new SearchOrder
            {
                Label = Messages.DateNewFirst,
                Order = DocumentSearchOrder.DateNewFirst
            };
            yield return new SearchOrder
            {
                Label = Messages.DateOldFirst,
                Order = DocumentSearchOrder.DateOldFirst
            };
        }

        /// <summary>
        /// Builds one entry per local user, labelled with its tenant's name. The dictionary is
        /// built immediately, and ToDictionary throws on duplicate tenant ids. The Select is
        /// deferred, so a user whose tenant id is missing throws KeyNotFoundException only when the
        /// picker enumerates the list.
        /// </summary>
        private IEnumerable<SearchTenant> GetSearchTenants()
        {
            var tenantIdToName = tenantPersistence.LoadAll().ToDictionary(t => t.Id, t => t.Name);
            var users = userPersistence.LoadAllUsers();
            return users.Select(u => new SearchTenant
            {
                TenantName = tenantIdToName[u.TenantId],
                UserId = u.Id
            });
        }

        /// <summary>
        /// This explicit interface member checks the Visibility enum rather than the WPF IsVisible
        /// property.
        /// </summary>
        bool ISearchWindow.IsVisible()
        {
            return this.Visibility == Visibility.Visible;
        }

        private void SearchButton_Click(object sender, EventArgs e)
        {
            // when selection changes rerun the search
            this.RunSearchAsync(GetSearchContext());
        }

        private string GetSelectedUserId()
        {
            return (SearchTenant.SelectedItem as SearchTenant)?.UserId;
        }

        private DocumentSearchOrder GetSelectedSortOrder()
        {
            // Falls back to title A–Z when nothing is selected or the item is not a SearchOrder.
            return (SortOrder.SelectedItem as SearchOrder)?.Order ?? DocumentSearchOrder.TitleAZ;
        }

        /// <summary>
        /// Offset returns to the first page whenever the incoming context differs from the previous
        /// one. A request made while the worker is busy is not queued; only lastSearch is updated,
        /// so the request does not run until something triggers another search. The window stays
        /// disabled until UpdateResults re-enables it.
        /// </summary>
        private void RunSearchAsync(SearchContext search)
        {
            if (search != this.lastSearch)
            {
                this.offset = 0;
            }
            this.lastSearch = search;
            if (this.searchWorker != null && !this.searchWorker.IsBusy)
            {
                this.IsEnabled = false;
                this.searchWorker.RunWorkerAsync(search);
            }
        }

        /// <summary>
        /// Runs on the worker thread. Scope and offset are read from the window's fields rather
        /// than from the context. The context is returned together with the result so UpdateResults
        /// can stamp each row with the user id.
        /// </summary>
        private void PerformSearch(object sender, DoWorkEventArgs e)
        {
            var search = e.Argument as SearchContext;
            if (search == null) { return; }
            var result = this.searchResource.Search(
                search.UserId,
                search.Query,
                this.SearchScope,
                this.offset,
                PAGE_SIZE,
                search.Order,
                search.IncludeServerData);
            e.Result = Tuple.Create(search, result);
        }

        /// <summary>
        /// Runs on the UI thread after the worker finishes. On error or cancellation the previous
        /// results stay on screen. Zero hits or a null document list clears the view.
        /// </summary>
        private void UpdateResults(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null && !e.Cancelled)
            {
                var result = e.Result as Tuple<SearchContext, DocumentSearchResults<DocumentSearchResult>>;
                var searchResult = result?.Item2;
                if (searchResult?.Documents != null && searchResult.Hits > 0)
                {
                    this.SearchResults.ItemsSource = searchResult.Documents
                        .Select(d => new UiSearchResult
                        {
                            Id = d.Id,
                            Filename = d.Filename,
                            VersionDate = d.VersionDate,
                            Paths = d.Paths,
                            IconOverlayStatus = d.IconOverlayStatus,
                            Version = d.Version,
                            ExistsLocally = d.ExistsLocally,
                            UserId = result?.Item1.UserId
                        });
                    // For example, with offset 50, 50 documents and 120 hits, the counter reads 51
                    // to 100 of 120. HasNextPage is true because 100 < 120, and HasPrevPage is
                    // true because offset > 0.
                    var offsetLast = this.offset + searchResult.Documents.Count;
                    this.ResultViewCounter.Content = string.Format(Messages.ShowingResultsNToNOfN, this.offset + 1,
                        offsetLast, searchResult.Hits);
                    this.HasNextPage = offsetLast < searchResult.Hits;
                    this.HasPrevPage = offset > 0;
                }
                else
                {
                    this.ClearSearchResults();
                }
            }
            // The window is re-enabled on every completion, including errors, so a failed search
            // does not leave it locked.
            this.IsEnabled = true;
            this.Focus();
        }

        /// <summary>
        /// Shows the no-results message and turns off paging in both directions.
        /// </summary>
        private void ClearSearchResults()
        {
            this.SearchResults.ItemsSource = new object[0];
            this.ResultViewCounter.Content = Messages.NoResults;
            this.HasNextPage = false;
            this.HasPrevPage = false;
        }

        private void SearchKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                this.RunSearchAsync(GetSearchContext());
            }
        }

        /// <summary>
        /// A set scope supplies the user id; otherwise the tenant picker's user is used, which is
        /// null if nothing is selected.
        /// </summary>
        private SearchContext GetSearchContext()
        {
            return new SearchContext
            {
                IncludeServerData = this.IncludeServerData.IsChecked.GetValueOrDefault(),
                Order = GetSelectedSortOrder(),
                UserId = SearchScope!=null?SearchScope.UserId:GetSelectedUserId(),
                Query = this.SearchBox.Text,
                Scope = SearchScope
            };
        }

        /// <summary>
        /// Offset is clamped at 0, so paging back from the first page reruns page one. Passing
        /// lastSearch unchanged keeps RunSearchAsync from resetting the offset it just set.
        /// </summary>
        private void GetPrevResults(object sender, RoutedEventArgs e)
        {
            this.offset = Math.Max(0, this.offset - PAGE_SIZE);
            this.RunSearchAsync(this.lastSearch);
        }

        /// <summary>
        /// There is no upper bound here; the keyboard path checks HasNextPage before calling this.
        /// </summary>
        private void GetNextResults(object sender, RoutedEventArgs e)
        {
            this.offset += PAGE_SIZE;
            this.RunSearchAsync(this.lastSearch);
        }

        /// <summary>
        /// Adds the relevance order to the list, then reruns the last search with server data
        /// included, keeping its query, order, user and scope. Nothing runs if no search has been
        /// made yet.
        /// </summary>
        private void SetIncludeServerData(object sender, RoutedEventArgs e)
        {
            UpdateSortOrders(true);
            if (this.lastSearch != null)
            {
                this.RunSearchAsync(new SearchContext
                {
                    IncludeServerData = true,
                    Order = this.lastSearch.Order,
                    Query = this.lastSearch.Query,
                    UserId = this.lastSearch.UserId,
                    Scope =  this.lastSearch.Scope
                });
            }
        }

        /// <summary>
        /// Removes relevance from the sort list and reruns the last query without server data. The
        /// scope is taken from the current SearchScope rather than from lastSearch.
        /// </summary>
        private void UnsetIncludeServerData(object sender, RoutedEventArgs e)
        {
            UpdateSortOrders(false);
            this.RunSearchAsync(new SearchContext
            {
                IncludeServerData = false,
                Order = this.lastSearch.Order,
                Query = this.lastSearch.Query,
                UserId = this.lastSearch.UserId,
                Scope = this.SearchScope
            });
        }

        /// <summary>
        /// Clears the box and the list immediately, then searches with an empty query for the
        /// current tenant or scope.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            this.SearchBox.Text = "";
            ClearSearchResults();
            RunSearchAsync(GetSearchContext());
        }

        private void OnBubbleClosed(object sender, EventArgs e)
        {
            // Setting SearchScope to null already collapses the bubble and starts a search. The
            // lines after it repeat that, and the second search is skipped if the first is still
            // running.
            SearchScope = null;
            ScopeBubble.Visibility = Visibility.Collapsed;
            SearchTenant.Visibility = Visibility.Visible;
            RunSearchAsync(GetSearchContext());
        }

        /// <summary>
        /// When a child control has focus, keys are left to it, except Escape, which moves focus
        /// back to the window. Only while the window itself is focused do Left and Right page (each
        /// only when its flag allows) and the other keys scroll the results list's inner
        /// ScrollViewer.
        /// </summary>
        private void WindowKeyUp(object sender, KeyEventArgs e)
        {
            var focused = Keyboard.FocusedElement;
            if (focused != this)
            {
                if (e.Key == Key.Escape)
                {
                    focused.UnfocusControl();
                    this.Focus();
                }
                return;
            }

            switch (e.Key)
            {
                case Key.Left when HasPrevPage:
                    GetPrevResults(sender, e);
                    break;
                case Key.Right when HasNextPage:
                    GetNextResults(sender, e);
                    break;
                case Key.Down:
                    var scrollViewer = SearchResults.GetDescendantByType<System.Windows.Controls.ScrollViewer>();
                    scrollViewer.LineDown();
                    break;
                case Key.Up:
                    scrollViewer = SearchResults.GetDescendantByType<System.Windows.Controls.ScrollViewer>();
                    scrollViewer.LineUp();
                    break;
                case Key.Home:
                    scrollViewer = SearchResults.GetDescendantByType<System.Windows.Controls.ScrollViewer>();
                    scrollViewer.ScrollToHome();
                    break;
                case Key.End:
                    scrollViewer = SearchResults.GetDescendantByType<System.Windows.Controls.ScrollViewer>();
                    scrollViewer.ScrollToEnd();
                    break;
                case Key.PageUp:
                    scrollViewer = SearchResults.GetDescendantByType<System.Windows.Controls.ScrollViewer>();
                    scrollViewer.PageUp();
                    break;
                case Key.PageDown:
                    scrollViewer = SearchResults.GetDescendantByType<System.Windows.Controls.ScrollViewer>();
                    scrollViewer.PageDown();
                    break;
            }
        }
    }

    /// <summary>
    /// Bindable search hit that adds the owning user id, change notifications and lazily resolved
    /// path and preview values.
    /// </summary>
    internal class UiSearchResult : DocumentSearchResult, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Declared with new so that assignments through a UiSearchResult reference raise
        /// PropertyChanged; assignments through a DocumentSearchResult reference do not.
        /// </summary>
        public new IconStatus IconOverlayStatus
        {
            get => base.IconOverlayStatus;
            set
            {
                base.IconOverlayStatus = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IconOverlayStatus)));
            }
        }
        /// <summary>
        /// Reads 0 until Paths has been resolved, so it never forces the lazy load.
        /// GetPathsAndResolveIfNeeded raises its change notification once the paths are loaded.
        /// </summary>
        public int TotalPathsCount => Paths.IsValueCreated?Paths.Value.Count:0;
        /// <summary>
        /// For example, three paths give "+2".
        /// </summary>
        public string AdditionalPathsLabel => $"+{TotalPathsCount -1}";
        public string UserId { get; set; }

        public object PreviewPath_120 => GetPreview(PreviewSize._120);
        public object PreviewPath_240 => GetPreview(PreviewSize._240);

        /// <summary>
        /// Returns Binding.DoNothing when the preview file is absent or empty, so the binding
        /// target keeps its current value; otherwise it returns the file path.
        /// </summary>
        private object GetPreview(PreviewSize size)
        {
            var previewPath = AppConfig.Bindings.Get<PreviewResource>().GetPreview(UserId, Id, Version, size);
            return IsMissing(new FileInfo(previewPath))?Binding.DoNothing:previewPath;

        }
        
        private static bool IsMissing(FileInfo info)
        {
            return !info.Exists || info.Length == 0;
        }

        /// <summary>
        /// Returns the directory of the first path with a trailing separator, or an empty string if
        /// there is none. Reading it triggers path resolution.
        /// </summary>
        public string Path
        {
            get
            {
                // in our case there is only one path, but the server api supports multiple paths
                var path = GetPathsAndResolveIfNeeded().FirstOrDefault();
                if (path == null) { return ""; }
                return Convert.ToString(System.IO.Path.GetDirectoryName(path))+System.IO.Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// Any exception while resolving yields an empty list, so Path shows an empty string
        /// instead of the getter throwing. On the first successful resolution it notifies the count
        /// and label, which read zero paths until then.
        /// </summary>
        private List<string> GetPathsAndResolveIfNeeded()
        {
            try
            {
                var wasUnresolved = !Paths.IsValueCreated;
                var paths = Paths.Value; // point of IO-access and possible network dependencies
                if (wasUnresolved)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.TotalPathsCount)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.AdditionalPathsLabel)));
                }
                return paths;
            }
            catch
            {
                return new List<string>();
            }
        }
    }
}
