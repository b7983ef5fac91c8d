/*
 * Lets the user change the sync (mount) folder, the data folder and the drive type, then applies
 * the change when OK is clicked. Show and ShowDialog both run Init first, which loads the current
 * values from DataPathUtils and the settings into the DataPathChanger control. Ok_Click always
 * saves the drive type and then picks one branch. A new data folder restarts the core with both
 * folders saved. A new sync folder only remounts the virtual drive. With neither changed, a
 * remount happens only if ForceRemount is set. The window closes in every case, even when
 * validation rejects the paths.
 */
using System.Windows;
using TorneTor.Common.Config;
using TorneTor.Resource;
using Ninject;
using TorneTor.Utils;
using System.IO;
using DesktopClient.Tray.Utils;
using TorneTor.Localization;
using DesktopClient.Tray.Extensions;
using TorneTor.FileSystem;

namespace DesktopClient.Tray.Windows.DataPath
{
    /// <summary>
    /// Interaction logic for DataPathWindow.xaml
    /// </summary>
    public partial class DataPathWindow : Window
    {
        private const int MAX_PATH_LENGTH = 150;

        private readonly SettingsResource settingsResource;

        /// <summary>
        /// Set by the caller before showing, to remount at the same folder even when neither path
        /// changed.
        /// </summary>
        public bool ForceRemount { get; set; }

        public DataPathWindow()
        {
            settingsResource = AppConfig.Bindings.Get<SettingsResource>();
            InitializeComponent();      
        }

        public new bool? ShowDialog()
        {
            Init();
            return base.ShowDialog();
        }

        public new void Show()
        {
            Init();
            base.Show();
        }

        private void Init()
        {
            Title = Messages.DataPathWindowDialogTitle;

            DataPathChanger.Label = Messages.DataPathWindowSubtitle;
            DataPathChanger.SelectedSyncDir = DataPathUtils.SyncBaseDir;
            DataPathChanger.SelectedDataDir = DataPathUtils.DataDir;
            // The stored drive-type constant is turned into its display message here, and turned
            // back by MessageToConstant on OK.
            DataPathChanger.DriveType = DriveTypeUtils.ConstantToMessage(settingsResource.DriveType);

            this.SetForegroundWindow();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var syncDir = DataPathChanger.SelectedSyncDir;
            var dataDir = DataPathChanger.SelectedDataDir;
            var driveType = DataPathChanger.DriveType;

            // Saved before the path checks, so a drive-type change is kept even when the path
            // branches do nothing.
            settingsResource.DriveType = DriveTypeUtils.MessageToConstant(driveType);

            // Data Path Changed
            if (dataDir != DataPathUtils.DataDir)
            {
                if (PathsAreValid(syncDir, dataDir))
                {
                    // The core is stopped before both folders are saved and started afterwards, so
                    // it starts again using the new locations.
                    AppConfig.Bindings.Get<Core>().Stop();
                    DataPathUtils.SaveAndSetDataFilesDir(dataDir);
                    DataPathUtils.SaveAndSetMountPointDir(syncDir);
                    AppConfig.Bindings.Get<Core>().Start();
                }
            }

            // Mount Path Changed
            else if (syncDir != DataPathUtils.SyncBaseDir)
            {
                if (PathsAreValid(syncDir, dataDir))
                {
                    // Unmounts at the old SyncBaseDir, read before SaveAndSetMountPointDir
                    // replaces it. Mounting then reads the new value, so the order of these three
                    // calls matters.
                    UnmountVFS(DataPathUtils.SyncBaseDir);
                    DataPathUtils.SaveAndSetMountPointDir(syncDir);
                    MountVFS(DataPathUtils.SyncBaseDir);
                }
            }

            else if (ForceRemount)
            {
                UnmountVFS(DataPathUtils.SyncBaseDir);
                MountVFS(DataPathUtils.SyncBaseDir);
            }

            Close();
        }

        private bool PathsAreValid(string baseDirPath, string dataDirPath)
        {
            // A sync choice is accepted if it is a bare drive letter or if its parent folder
            // validates. For "D:\Sync" the parent checked is "D:\".
            var driveLetterOrValidSyncDirIsSelected =
                   DataPathUtils.IsDriveLetter(baseDirPath) ||
                   DataPathUtils.ValidateSyncDirPath(Path.GetDirectoryName(baseDirPath), true);

            // The data folder is checked the same way, by validating its parent folder.
            return driveLetterOrValidSyncDirIsSelected &&
                DataPathUtils.ValidateDataDirPath(Path.GetDirectoryName(dataDirPath));
        }

        private void MountVFS(string path)
        {
            var mountResource = AppConfig.Bindings.Get<MountResource>();
            mountResource.MountVFS(path);
        }

        private void UnmountVFS(string path)
        {
            var mountResource = AppConfig.Bindings.Get<MountResource>();
            mountResource.UnmountVFS(path);
            // Unmounting also removes the shortcuts through the same MountResource.
            mountResource.DeleteShortcuts();
        }

    }
}
