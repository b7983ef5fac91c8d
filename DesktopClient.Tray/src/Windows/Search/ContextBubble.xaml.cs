/*
 * A small bindable bubble control that shows a text and an image and reports its close button.
 * Each property setter raises PropertyChanged, so bindings in the control's XAML refresh, and it
 * does so even when the new value equals the old one. Clicking the button forwards the routed
 * event arguments to OnCloseButtonClicked, with the control as sender.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.Tray.Windows.Search
{
    /// <summary>
    /// Interaction logic for ContextBubble.xaml
    /// </summary>
    public partial class ContextBubble : UserControl, INotifyPropertyChanged
    {
        private string _text;
        /// <summary>
        /// Pack URI into the resource assembly, used as the image until a caller sets ImageSource.
        /// </summary>
        private string _imageSource = "/DesktopClient.Resources;component/Resources/collection_private.png";

        public event System.EventHandler OnCloseButtonClicked;
        public event PropertyChangedEventHandler PropertyChanged;

        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
            }
        }

        public string ImageSource
        {
            get { return _imageSource; }
            set
            {
                _imageSource = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImageSource)));
            }
        }

        public ContextBubble()
        {
            InitializeComponent();
        }

        #region Event handlers

        /// <summary>
        /// Hooked from XAML; it only relays the click so the owner can decide how to close or
        /// remove the bubble.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OnCloseButtonClicked?.Invoke(this, e);
        }

        #endregion Event handlers
    }
}
