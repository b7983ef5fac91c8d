/*
 * Brings a WPF window to the foreground by passing its native window handle to the Win32
 * SetForegroundWindow call.
 */
using System.Windows;
using System.Windows.Interop;
using DesktopClient.Tray.Utils;

namespace DesktopClient.Tray.Extensions
{
    internal static class WindowExtensions
    {
        public static void SetForegroundWindow(this Window window)
        {
            NativeMethods.SetForegroundWindow(new WindowInteropHelper(window).Handle);
        }
    }
}
