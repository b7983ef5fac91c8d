/*
 * Declares Windows API bindings and the flag enums they take, so managed code can tell the shell
 * about file-system changes, move or replace files at the OS level, and query free disk space.
 * Enum values combine with bitwise OR, for example SHCNE_CREATE | SHCNE_UPDATEDIR = 0x1002.
 */
using System;
using System.Runtime.InteropServices;

namespace TorneTor.Common.Native
{

    internal static class NativeMethods
    {
        [Flags]
		public enum HChangeNotifyEventID
		{
			SHCNE_ALLEVENTS = 0x7FFFFFFF,
			SHCNE_ASSOCCHANGED = 0x08000000,
			SHCNE_ATTRIBUTES = 0x00000800,
			SHCNE_CREATE = 0x00000002,
			SHCNE_DELETE = 0x00000004,
			SHCNE_MKDIR = 0x00000008,
			SHCNE_RMDIR = 0x00000010,
			SHCNE_RENAMEFOLDER = 0x00020000,
			SHCNE_RENAMEITEM = 0x00000001,
			SHCNE_UPDATEDIR = 0x00001000,
			SHCNE_UPDATEITEM = 0x00002000,
			SHCNE_UPDATEIMAGE = 0x00008000,
            SHCNE_DRIVEREMOVED = 0x00000080
		}

		[Flags]
		public enum HChangeNotifyFlags
		{
			/// <summary>
			/// The low values 0 to 6 choose how item1 and item2 are read and are not independent
			/// bits; a flush option is OR-ed on top of one of them, for example SHCNF_PATHW |
			/// SHCNF_FLUSH = 0x1005.
			/// </summary>
			SHCNF_DWORD = 3,
			SHCNF_IDLIST = 0,
			SHCNF_PATHA = 1,
			SHCNF_PATHW = 5,
			SHCNF_PRINTERA = 2,
			SHCNF_PRINTERW = 6,
			SHCNF_FLUSH = 0x1000,
			SHCNF_FLUSHNOWAIT = 0x2000,
			SHCNF_NOTIFYRECURSIVE = 0x10000
		}

        [DllImport("Shell32.dll")]
        public static extern void SHChangeNotify(
          HChangeNotifyEventID wEventId,
          HChangeNotifyFlags uFlags,
          IntPtr item1,
          IntPtr item2);

        [Flags]
        internal enum MoveFileFlags
        {
            None = 0,
            ReplaceExisting = 0x00000001,
            CopyAllowed = 0x00000002,
            DelayUntilReboot = 0x00000004,
            WriteThrough = 0x00000008,
            CreateHardlink = 0x00000010,
            FailIfNotTrackable = 0x00000020
        }

        /// <summary>
        /// With SetLastError, Marshal.GetLastWin32Error gives the Win32 error after a false return;
        /// CharSet.Unicode passes both paths as wide strings.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetDiskFreeSpaceEx(string lpDirectoryName,
            out ulong lpFreeBytesAvailable,
            out ulong lpTotalNumberOfBytes,
            out ulong lpTotalNumberOfFreeBytes);
    }
}
