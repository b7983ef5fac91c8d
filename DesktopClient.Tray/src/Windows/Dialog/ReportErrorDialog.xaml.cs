/*
 * Error-report dialog whose texts all come from a ReportErrorDialogModel set as its DataContext.
 * After a modal run, the caller reads Summary from the model and the user's optional description
 * from the text box. Send returns true, Cancel returns false.
 */
using System.Windows.Controls;
using System.Windows;
using TorneTor.Localization;
using TorneTor.Resources;

namespace DesktopClient.Tray.Windows.Dialog
{
    public class ReportErrorDialogModel
    {
        public string Title { get; set; }

        public string Subtitle { get; set; }

        public string Summary { get; set; }

        public string Report { get; set; }

        public string SendQuestion { get; set; }

        public string CancelButton { get; set; }

        public string SendButton { get; set; }

        public string Icon { get; set; }
    }

    /// <summary>
    /// Interaction logic for ReportErrorDialog.xaml
    /// </summary>
    public partial class ReportErrorDialog : Window
    {
        public string Summary
        {
            get
            {
                // Null when the DataContext is not a ReportErrorDialogModel.
                return (this.DataContext as ReportErrorDialogModel)?.Summary;
            }
        }

        public string OptionalDescription
        {
            get
            {
                return OptionalErrorDescription.Text;
            }
        }

        public ReportErrorDialog(ReportErrorDialogModel reportDialogModel)
        {
            // Set before InitializeComponent, so the XAML bindings already find the model when the
            // controls are created.
            this.DataContext = reportDialogModel;
            InitializeComponent();
        }
        
        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Valid only on a modal window, where setting DialogResult also closes it.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
