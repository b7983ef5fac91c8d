using TorneTor.Model.Update;

namespace DesktopClient.Tray.Windows.About
{
    public interface IAboutWindow
    {
        bool IsVisible();

        /// <summary>
        /// A null update shows no new-version link.
        /// </summary>
        void Show(UpdateInfo update);
    }
}
