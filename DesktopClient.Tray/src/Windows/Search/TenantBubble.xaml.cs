/*
 * User control that wraps an inner SearchTenant selector and passes its items, selected index and
 * selected item straight through. Its selection changes are re-raised as OnSelectionChanged with
 * the original arguments. SearchWindow uses it as its tenant picker.
 */
using System;
using System.Collections;
using System.Windows.Controls;

namespace DesktopClient.Tray.Windows.Search
{
    /// <summary>
    /// Interaction logic for TenantBubble.xaml
    /// </summary>
    public partial class TenantBubble : UserControl
    {
        public event EventHandler OnSelectionChanged;
        public IEnumerable ItemsSource
        {
            get { return SearchTenant.ItemsSource;}
            set { SearchTenant.ItemsSource = value; }
        }

        public int SelectedIndex
        {
            get { return SearchTenant.SelectedIndex; }
            set { SearchTenant.SelectedIndex = value; }
        }

        public object SelectedItem
        {
            get { return SearchTenant.SelectedItem; }
            set { SearchTenant.SelectedItem = value; }
        }


        public TenantBubble()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Forwards the SelectionChangedEventArgs unchanged, so subscribers get them typed as plain
        /// EventArgs, with this control as the sender.
        /// </summary>
        private void ChangeSelection(object sender, SelectionChangedEventArgs e)
        {
            OnSelectionChanged?.Invoke(this, e);
        }
    }
}
