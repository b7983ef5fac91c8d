/*
 * Modal message box: ShowNotification sets the title and message, then blocks in ShowDialog until
 * the button closes the window.
 */
using System.Windows.Controls;
using System.Windows;
using TorneTor.Resources;
using TorneTor.Localization;

namespace DesktopClient.Tray.Windows.Dialog
{
    /// <summary>
    /// Interaction logic for Notification.xaml
    /// </summary>
    public partial class Notification : Window
    {

        public Notification()
        {
            InitializeComponent();
        }

        public void SetTitle(string title)
        {
            this.Title = title;
        }

        public void SetMessage(string message)
        {
            // Message is the named text element from the XAML.
            Message.Text = message;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void ShowNotification(string title, string message)
        {
            this.Title = title;
            this.Message.Text = message;
            ShowDialog();
        }
    }
}
