/*
 * Search box control that relays text changes through SearchChanged and search button clicks
 * through SearchClick, and exposes the current text as Search.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.Tray.Controls
{
    public partial class SearchField : UserControl
    {
        public SearchField()
        {
            InitializeComponent();
            SearchText.TextChanged += (sender, args) => SearchChanged?.Invoke(sender, args);
        }

        public TextChangedEventHandler SearchChanged;
        public RoutedEventHandler SearchClick;

        public string Search => SearchText.Text;

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            SearchClick?.Invoke(sender, e);
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing a non-empty box raises TextChanged, so SearchChanged subscribers also see
            // the empty text.
            SearchText.Clear();
        }
    }
}
