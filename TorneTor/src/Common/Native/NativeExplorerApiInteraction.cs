/*
 * Tells the Windows shell (Explorer) that files, folders, drives or file associations have
 * changed, by calling SHChangeNotify through NativeMethods. Each public method picks one change
 * event and passes the affected path, or the old and new paths for a rename, to one of the two
 * private helpers. Those helpers copy the paths into unmanaged UTF-16 memory, send the
 * notification with SHCNF_PATHW, then free that memory. No state is kept between calls, so the
 * methods can be called in any order.
 */
using System;
using System.Runtime.InteropServices;

namespace TorneTor.Common.Native {
    public class NativeExplorerApiInteraction
    {
        public static void RemoveDirectory(string path) {
            SendChangeNotifyWithPathW(NativeMethods.HChangeNotifyEventID.SHCNE_RMDIR, path);
        }

        public static void RemoveFile(string path) {
            SendChangeNotifyWithPathW(NativeMethods.HChangeNotifyEventID.SHCNE_DELETE, path);
        }

        public static void CreateDirectory(string path) {
            SendChangeNotifyWithPathW(NativeMethods.HChangeNotifyEventID.SHCNE_MKDIR, path);
        }

        public static void RenameDirectory(string oldPath, string newPath) {
            SendChangeNotifyWithPathW(NativeMethods.HChangeNotifyEventID.SHCNE_RENAMEFOLDER, oldPath, newPath);
        }

        public static void RenameFile(string oldPath, string newPath) {
            SendChangeNotifyWithPathW(NativeMethods.HChangeNotifyEventID.SHCNE_RENAMEITEM, oldPath, newPath);
        }

        public static void CreateFile(string path) {
            SendChangeNotifyWithPathW(NativeMethods.HChangeNotifyEventID.SHCNE_CREATE, path);
        }

        public static void UpdateDirectoryContent(string path) {
            SendChangeNotifyWithPathW(NativeMethods.HChangeNotifyEventID.SHCNE_UPDATEDIR, path);
        }

        public static void DriveRemoved(string path) {
            SendChangeNotifyWithPathW(NativeMethods.HChangeNotifyEventID.SHCNE_DRIVEREMOVED, path);
        }

        public static void UpdateItem(string path) {
            SendChangeNotifyWithPathW(NativeMethods.HChangeNotifyEventID.SHCNE_UPDATEITEM, path);
        }

        /// <summary>
        /// Association changes concern no single item, so both item pointers are IntPtr.Zero and
        /// the SHCNF_IDLIST flag is passed with them instead of a path flag.
        /// </summary>
        public static void SendAssocChangedNotify() {
            NativeMethods.SHChangeNotify(NativeMethods.HChangeNotifyEventID.SHCNE_ASSOCCHANGED, NativeMethods.HChangeNotifyFlags.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// The parameter named sHCNE_UPDATEITEM carries whatever event the caller chose, not only
        /// an update. The path is written as a null-terminated UTF-16 string in unmanaged memory
        /// because SHCNF_PATHW tells the shell to read the pointer as a wide-character path.
        /// </summary>
        private static void SendChangeNotifyWithPathW(NativeMethods.HChangeNotifyEventID sHCNE_UPDATEITEM, string path) {
            var wPath = Marshal.StringToHGlobalUni(path);
            NativeMethods.SHChangeNotify(sHCNE_UPDATEITEM, NativeMethods.HChangeNotifyFlags.SHCNF_PATHW, wPath, IntPtr.Zero);
            // The buffer is released only after SHChangeNotify returns, because the shell reads
            // the path during that call.
            Marshal.FreeHGlobal(wPath);
        }

        /// <summary>
        /// Used by the two rename methods: pathA is the old path and pathB is the new one. Each
        /// path gets its own unmanaged buffer, and both buffers are freed after the call.
        /// </summary>
        private static void SendChangeNotifyWithPathW(NativeMethods.HChangeNotifyEventID sHCNE_UPDATEITEM, string pathA, string pathB) {
            var wPathA = Marshal.StringToHGlobalUni(pathA);
            var wPathB = Marshal.StringToHGlobalUni(pathB);
            NativeMethods.SHChangeNotify(sHCNE_UPDATEITEM, NativeMethods.HChangeNotifyFlags.SHCNF_PATHW, wPathA, wPathB);
            Marshal.FreeHGlobal(wPathA);
            Marshal.FreeHGlobal(wPathB);
        }
    }
}
