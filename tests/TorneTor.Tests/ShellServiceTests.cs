/*
 * Tests the Explorer-facing service by calling ShellCommunicationService directly with paths in
 * the mounted sync folder. Each test starts with SignInAndSync: it signs in a new user, uploads
 * the named documents to a new server collection and chooses that collection for sync. It then
 * runs the sync components and file transfers until every document shows the synced overlay, and
 * returns a Synced record. WriteThroughTheDrive changes files as an application would, and the
 * tests check overlays, the context menu actions offered and the effects of performing them on the
 * registry, the server or the notification handlers. Settings and handlers changed in shared state
 * are put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DesktopClient.Tray;
using DokanNet;
using DokanNet.Logging;
using TorneTor.Communication.Shell;
using TorneTor.CommunicationService.Model;
using TorneTor.FileSystem;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Service;
using TorneTor.Service.Download;
using TorneTor.Service.Sync;
using TorneTor.Service.Transfer;
using TorneTor.Service.Upload;
using TorneTor.Utils;
using Xunit;
using static TorneTor.Tests.TestKernel;
using FileAccess = DokanNet.FileAccess;
using Type = TorneTor.CommunicationService.Model.ContextMenuActionType;

namespace TorneTor.Tests
{
    /// <summary>
    /// Explorer integration. Mono's WCF has no named-pipe client and the shell extension is not here,
    /// so the tests call the ShellCommunicationService of the kernel as the extension does, with
    /// Explorer paths into a collection synced by the program's sync components.
    /// </summary>
    public class ShellServiceTests : IClassFixture<TestKernel>
    {
        /// <summary>
        /// The password of every user signed in by these tests.
        /// </summary>
        private const string Password = "Secret-1";

        private readonly TestKernel kernel;

        public ShellServiceTests(TestKernel kernel)
        {
            this.kernel = kernel;
        }

        [Fact]
        public void OverlaysShowSyncedChangedAndConflictingFiles()
        {
            var synced = SignInAndSync("synced.txt", "changed.txt", "conflict.txt");
            var shell = kernel.Get<ShellCommunicationService>();

            // Two documents are changed through the drive, one of them also on the server.
            WriteThroughTheDrive(synced, "changed.txt", "conflict.txt");
            // A uniquely named file in the data root holds the content uploaded as a new server
            // version of conflict.txt (index 2), so that document is changed on both sides.
            var serverVersion = Path.Combine(kernel.DataRoot, Guid.NewGuid().ToString("N"));
            File.WriteAllText(serverVersion, "server change");
            kernel.Get<IDocumentRestClient>().UploadNewVersion(synced.UserId, synced.DocumentIds[2], "conflict.txt", serverVersion, CancellationToken.None);
            // One timeline sync and one dispatch bring the server change in, so the local change
            // of conflict.txt now meets a newer server version.
            kernel.Get<TimelineSyncService>().DoWork();
            kernel.Get<TimelineDispatcherService>().DoWork();

            // Both overlays are awaited together because change detection may follow the write;
            // synced.txt was not touched and must still read as up to date.
            Until(() => shell.IsPendingChange(synced.Explorer("changed.txt")) && shell.IsPendingConflict(synced.Explorer("conflict.txt")));
            Assert.True(shell.IsSyncedUpToDate(synced.Explorer("synced.txt")));
        }

        [Fact]
        public void ADocumentChangedOnTheDriveIsOfferedUploadAndRevertOfItsChangesAndEachDoesItsJob()
        {
            // As the upload settings tab saves "upload after confirmation".
            var settings = kernel.Get<SettingsResource>();
            // With upload after confirmation, changed documents wait, so the menu can offer
            // SYNC_CHANGES and REVERT for them.
            settings.AutoUploadChanges = false;
            try
            {
                var synced = SignInAndSync("saw.txt", "drill.txt");
                var shell = kernel.Get<ShellCommunicationService>();
                WriteThroughTheDrive(synced, "saw.txt", "drill.txt");
                foreach (var name in new[] { "saw.txt", "drill.txt" })
                {
                    var offered = shell.GetAvailableContextMenuActions(new[] { synced.Explorer(name) }).Select(a => (Type)a.Type).ToList();
                    Assert.Contains(Type.SYNC_CHANGES, offered);
                    Assert.Contains(Type.REVERT, offered);
                }

                // SYNC_CHANGES is asked for saw.txt and REVERT for drill.txt; their results are
                // awaited below with the upload and transfer components run between looks.
                shell.PerformContextMenuAction((int)Type.SYNC_CHANGES, new[] { synced.Explorer("saw.txt") });
                shell.PerformContextMenuAction((int)Type.REVERT, new[] { synced.Explorer("drill.txt") });

                var registry = kernel.Get<RegistryPersistence>();
                // The local data file of drill.txt; after the revert it must hold the server's
                // original content, which SignInAndSync made the name itself.
                var drill = DataPathUtils.GetDataFilePath(registry.LoadByFilePath(Path.Combine(synced.Root, "drill.txt")));
                Until(() =>
                {
                    kernel.Get<UploadService>().DoWork();
                    kernel.Get<FileTransferService>().DoWork();
                    return kernel.ServerContent(synced.UserId, synced.DocumentIds[0]) == "local change" && File.ReadAllText(drill) == "drill.txt";
                });
                // The server copy of drill.txt is still the original, so the revert did not upload
                // the local change.
                Assert.Equal("drill.txt", kernel.ServerContent(synced.UserId, synced.DocumentIds[1]));
            }
            finally
            {
                // Restores the configured default for the later tests that share the kernel.
                settings.AutoUploadChanges = true;
            }
        }

        [Fact]
        public void ContextMenuOffersTheActionsOfASyncedDocumentAndOfACollectionFolder()
        {
            var synced = SignInAndSync("a.txt");
            var shell = kernel.Get<ShellCommunicationService>();
            var document = synced.Explorer("a.txt");
            var collection = synced.Explorer();

            var documentActions = shell.GetAvailableContextMenuActions(new[] { document }).ToList();
            var collectionActions = shell.GetAvailableContextMenuActions(new[] { collection }).ToList();

            // A synced document that is neither locked nor changed is offered exactly these
            // actions in this order.
            Assert.Equal(new[] { Type.OPEN, Type.WEBAPP, Type.LOCK, Type.LOCK_AND_OPEN, Type.REPAIR, Type.LINK, Type.ADD_TO_COLLECTION, Type.REMOVE_FROM_COLLECTION, Type.DELETE, Type.SETTINGS, Type.SEARCH },
                documentActions.Select(a => (Type)a.Type).ToArray());
            // Each action carries the selection it was asked for, so performing it acts on the
            // same paths.
            Assert.All(documentActions, a => Assert.Equal(new[] { document }, a.Paths));
            // The collection folder is offered UNSYNC_COLLECTION and its own shorter list instead
            // of the document actions.
            Assert.Equal(new[] { Type.UNSYNC_COLLECTION, Type.REPAIR, Type.LINK, Type.DELETE, Type.SETTINGS, Type.SEARCH },
                collectionActions.Select(a => (Type)a.Type).ToArray());
        }

        [Fact]
        public void LockAndUnlockFromTheContextMenuReachTheServer()
        {
            var synced = SignInAndSync("a.txt");
            var shell = kernel.Get<ShellCommunicationService>();
            var documents = kernel.Get<IDocumentRestClient>();
            var balloons = new List<string>();
            // Collects info balloons; one is expected for the lock and one for the unlock.
            Notifications.ShowInfoBalloonTip = message => { lock (balloons) balloons.Add(message); };
            try
            {
                shell.PerformContextMenuAction((int)Type.LOCK, new[] { synced.Explorer("a.txt") });
                // Waits for both the server's lock holder and the balloon, then checks that the
                // local registry status also carries the LOCKED flag.
                Until(() => documents.GetDocumentMetadata(synced.UserId, synced.DocumentIds[0]).LockedBy == synced.UserId && balloons.Count == 1);
                Assert.True(kernel.Get<RegistryPersistence>().LoadByFilePath(Path.Combine(synced.Root, "a.txt")).Status.HasFlag(RegistryStatus.LOCKED));

                // Unlocking clears the server holder and the local flag, and shows a second
                // balloon.
                shell.PerformContextMenuAction((int)Type.UNLOCK, new[] { synced.Explorer("a.txt") });
                Until(() => documents.GetDocumentMetadata(synced.UserId, synced.DocumentIds[0]).LockedBy == null && balloons.Count == 2);
                Assert.False(kernel.Get<RegistryPersistence>().LoadByFilePath(Path.Combine(synced.Root, "a.txt")).Status.HasFlag(RegistryStatus.LOCKED));
            }
            finally
            {
                Notifications.ShowInfoBalloonTip = null;
            }
        }

        [Fact]
        public void OpenInWebAppOpensTheDocumentInTheWebAppOfItsTenant()
        {
            var synced = SignInAndSync("a.txt");
            // The WEBAPP action builds its URL from the user's tenant id and the document id.
            var tenantId = kernel.Get<UserPersistence>().LoadUser(synced.UserId).TenantId;
            var url = TestKernel.BackendUri + "/app/?tenantId=" + tenantId + "&documentId=" + synced.DocumentIds[0];

            // The code hands the URL to Process.Start. Mono opens no browser: it runs the URL as a
            // program found on the PATH, so a stand-in "browser" is put exactly there.
            var bin = Path.Combine(kernel.DataRoot, "browser");
            // Appended under bin, the URL becomes a file path; "://" is turned into ":/" because a
            // path has no empty segment, so the file sits where the PATH lookup of the URL finds
            // it.
            var browser = bin + "/" + url.Replace("://", ":/");
            var opened = Path.Combine(bin, "opened");
            Directory.CreateDirectory(Path.GetDirectoryName(browser));
            // The script only creates the marker file, so the marker's existence shows the URL was
            // opened.
            File.WriteAllText(browser, "#!/bin/sh\ntouch '" + opened + "'\n");
            // chmod makes the script executable, and WaitForExit makes sure that is done before
            // the action runs.
            Process.Start("chmod", "+x '" + browser + "'").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // bin goes first so it is searched before the other PATH folders; the original PATH is
            // restored in finally.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                kernel.Get<ShellCommunicationService>().PerformContextMenuAction((int)Type.WEBAPP, new[] { synced.Explorer("a.txt") });
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            // The open may happen after the call returns, so the marker is awaited.
            Until(() => File.Exists(opened));
        }

        [Fact]
        public void UnknownActionTypeIsRefused()
        {
            var synced = SignInAndSync("a.txt");
            // One past the largest defined action value, so it names no action.
            var unknown = Enum.GetValues(typeof(Type)).Cast<int>().Max() + 1;
            var entry = kernel.Get<RegistryPersistence>().LoadByFilePath(Path.Combine(synced.Root, "a.txt"));
            // Any balloon, info or error, fails the test: an unknown action must show nothing.
            Notifications.ShowInfoBalloonTip = message => Assert.True(false, message);
            Notifications.ShowErrorBalloonTip = message => Assert.True(false, message);
            try
            {
                kernel.Get<ShellCommunicationService>().PerformContextMenuAction(unknown, new[] { synced.Explorer("a.txt") });
            }
            finally
            {
                Notifications.ShowInfoBalloonTip = null;
                Notifications.ShowErrorBalloonTip = null;
            }

            var after = kernel.Get<RegistryPersistence>().LoadByFilePath(Path.Combine(synced.Root, "a.txt"));
            // An unchanged status and change type show the refused action touched nothing.
            Assert.Equal(entry.Status, after.Status);
            Assert.Equal(entry.ChangeType, after.ChangeType);
        }

        /// <summary>
        /// A new user signed in with the collection "Coll" holding the named documents on the server,
        /// chosen for sync as the settings' sync tab does and synced by SyncService's components and
        /// the file transfers until every document is there with a synced overlay.
        /// </summary>
        private Synced SignInAndSync(params string[] names)
        {
            var user = kernel.SignInNewUser(Password);
            var collectionId = kernel.Get<ICollectionsRestClient>().CreateCollection(user.Id, "Coll").Id;
            var synced = new Synced { UserId = user.Id };
            foreach (var name in names)
            {
                // Each document's content is its own name, which later checks compare against; ids
                // are kept in the order of the names.
                synced.DocumentIds.Add(kernel.UploadToServer(user.Id, name, name, collectionId));
            }
            kernel.Get<SyncResource>().SyncCollections(user, new[] { collectionId });

            var registry = kernel.Get<RegistryPersistence>();
            // Unlike SettingsTests' pass, DeleteUserService is not run here, and the file
            // transfers run as one of the components.
            var components = new IServiceComponent[]
            {
                kernel.Get<TimelineSyncService>(), kernel.Get<UploadService>(), kernel.Get<InitialSyncService>(),
                kernel.Get<TimelineDispatcherService>(), kernel.Get<FileTransferService>()
            };
            Until(() =>
            {
                foreach (var component in components)
                {
                    component.DoWork();
                }
                // Root is read again on each look and kept for the returned record.
                synced.Root = registry.LoadCollectionById(collectionId).FilePath;
                // The null-conditional makes a missing entry count as not synced yet.
                return names.All(n => registry.LoadByFilePath(Path.Combine(synced.Root, n))?.IconOverlayStatus == IconStatus.SYNCED);
            });
            return synced;
        }

        private void WriteThroughTheDrive(Synced synced, params string[] names)
        {
            // A new drive over the current sync and data folders for each call.
            var drive = kernel.Get<FileSystemFactory>().Create("TorneTor", DataPathUtils.SyncBaseDir, DataPathUtils.DataDir, new NullLogger());
            foreach (var name in names)
            {
                var path = Path.Combine(synced.Root, name);
                var info = new MockDokanFileInfo { ProcessId = Process.GetCurrentProcess().Id };
                // Truncate rewrites an existing synced file; every named file gets the same
                // content, "local change", which the upload test then looks for on the server.
                Assert.Equal(DokanResult.Success, drive.CreateFile(path, FileAccess.GenericWrite, FileShare.None, FileMode.Truncate, FileOptions.None, FileAttributes.Normal, info));
                Assert.Equal(DokanResult.Success, drive.WriteFile(path, Encoding.UTF8.GetBytes("local change"), out _, 0, info));
                drive.Cleanup(path, info);
                drive.CloseFile(path, info);
            }
        }

        /// <summary>
        /// What SignInAndSync returns: the user, the collection's folder in the sync folder and the
        /// document ids in the order of the names given.
        /// </summary>
        private class Synced
        {
            public string UserId;
            public string Root;
            public readonly List<string> DocumentIds = new List<string>();

            /// <summary>
            /// The path Explorer names: in the mounted sync folder.
            /// </summary>
            public string Explorer(params string[] names)
            {
                // Joins Root with the names, so with no names it gives the collection folder
                // itself, then maps that path into the mounted folder.
                return DataPathUtils.GetVfsPath(Path.Combine(new[] { Root }.Concat(names).ToArray()));
            }
        }
    }
}
