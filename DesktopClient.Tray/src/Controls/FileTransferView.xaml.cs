/*
 * Wraps a list of file transfers with bindable title and icon properties, and opens Windows
 * Explorer on a transfer's file when its row is double-clicked. ItemsSource passes straight
 * through to the inner list. The two other properties are plain fields that raise PropertyChanged
 * on every set, even when the value is unchanged.
 */
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DesktopClient.Tray.Model;

namespace DesktopClient.Tray.Controls
{
    public partial class FileTransferView : UserControl, INotifyPropertyChanged
    {
        private string _emptyListViewTitle;
        private ImageSource _syncIcon;

        public event PropertyChangedEventHandler PropertyChanged;

        public string EmptyListViewTitle
        {
            get => _emptyListViewTitle;
            set {
                _emptyListViewTitle = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EmptyListViewTitle)));
            }
        }

        public ImageSource SyncIcon
        {
            get => _syncIcon;
            set {
                _syncIcon = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SyncIcon)));
            }
        }


        public FileTransferView()
        {
            InitializeComponent();
        }


        /// <summary>
        /// No own storage: reads and writes go to the fileList element.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get => fileList.ItemsSource;
            set => fileList.ItemsSource = value;
        }

        private void HandleMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            FileTransferItem fileTransferItem = (sender as ListViewItem)?.Content as FileTransferItem;
            if (fileTransferItem != null)
            {
                // Nothing happens when the file no longer exists at its path.
                if (!File.Exists(fileTransferItem.FilePath))
                {
                    return;
                }

                // The /select switch opens the containing folder with the file highlighted;
                // quoting keeps paths with spaces as one argument.
                string argument = "/select, \"" + fileTransferItem.FilePath + "\"";
                Process.Start("explorer.exe", argument);
            }
        }
    }
}
