/*
 * Code-behind for one search result entry. It builds a context menu on demand and reuses it until
 * a menu action invalidates it or the DataContext changes, and the Tag on the menu records which
 * result it was built for. A result may have several paths. selectedPathIndex chooses one,
 * clicking the path cycles through them, and double-clicking opens the chosen one. Opening goes
 * through a static helper that the context menu also uses.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Input;
using System.IO;
using TorneTor.Utils;
using log4net;
using TorneTor.Resource;
using TorneTor;
using TorneTor.Localization;
using static TorneTor.Notifications;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;
using TextBox = System.Windows.Controls.TextBox;
using ContextMenu = System.Windows.Controls.ContextMenu;


namespace DesktopClient.Tray.Windows.Search
{
    public partial class SearchResult : UserControl
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(SearchResult));
        /// <summary>
        /// Not reset when DataContext changes, so every use checks it against TotalPathsCount
        /// first.
        /// </summary>
        private int selectedPathIndex = 0;
        /// <summary>
        /// The menu is built on first opening and rebuilt after a menu action invalidates it, when the
        /// element has no menu yet, or when the data context has changed.
        /// </summary>
        private bool isContextMenuValid = false;

        public SearchResult()
        {
            InitializeComponent();
            // Covers right-click openings. The context button instead goes through
            // ShowContextMenu.
            this.ContextMenuOpening += UpdateContextMenu;
        }

        #region Event handlers

        private void UpdateContextMenu(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            UpdateContextMenu(e.Source as FrameworkElement);
        }

        private void UpdateContextMenu(FrameworkElement fe)
        {
            //regenerate the menu
            if (!isContextMenuValid || fe.ContextMenu == null || !ReferenceEquals(fe.ContextMenu.Tag, this.DataContext))
            {
                SearchContextMenu contextMenu = new SearchContextMenu();
                fe.ContextMenu = new ContextMenu
                {
                    ItemsSource = contextMenu.CreateMenuItems(this.DataContext as UiSearchResult, GetValidSelectedPath, InvalidateContextMenu),
                    Tag = this.DataContext
                };
                isContextMenuValid = true;
            }
        }

        private void InvalidateContextMenu()
        {
            isContextMenuValid = false;
        }

        private void OpenDocument(object sender, MouseButtonEventArgs args)
        {
            // A single click is ignored; opening needs ClickCount 2 and an index within the
            // current result's path count.
            if (args.ClickCount != 2 || !IsValidPathSelected(this.DataContext as UiSearchResult))
            {
                return;
            }
            Open(GetSelectedPath(this.DataContext as UiSearchResult));
        }

        /// <summary>
        /// Opens the local copy; a failure is logged and shown in a balloon. The context menu's Open
        /// uses it too.
        /// </summary>
        internal static void Open(string path)
        {
            try
            {
                Process.Start(path);
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to open document '{ Obfuscator.Path(path) }'", e);
                ShowErrorBalloonTip?.Invoke(string.Format(Messages.DocumentCouldNotBeOpened, Path.GetFileName(path)));
            }
        }

        private string GetValidSelectedPath()
        {
            if (this.DataContext is UiSearchResult result &&
                IsValidPathSelected(result))
            {
                return GetSelectedPath(result);
            }
            return null;
        }

        private bool IsValidPathSelected(UiSearchResult searchResult)
        {
            // The index check guards against a stale index left from a result with more paths.
            return searchResult != null && searchResult.TotalPathsCount > 0 && selectedPathIndex < searchResult.TotalPathsCount;
        }

        private void TogglePath(object sender, MouseButtonEventArgs e)
        {
            UiSearchResult result = this.DataContext as UiSearchResult;
            if (result.TotalPathsCount <= 1)
            {
                return;
            }
            // Wraps round: with 3 paths, index 2 becomes (2 + 1) % 3 = 0.
            selectedPathIndex = (selectedPathIndex + 1) % result.TotalPathsCount;
            // Shows only the folder with a trailing separator, e.g. C:\Docs\a.txt gives C:\Docs\.
            PathField.Text = $"{Path.GetDirectoryName(GetSelectedPath(result))}{Path.DirectorySeparatorChar}";
        }

        private string GetSelectedPath(UiSearchResult searchResult)
        {
            // Callers must check IsValidPathSelected first, because no bounds check is done here.
            return searchResult.Paths.Value[selectedPathIndex];
        }

        /// <summary>
        /// Action for the context button to show the context menu
        /// </summary>
        private void ShowContextMenu(object sender, RoutedEventArgs e)
        {
            //recreate context menu if required (=> invalidated or first open)
            UpdateContextMenu(this);
            // The menu is opened on the control itself, which the previous call has ensured is
            // built for the current DataContext.
            this.ContextMenu.IsOpen = true;
            // Marking the click handled stops it routing on to parents.
            e.Handled = true;
        }

        #endregion Event handlers
    }
}
