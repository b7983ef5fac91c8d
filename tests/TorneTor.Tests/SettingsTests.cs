/*
 * Drives the sync client end to end through the test kernel. Each test changes a setting or a
 * Notifications handler held in shared state, then acts through a drive made by FileSystemFactory
 * or through the program's resources. It then runs the sync components by hand until the expected
 * registry, server or notification state appears. RunSyncPass runs the components in a fixed order
 * with the file transfers last, and SyncUntil repeats that pass between looks through
 * TestKernel.Until, which fails after 15 seconds. Dispose and the finally blocks put the changed
 * settings and handlers back, since the fixture and these statics outlive a single test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DokanNet;
using DokanNet.Logging;
using TorneTor.Common.Config;
using TorneTor.Communication.Shell;
using TorneTor.FileSystem;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Settings;
using TorneTor.Resource;
using TorneTor.Resources;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.HealthCheck;
using TorneTor.Rest.Clients.User;
using TorneTor.Service;
using TorneTor.Service.Download;
using TorneTor.Service.Sync;
using TorneTor.Service.Transfer;
using TorneTor.Service.Upload;
using TorneTor.Utils;
using Xunit;
using static TorneTor.Tests.TestKernel;
using FileAccess = DokanNet.FileAccess;

namespace TorneTor.Tests
{
    /// <summary>
    /// What the settings window's tabs and the data path window set (SettingsResource, DataPathUtils) and
    /// what the transfers window is told (Notifications), seen through the sync as its loops run it.
    /// </summary>
    public class SettingsTests : IClassFixture<TestKernel>, IDisposable
    {
        /// <summary>
        /// Shared by all tests of the class through IClassFixture, so registry entries of earlier
        /// tests stay in it; each test signs in a new user to keep its own data apart.
        /// </summary>
        private readonly TestKernel kernel;
        /// <summary>
        /// Lets the tests act as an application writing and deleting through the mounted folder; it
        /// is built with the sync and data paths DataPathUtils holds when the test instance is
        /// made.
        /// </summary>
        private readonly TorneTorFileSystem drive;
        private readonly SettingsResource settings;
        /// <summary>
        /// Set by SignInWithCollection or by the download test; Server reads it, so Server may only
        /// be called after one of them.
        /// </summary>
        private UserData user;

        public SettingsTests(TestKernel kernel)
        {
            this.kernel = kernel;
            drive = kernel.Get<FileSystemFactory>().Create("TorneTor", DataPathUtils.SyncBaseDir, DataPathUtils.DataDir, new NullLogger());
            settings = kernel.Get<SettingsResource>();
        }

        /// <summary>
        /// xUnit makes a new instance per test and calls this after each one, even after a failure,
        /// so a test that turns off deletion or auto upload does not pass that on to the next test.
        /// </summary>
        public void Dispose()
        {
            // The configured defaults (Configuration.resx).
            settings.DeleteDocumentsInBackend = true;
            settings.AutoUploadChanges = true;
            settings.ProxyUserName = null;
            settings.ProxyPassword = null;
        }

        [Fact]
        public void WithoutBackendDeletionAndAutoUploadADeleteOnlyLeavesTheCollectionAndAChangeWaitsForConfirmation()
        {
            // As the advanced tab saves "keep on server" and "upload after confirmation".
            settings.DeleteDocumentsInBackend = false;
            settings.AutoUploadChanges = false;
            // Both files are uploaded while auto upload is off, since Upload only returns once
            // each entry has a backend id and no pending change.
            var collection = SignInWithCollection();
            var changed = Child(collection, "changed.txt");
            var deleted = Child(collection, "deleted.txt");
            var changedId = Upload(changed, "one").BackendId;
            var deletedId = Upload(deleted, "one").BackendId;
            var infoShown = 0;
            // Counts how often the delete information is shown; Interlocked keeps the count right
            // if the handler runs on another thread.
            Notifications.DeleteElementInfo = () => Interlocked.Increment(ref infoShown);
            try
            {
                var info = Info();
                // A delete through the drive follows Dokan's sequence: open with delete access,
                // DeleteFile to ask whether deleting is allowed, then Cleanup with DeletePending
                // set, where the deletion takes effect.
                drive.CreateFile(deleted, FileAccess.Delete, FileShare.Delete, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
                Assert.Equal(DokanResult.Success, drive.DeleteFile(deleted, info));
                info.DeletePending = true;
                drive.Cleanup(deleted, info);
                // The registry entry goes once the sync has handled the delete; the information is
                // awaited separately because it may arrive after that.
                SyncUntil(() => Entry(deleted) == null);
                Until(() => infoShown == 1);
            }
            finally
            {
                Notifications.DeleteElementInfo = null;
            }
            // The document stays on the server, only out of the collection.
            Assert.DoesNotContain(collection.BackendId, Server(deletedId).Collections.Visible);

            // Truncate rewrites the already uploaded file, so the sync sees a change to an
            // existing document rather than a new one.
            Write(changed, "two", FileMode.Truncate);
            // Waits until the registry offers the entry for sync after Constants.SyncDelay, so the
            // pass below would upload it if auto upload were on; without this wait, the version
            // check could pass only because the pass ran too early.
            Until(() => Registry.LoadEntryIdsToSync(Constants.SyncDelay, true).Contains(Entry(changed).Id));
            RunSyncPass();
            // Version 1 is the first upload; the change stays local, and the entry keeps CHANGED
            // until it is confirmed.
            Assert.Equal(1L, Server(changedId).Version);
            Assert.Equal(RegistryChangeType.CHANGED, Entry(changed).ChangeType);

            // As the Explorer extension confirms the change.
            kernel.Get<ShellCommunicationService>().ConfirmUploadChanges(new[] { DataPathUtils.GetVfsPath(changed) });
            // The confirmation names the file by its path in the mounted folder; the next passes
            // upload it as version 2.
            SyncUntil(() => Server(changedId).Version == 2);
        }

        [Fact]
        public void ConnectionTestReachesTheServerAndTheProxyPasswordIsStoredProtected()
        {
            // As the network tab saves the proxy credentials.
            settings.ProxyUserName = "proxy-user";
            settings.ProxyPassword = "Proxy-Pass1";

            // Reads the raw persisted value to show the password is not stored as plain text,
            // while the setting still reads back the value that was saved.
            var stored = kernel.Get<SettingsPersistence>().GetValue(SettingsResource.PROXY_PASSWORD);
            Assert.NotNull(stored);
            Assert.DoesNotContain("Proxy-Pass1", stored);
            Assert.Equal("Proxy-Pass1", settings.ProxyPassword);

            // As ConnectionTestButton tests the values of the tab.
            Assert.True(kernel.Get<IHealthCheckRestClient>().IsConnectionWorking(settings.UseDefaultProxy, settings.ProxyUserName, settings.ProxyPassword));
        }

        [Fact]
        public void DownloadQueuedByTheSyncIsShownInTheTransfersWindowUntilItCompletes()
        {
            // (entity, what the window shows); a transfer of an earlier test may still end meanwhile.
            var shown = new List<(string, string)>();
            // The previous handlers are kept and put back in finally, rather than cleared.
            var newTransfer = Notifications.OnNewFileTransfer;
            var updatedTransfer = Notifications.OnUpdatedFileTransfer;
            // Both handlers lock the list because transfers may report from other threads while
            // the test reads it.
            Notifications.OnNewFileTransfer = (entityId, fileName, filePaths, userId, direction) => { lock (shown) shown.Add((entityId, $"new {fileName} {direction}")); };
            Notifications.OnUpdatedFileTransfer = (entityId, direction, status) => { lock (shown) shown.Add((entityId, $"{direction} {status}")); };
            // The document's transfers, named by the announcement of its download.
            Func<IEnumerable<string>> ofDocument = () =>
            {
                lock (shown)
                {
                    // The entity is found by its "new a.txt DOWN" announcement. Until that
                    // arrives, entity is null and the result is empty, so transfers of other
                    // entities are never counted. Example: after the announcement and one update,
                    // the result is ["new a.txt DOWN", "DOWN IN_PROGRESS_DOWN"].
                    var entity = shown.FirstOrDefault(s => s.Item2 == "new a.txt DOWN").Item1;
                    return shown.Where(s => entity != null && s.Item1 == entity).Select(s => s.Item2).ToList();
                }
            };
            try
            {
                user = kernel.SignInNewUser("Secret-1");
                var collectionId = kernel.Get<ICollectionsRestClient>().CreateCollection(user.Id, "Coll").Id;
                // The document is on the server before the collection is chosen for sync, so the
                // sync finds it there and queues its download.
                kernel.UploadToServer(user.Id, "a.txt", "a", collectionId);
                kernel.Get<SyncResource>().SyncCollections(user, new[] { collectionId });
                // Passes run until completion is reported; the exact sequence is checked after the
                // handlers are restored, when nothing more can be added.
                SyncUntil(() => ofDocument().Contains("DOWN COMPLETED"));
            }
            finally
            {
                Notifications.OnNewFileTransfer = newTransfer;
                Notifications.OnUpdatedFileTransfer = updatedTransfer;
            }

            // The window gets the announcement, then the in-progress status, then completion, in
            // this order and with no other update.
            Assert.Equal(new[] { "new a.txt DOWN", "DOWN IN_PROGRESS_DOWN", "DOWN COMPLETED" }, ofDocument());
        }

        [Fact]
        public void DataPathChangeRefusesAFolderInsideTheSyncFolderAndKeepsAValidOneForTheNextStart()
        {
            var shown = new List<string>();
            // Records each message the path checks show.
            Notifications.ShowNotificationWindow = (title, message) => shown.Add(message);
            try
            {
                // The data path window checks the parent folder of each chosen path.
                var inside = Path.Combine(DataPathUtils.SyncBaseDir, "inner");
                // A path inside the sync folder is refused both as sync folder and as data folder,
                // each check showing the message once.
                Assert.False(DataPathUtils.ValidateSyncDirPath(inside));
                Assert.False(DataPathUtils.ValidateDataDirPath(inside));
                var root = Path.Combine(kernel.DataRoot, "elsewhere");
                // A folder under the test's data root is accepted without a message, so shown
                // holds exactly the two refusals.
                Assert.True(DataPathUtils.ValidateDataDirPath(root));
                // The expected text is built from the same resources the check uses, so the
                // comparison hard-codes no wording.
                var refused = string.Format(Messages.NotValidPathIsSubpathOfCurrent, Assets.ApplicationName);
                Assert.Equal(new[] { refused, refused }, shown);

                // Saved while the core is stopped; the next start loads it.
                var dataDir = DataPathUtils.GetDataDir(root);
                DataPathUtils.SaveAndSetDataFilesDir(dataDir);
                // Load acts as the next start: it reads the saved path back into DataDir.
                DataPathUtils.Load();
                Assert.Equal(dataDir, DataPathUtils.DataDir);
                Assert.True(Directory.Exists(DataPathUtils.GetDocumentDataPath()));
            }
            finally
            {
                // Restores the default data folder for later tests, which share the static
                // DataPathUtils state with the fixture.
                DataPathUtils.SaveAndSetDataFilesDir(Constants.DefaultDataDir);
                Notifications.ShowNotificationWindow = null;
            }
        }

        // ---- helpers (as in UpSyncTests) ----

        // A new user signed in, with a new server collection chosen for sync as the settings window does.
        private RegistryEntry SignInWithCollection()
        {
            user = kernel.SignInNewUser("Secret-1");
            var id = kernel.Get<ICollectionsRestClient>().CreateCollection(user.Id, "Coll").Id;
            kernel.Get<SyncResource>().SyncCollections(user, new[] { id });
            // Waits until the sync has made the collection's registry entry, whose FilePath is the
            // folder that Child names files under.
            return SyncUntil(() => Registry.LoadCollectionById(id));
        }

        /// <summary>
        /// Writes a new file through the drive and runs passes until the upload has finished,
        /// returning the entry as it stands then.
        /// </summary>
        private RegistryEntry Upload(string path, string content)
        {
            Write(path, content, FileMode.CreateNew);
            return SyncUntil(() =>
            {
                var e = Entry(path);
                // All three conditions must hold; a missing entry or an unfinished upload yields
                // null, so Until keeps looking.
                return e?.BackendId != null && e.ChangeType == RegistryChangeType.NONE && !kernel.Get<FileTransferService>().IsTransfering(e.EntityId, FileTransferDirection.UP) ? e : null;
            });
        }

        // Open, write, close: as an application writes through the drive.
        private void Write(string path, string content, FileMode mode)
        {
            var info = Info();
            Assert.Equal(DokanResult.Success, drive.CreateFile(path, FileAccess.GenericWrite, FileShare.Read, mode, FileOptions.None, FileAttributes.Normal, info));
            Assert.Equal(DokanResult.Success, drive.WriteFile(path, Encoding.UTF8.GetBytes(content), out _, 0, info));
            // Cleanup, then CloseFile, in the order Dokan calls them when an application closes
            // its handle.
            drive.Cleanup(path, info);
            drive.CloseFile(path, info);
        }

        /// <summary>
        /// Gives the current process id as the caller of each drive operation.
        /// </summary>
        private static MockDokanFileInfo Info() => new MockDokanFileInfo { ProcessId = Process.GetCurrentProcess().Id };

        // SyncService's components in its order, then the file transfers.
        private void RunSyncPass()
        {
            // The components run in this fixed order, and the file transfers run last so that
            // transfers queued in the same pass start at once.
            foreach (var component in new IServiceComponent[] { kernel.Get<DeleteUserService>(), kernel.Get<TimelineSyncService>(), kernel.Get<UploadService>(), kernel.Get<InitialSyncService>(), kernel.Get<TimelineDispatcherService>() })
            {
                component.DoWork();
            }
            kernel.Get<FileTransferService>().DoWork();
        }

        /// <summary>
        /// Runs one sync pass between looks, so waiting moves the sync forward instead of only
        /// sleeping.
        /// </summary>
        private T SyncUntil<T>(Func<T> result) => Until(result, RunSyncPass);

        private RegistryPersistence Registry => kernel.Get<RegistryPersistence>();

        private RegistryEntry Entry(string path) => Registry.LoadByFilePath(path);

        /// <summary>
        /// Joins the name onto the collection's registry path with the platform separator.
        /// </summary>
        private string Child(RegistryEntry parent, string name) => parent.FilePath + Path.DirectorySeparatorChar + name;

        /// <summary>
        /// Reads the server metadata as the signed-in user, so user must be set first.
        /// </summary>
        private DocumentFullMetadata Server(string id) => kernel.Get<IDocumentRestClient>().GetDocumentMetadata<DocumentFullMetadata>(user.Id, id);
    }
}
