/*
 * Walks the user through tour pages from the TourResource, showing one page at a time with back,
 * next and finish buttons and an optional per-page navigation button. ShouldShow fills tourPages
 * and must run before Show, which builds one TourPageControl per page and opens on the first.
 * Every page change goes through SetCurrentPage, which updates the shared currentPage index,
 * refreshes the label, progress bar and buttons, and marks the page as viewed. Arrow and Return
 * keys mirror the buttons.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using TorneTor.Persistence.Tour;
using TorneTor.Resource;
using TorneTor.Resources;
using Ninject;
using Localization = TorneTor.Localization;

namespace DesktopClient.Tray.Windows.Tour
{
    /// <summary>
    ///     Window to present a walk-through of the TorneTor Client's features.
    /// </summary>
    public partial class TourWindow : ITourWindow
    {
        private readonly TourResource tourResource;
        /// <summary>
        /// Zero-based index of the visible page; it also indexes TourPageView.Children, because the
        /// children are added in tourPages order.
        /// </summary>
        private int currentPage;
        /// <summary>
        /// Page count captured when the controls are built; the label, progress bar and loops all
        /// use it as the upper bound.
        /// </summary>
        private int totalPages;
        /// <summary>
        /// Filled by ShouldShow and read by PopulateTourPages, so Show relies on ShouldShow having
        /// run first.
        /// </summary>
        private List<TourPage> tourPages;

        [Inject]
        public TourWindow(TourResource tourResource)
        {
            InitializeComponent();
            this.tourResource = tourResource;
            Title = Assets.ApplicationName;
            // KeyUp on the window routes arrow and Return keys to the same handlers as the
            // buttons.
            KeyUp += KeyHandler;
        }

        public void Show()
        {
            PopulateTourPages();
            base.Show();
            BringIntoView();
        }

        public bool ShouldShow()
        {
            tourPages = tourResource.GetTourPages();
            // An empty tour means the window should not be shown at all.
            return tourPages.Count > 0;
        }

		private void PopulateTourPages()
        {
            // The progress bar maximum equals the page count, so on page index i its value i + 1
            // fills it proportionally.
            TourProgressBar.Maximum = totalPages = tourPages.Count;

            foreach (TourPage page in tourPages)
            {
                TourPageView.Children.Add(new TourPageControl(page));
            }

            SetToFirstPage();
        }

        private void SetToFirstPage()
        {
            SetCurrentPage(0);
        }

        /// <summary>
        /// Does no bounds check; callers keep index within 0 to totalPages - 1, because the back
        /// button is hidden on the first page, next is replaced by finish on the last, and the key
        /// handler checks the same limits. Example with 3 pages and index 2: label "3 of 3",
        /// progress 3 of 3, back visible, finish shown instead of next.
        /// </summary>
        private void SetCurrentPage(int index)
        {
            currentPage = index;
            ShowTourPage();
            UpdatePagesLabel();
            UpdateTourProgress();
            RefreshBackButtonVisibility();
            RefreshFinishButtonVisibility();
            RefreshNavigation();
            // Runs on every page change, so each page the user reaches, including the first, is
            // reported as viewed.
            MarkAsViewed();
        }

        private TourPage GetCurrentTourPage()
        {
            // Reads the page back from its control rather than from tourPages; both hold the same
            // order.
            TourPageControl tourPageControl = (TourPageControl) TourPageView.Children[currentPage];
            return tourPageControl.TourPage;
        }

        private void MarkAsViewed()
        {
            tourResource.MarkAsViewed(GetCurrentTourPage());
        }

        private void UpdatePagesLabel()
        {
            PagesLabel.Content = $"{(currentPage + 1)} {Localization.Messages.Of} {totalPages}";
        }

        private void ShowTourPage()
        {
            // Collapses every page except the current one, so only one page takes up layout space.
            for (int i = 0; i < totalPages; i++)
            {
                UIElement child = TourPageView.Children[i];
                if (i == currentPage)
                {
                    child.Visibility = Visibility.Visible;
                }
                else
                {
                    child.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void UpdateTourProgress()
        {
            TourProgressBar.Value = currentPage + 1;
        }

        private void RefreshBackButtonVisibility()
        {
            if (currentPage == 0)
            {
                HideBackButton();
            }
            else
            {
                ShowBackButton();
            }
        }

        private void RefreshFinishButtonVisibility()
        {
            if (currentPage == totalPages - 1)
            {
                ShowFinishButton();
            }
            else
            {
                ShowNextButton();
            }
        }

        private void RefreshNavigation()
        {
            string navigateText = GetCurrentTourPage().NavigateText;
            // A page with null or empty NavigateText gets no navigation button.
            if (string.IsNullOrEmpty(navigateText))
            {
                HideNavigationButton();
            }
            else
            {
                NavigationButton.Content = navigateText;
                ShowNavigationButton();
            }
        }

        private void ShowBackButton()
        {
            BackButton.Visibility = Visibility.Visible;
        }

        private void HideBackButton()
        {
            BackButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Next and finish share the same slot, so showing one always collapses the other.
        /// </summary>
        private void ShowNextButton()
        {
            NextButton.Visibility = Visibility.Visible;
            FinishButton.Visibility = Visibility.Collapsed;
        }

        private void ShowFinishButton()
        {
            FinishButton.Visibility = Visibility.Visible;
            NextButton.Visibility = Visibility.Collapsed;
        }

        private void ShowNavigationButton()
        {
            NavigationButton.Visibility = Visibility.Visible;
        }

        private void HideNavigationButton()
        {
            NavigationButton.Visibility = Visibility.Collapsed;
        }

        private void OnNavigationButtonClick(object sender, RoutedEventArgs e)
        {
            // A page may have navigation text but no action; the click then does nothing.
            GetCurrentTourPage().NavigateAction?.Invoke();
        }

        private void OnNextButtonClick(object sender, RoutedEventArgs e)
        {
            SetCurrentPage(currentPage + 1);
        }

        private void OnBackButtonClick(object sender, RoutedEventArgs e)
        {
            SetCurrentPage(currentPage - 1);
        }

        private void OnFinishButtonClick(object sender, RoutedEventArgs e)
        {
            // Hides rather than closes the window; it is bound as a singleton.
            Hide();
        }

        private void KeyHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Right && currentPage < totalPages - 1)
            {
                OnNextButtonClick(sender, e);
            }
            else if (e.Key == Key.Left && currentPage > 0)
            {
                OnBackButtonClick(sender, e);
            }
            else if (e.Key == Key.Return && currentPage == totalPages - 1)
            {
                OnFinishButtonClick(sender, e);
            }
        }
    }
}
