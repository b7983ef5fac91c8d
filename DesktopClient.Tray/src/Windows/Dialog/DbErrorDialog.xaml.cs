/*
 * Tells the user the local database is faulty and lets them ask for it to be deleted. The delete
 * button starts disabled until the checkbox is ticked. Closing reports the choice through
 * DialogResult and DeletionRequested.
 */
using System.Windows;

using TorneTor.Localization;
using TorneTor.Resources;

namespace DesktopClient.Tray.Windows.Dialog
{
    public partial class DbErrorDialog : Window
    {
        public bool DeletionRequested { get; private set; }

        public DbErrorDialog()
        {
            InitializeComponent();
            // errrDescription is the text block declared in the XAML.
            this.errrDescription.Text = GetErrorText();
        }

        private static string GetErrorText()
        {
            // The text is formatted with the delete button's label and the application name.
            string errorText = string.Format(Messages.DbErrorDescription, Messages.DeleteButton, Assets.ApplicationName);

            // The support hint is added only when a support mail address is configured.
            if (!string.IsNullOrEmpty(Configuration.supportMail))
            {
                errorText = errorText + " " + string.Format(Messages.DbErrorSupportHint, Configuration.supportMail);
            }

            return errorText;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithStatus(sender as DependencyObject, false);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Only this handler sets DeletionRequested, so it stays false on cancel.
            DeletionRequested = true;
            CloseWithStatus(sender as DependencyObject, true);
        }

        private void CloseWithStatus(DependencyObject sender, bool status)
        {
            this.DialogResult = status;
            // Closes the window that contains the clicked control.
            Window w = Window.GetWindow(sender);
            w.Close();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Ticking the checkbox is what enables deletion.
            this.deleteButton.IsEnabled = true;
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.deleteButton.IsEnabled = false;
        }
    }
}
