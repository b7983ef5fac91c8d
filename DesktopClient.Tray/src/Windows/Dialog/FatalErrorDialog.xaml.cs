/*
 * Shows a fatal error whose header and text the caller sets, and ends the application when the
 * user quits.
 */
using DesktopClient.Tray.Windows.Tray;
using TorneTor.Resources;
using System.Windows;

using Ninject;


namespace DesktopClient.Tray.Windows.Dialog
{
    public partial class FatalErrorDialog : Window
    {
        /// <summary>
        /// Passes straight through to the description text block.
        /// </summary>
        public string Description
        {
            get
            {
                return this.description.Text;
            }

            set
            {
                this.description.Text = value;
            }
        }

        /// <summary>
        /// Takes any content, not only a string, because it maps to the header's Content.
        /// </summary>
        public object Header
        {
            get
            {
                return this.header.Content;
            }

            set
            {
                this.header.Content = value;
            }
        }

        public FatalErrorDialog()
        {
            this.InitializeComponent();
        }

        private void QuitButton_Click(object sender, RoutedEventArgs e)
        {
            // The tray icon is hidden before shutdown, so it does not stay in the notification
            // area after the process ends.
            Window parent = Window.GetWindow(sender as DependencyObject);
            parent.Close();
            AppConfig.Bindings.Get<TrayIcon>().Hide();

            Application.Current.Shutdown();
        }
    }
}
