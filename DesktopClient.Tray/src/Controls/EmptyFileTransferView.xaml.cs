/*
 * User control exposing a Title dependency property that also raises INotifyPropertyChanged, so
 * the title can be set by WPF bindings and observed by PropertyChanged listeners.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.Tray.Controls
{

    public partial class EmptyFileTransferView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Binds two-way by default; the change callback mirrors each new value into _title.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(EmptyFileTransferView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTitleChanged));

        private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (EmptyFileTransferView)d;
            view._title = (string)e.NewValue;
            view.PropertyChanged?.Invoke(view, new PropertyChangedEventArgs(nameof(Title)));
        }


        private string _title;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title
        {
            // Reads the mirror field, which changes only through OnTitleChanged, so the getter
            // matches the dependency property after each change.
            get => _title;
            set {
                SetValue(TitleProperty, value);
            }
        }

        public EmptyFileTransferView()
        {
            InitializeComponent();
        }
    }
}
