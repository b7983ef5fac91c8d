/*
 * Modal confirmation for permanently deleting one or more paths. The constructor builds the icon
 * and the three texts from the item list. Exactly one item gives wording with a document-or-folder
 * label and its name. Any other count gives wording built from the count. The buttons set
 * DialogResult, which ShowDialog returns to the caller.
 */
using DesktopClient.Tray.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorneTor.Resources;
using TorneTor.Localization;
using Ninject;
using System.Windows.Threading;

namespace DesktopClient.Tray.Windows.Dialog
{
    /// <summary>
    /// Interaction logic for PermanentDelete.xaml
    /// </summary>
    public partial class PermanentDeleteDialog : Window
    {
        private Icon GetIcon(IEnumerable<string> items)
        {
            // A file's own icon is used only for a single existing file. Folders, missing paths,
            // several items or null all fall back to the warning icon.
            if (items != null && items.Count() == 1 && File.Exists(items.First()))
            {
                return ImageUtils.GetFileIcon(items.First());
            }

            // default system warning icon.
            return SystemIcons.Warning;
        }

        private static System.Windows.Media.ImageSource ToImageSource(Icon icon)
        {
            // Converts the GDI icon handle into a WPF bitmap. Int32Rect.Empty takes the whole
            // icon.
            return Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }
        
        /// <summary>
        /// The helpers call Count and First on items separately, so items is enumerated several
        /// times.
        /// </summary>
        public PermanentDeleteDialog(IEnumerable<string> items)
        {
            InitializeComponent();

            image.Source = ToImageSource(GetIcon(items));

            Title = GetTitle(items);
            label.Text = GetSubTitle(items);
            textBlock.Text = GetDescription(items);
        }

        private string GetDescription(IEnumerable<string> items)
        {
            return items.Count() == 1 ?
                GetSingleItemDescription(items.First()) :
                GetMultipleItemsDescription(items);
        }

        private string GetSubTitle(IEnumerable<string> items)
        {
            return items.Count() == 1 ?
                GetSingleItemSubTitle(items.First()) :
                GetMultipleItemsSubTitle(items);
        }

        private string GetTitle(IEnumerable<string> items)
        {
            return items.Count() == 1 ?
                GetSingleItemTitle(items.First()) :
                GetMultipleItemsTitle(items);
        }

        private static string GetMultipleItemsTitle(IEnumerable<string> items)
        {
            return string.Format(Messages.DeleteMultipleItems, items.Count());
        }

        private static string GetSingleItemTitle(string item)
        {
            // File.Exists is false for directories and for missing paths, so anything not an
            // existing file is labelled a folder.
            var type = File.Exists(item) ? Messages.Document : Messages.Folder;
            return string.Format(Messages.DeleteSingleItem, type);
        }

        private static string GetMultipleItemsSubTitle(IEnumerable<string> items)
        {
            return string.Format(Messages.DeleteMultipleItemsSubtitle, items.Count());
        }

        private static string GetSingleItemSubTitle(string item)
        {
            // Only the last path segment is shown, e.g. "C:\Docs\report.docx" gives "report.docx".
            var name = Path.GetFileName(item);
            return string.Format(Messages.DeleteSingleItemSubtitle, name);
        }

        private static string GetMultipleItemsDescription(IEnumerable<string> items)
        { 
            // The format takes two arguments: the item count first, then the application name.
            return string.Format(Messages.DeleteMultipleItemsDescription, items.Count(), Assets.ApplicationName);
        }

        private static string GetSingleItemDescription(string item)
        {
            var type = File.Exists(item) ? Messages.TheDocument : Messages.TheFolder;
            return string.Format(Messages.DeleteSingleItemDescription, type, Assets.ApplicationName);
        }


        /// <summary>
        /// WPF allows setting DialogResult only on a window opened with ShowDialog, so these
        /// handlers expect modal use.
        /// </summary>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Window.GetWindow(sender as DependencyObject).Close();               
        }

        private void deleteButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Window.GetWindow(sender as DependencyObject).Close();
        }

    }
}
