/*
 * Info window that closes when its button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.Tray.Windows.Dialog
{
    /// <summary>
    /// Interaction logic for DeleteInfo.xaml
    /// </summary>
    public partial class DeleteInfo : Window
    {
        public DeleteInfo()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
