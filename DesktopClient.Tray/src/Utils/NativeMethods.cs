/*
 * Declares the Win32 calls used to look up a shell icon for a file type, free the icon handle that
 * lookup returns, and bring a window to the foreground.
 */
using System;
using System.Runtime.InteropServices;

namespace DesktopClient.Tray.Utils
{
    internal static class NativeMethods
    {
        [Flags]
        public enum SHGFI : uint
        {
            /// <summary>
            /// Icon makes SHGetFileInfo fill hIcon; UseFileAttributes lets it answer from the given
            /// attributes even when no such file exists.
            /// </summary>
            Icon = 0x000000100,
            UseFileAttributes = 0x000000010
        }

        /// <summary>
        /// Unicode and sequential so the fixed-size string buffers match the native layout; pass
        /// the struct's marshalled size as cbFileInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        /// <summary>
        /// An hIcon returned by SHGetFileInfo belongs to the caller and must be freed here.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
