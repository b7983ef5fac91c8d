/*
 * Contract for a window that displays the given UpdateInfo.
 */
using TorneTor.Model.Update;

namespace DesktopClient.Tray.Windows.Update
{
    public interface IUpdateWindow
    {
        void Show(UpdateInfo update);
    }
}
