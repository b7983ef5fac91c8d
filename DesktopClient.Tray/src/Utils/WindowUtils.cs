/*
 * Finds open application windows by type, either to reuse them or to close them.
 */
using System.Linq;
using System.Windows;
using Ninject;
using DesktopClient.Tray.Extensions;
using DesktopClient.Tray.Windows;

namespace DesktopClient.Tray.Utils
{
    internal static class WindowUtils
    {
        /// <summary>
        /// Reuses the first open window of type T and brings it to the foreground. If there is
        /// none, it resolves a new one from AppConfig.Bindings and shows it.
        /// </summary>
        public static T ShowSingletonWindow<T>() where T : IShowableWindow
        {
            var window = GetWindowImplementing<T>();
            if (window != null)
            {
                (window as Window).SetForegroundWindow();
                return window;
            }
            else
            {
                var win =  AppConfig.Bindings.Get<T>();
                win.Show();
                return win;
            }
        }

        private static T GetWindowImplementing<T>()
        {
            return Application.Current.Windows.OfType<T>().FirstOrDefault();
        }

        public static void CloseWindowsOfType<T>() where T : Window
        {
            // OfType matches T and its subclasses, so open windows of any derived type are closed
            // too.
            var ofType = Application.Current.Windows.OfType<T>();
            foreach (var window in ofType)
            {
                window.Close();
            }
        }
    }
}
