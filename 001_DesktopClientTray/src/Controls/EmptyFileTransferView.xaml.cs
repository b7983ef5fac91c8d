using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.Tray.Controls
{

    public partial class EmptyFileTransferView : UserControl, INotifyPropertyChanged
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(UserControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));


        private string _title;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title
        {
            get => _title;
            // Raising PropertyChanged lets bindings against the CLR property refresh when Title is
            // set from code.
            set {
                _title = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
            }
        }

        public EmptyFileTransferView()
        {
            InitializeComponent();
        }
    }
}
