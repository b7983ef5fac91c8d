using System;

namespace DesktopClient.Tray.Windows.Main
{
    public interface IMainWindow
    {
        /// <summary>
        /// Click handler of the tray icon: a left click opens the window.
        /// </summary>
        void Icon_Click(object sender, EventArgs e);

        void SelectDownloadsTab();

        void Show();
    }
}
