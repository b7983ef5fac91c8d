/*
 * Both methods derive the same .lnk location from ShortcutPath, so the file CreateShortcut writes
 * is the one DeleteShortcut removes.
 */
using System;
using System.IO;
using System.Reflection;
using IWshRuntimeLibrary;
using TorneTor.Common.Config;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Shortcuts
{
    /// <summary>
    /// Puts a shortcut to the sync folder into the user's Links folder (Explorer's favourites),
    /// through the Windows Script Host, when the createShortcuts setting is on.
    /// </summary>
    public class WshShortcutsManager : ShortcutsManager
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(WshShortcutsManager));

        private static string ShortcutPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Links", Constants.SyncFolderName + ".lnk");

        public void CreateShortcut()
        {
            if (!Constants.IsCreatingShortcuts)
            {
                return;
            }

            // WScript.Shell is created late-bound from its ProgID, and CreateShortcut is called
            // through reflection; the COM object it returns is then cast to IWshShortcut for typed
            // access.
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            var shortcut = (IWshShortcut)shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { ShortcutPath });
            shortcut.TargetPath = DataPathUtils.SyncBaseDir;
            shortcut.WorkingDirectory = DataPathUtils.SyncBaseDir;
            shortcut.IconLocation = Constants.SyncFolderIconPath;
            // Nothing reaches the disk until Save.
            shortcut.Save();
            logger.InfoFormat("Created shortcut '{0}'.", shortcut.FullName);
        }

        public void DeleteShortcut()
        {
            // Unlike CreateShortcut, this ignores IsCreatingShortcuts, so it also removes a
            // shortcut made while the setting was on.
            if (File.Exists(ShortcutPath))
            {
                File.Delete(ShortcutPath);
            }
        }
    }
}
