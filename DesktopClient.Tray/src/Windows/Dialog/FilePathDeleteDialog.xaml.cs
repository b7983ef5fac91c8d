/*
 * Tells the user a directory could not be deleted. They can retry, open the path in Explorer, or
 * give up, and the choice is reported through DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using TorneTor.Localization;
using TorneTor.Utils;


namespace DesktopClient.Tray.Windows.Dialog
{
    public partial class FilePathDeleteDialog : Window
    {
        private string filePath;

        public FilePathDeleteDialog(string filePath)
        {
            this.InitializeComponent();
            this.filePath = filePath;
            this.Description.Text = String.Format(Messages.UnableToDeleteDirectory, filePath);
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // When the window is shown with ShowDialog, setting DialogResult closes it with true.
            this.DialogResult = true;
        }

        private void ShowButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the path in Explorer but leaves the dialog open.
            ExplorerUtils.OpenInExplorer(this.filePath);
        } 
        
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }
    }
}
