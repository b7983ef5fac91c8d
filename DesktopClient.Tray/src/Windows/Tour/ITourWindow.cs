namespace DesktopClient.Tray.Windows.Tour
{
    public interface ITourWindow
    {
        /// <summary>
        /// Must be called before Show: it loads the pages Show displays.
        /// </summary>
        bool ShouldShow();

        void Show();
    }
}
