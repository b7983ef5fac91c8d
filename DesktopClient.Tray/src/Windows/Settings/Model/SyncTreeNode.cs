using System.ComponentModel;

namespace DesktopClient.Tray.Windows.Settings.Model
{
    /// <summary>
    /// A node of the sync options tree. IsChecked is null for a node that is not synced itself but
    /// has a synced node below it.
    /// </summary>
    public abstract class SyncTreeNode : INotifyPropertyChanged
    {
        private bool? isChecked;
        private bool isEnabled = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual string Id => null;

        public bool? IsChecked
        {
            get => isChecked;
            set
            {
                isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
