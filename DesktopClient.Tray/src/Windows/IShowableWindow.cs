namespace DesktopClient.Tray.Windows
{
    /// <summary>
    /// A window that WindowUtils.ShowSingletonWindow can resolve and show.
    /// </summary>
    public interface IShowableWindow
    {
        void Show();
    }
}
