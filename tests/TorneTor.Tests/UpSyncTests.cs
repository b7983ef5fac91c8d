/*
 * Integration tests that act on the virtual drive the way an application or Explorer would,
 * through CreateFile, WriteFile, MoveFile, DeleteFile, Cleanup and CloseFile, and then check the
 * local registry and the backend. After each action they run the sync components and the transfer
 * service by hand and poll until the expected state shows up. Every test first calls
 * SignInWithCollection, which sets the shared user field that Server, ContextMenu, Search and the
 * REST helpers read, so it must come first. The static notification hooks are replaced while a
 * test runs and reset in Dispose, along with the free-space threshold.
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
using TorneTor.Common.Config;
using TorneTor.Communication.Shell;
using TorneTor.CommunicationService.Model;
using TorneTor.FileSystem;
using TorneTor.Localization;
using TorneTor.Model.Document;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.Link;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.User;
using TorneTor.Rest.Exceptions;
using TorneTor.Service;
using TorneTor.Service.Cleanup;
using TorneTor.Service.Download;
using TorneTor.Service.Sync;
using TorneTor.Service.Transfer;
using TorneTor.Service.Upload;
using TorneTor.Utils;
using Xunit;
using static TorneTor.Tests.TestKernel;
using FileAccess = DokanNet.FileAccess;
using FileTransferDirection = TorneTor.Persistence.FileTransfer.FileTransferDirection;

namespace TorneTor.Tests
{
    /// <summary>
    /// Changes made on the drive (TorneTorFileSystem as Dokan calls it) going up through SyncService's components
    /// and the FileTransferService; context menu document actions, search, share links.
    /// </summary>
    public class UpSyncTests : IClassFixture<TestKernel>, IDisposable
    {
        /// <summary>
        /// Shared class fixture, so anything set on it, such as the settings threshold, carries
        /// over into later tests in this class unless it is reset.
        /// </summary>
        private readonly TestKernel kernel;
        /// <summary>
        /// Virtual file system under test, rooted at the sync base dir and backed by the data dir;
        /// the NullLogger discards its logging.
        /// </summary>
        private readonly TorneTorFileSystem drive;
        private readonly IServiceComponent[] syncComponents;
        private readonly FileTransferService transfers;
        private readonly IDocumentRestClient documents;
        /// <summary>
        /// Filled by the info-balloon hook under a lock on the list; tests then read its count and
        /// contents.
        /// </summary>
        private readonly List<string> balloons = new List<string>();
        /// <summary>
        /// Set by SignInWithCollection and read by every helper that calls the server.
        /// </summary>
        private UserData user;

        public UpSyncTests(TestKernel kernel)
        {
            this.kernel = kernel;
            // The drive is called directly rather than mounted, so each test sends the file system
            // calls itself.
            drive = kernel.Get<FileSystemFactory>().Create("TorneTor", DataPathUtils.SyncBaseDir, DataPathUtils.DataDir, new NullLogger());
            // SyncService's components in its order.
            syncComponents = new IServiceComponent[] { kernel.Get<DeleteUserService>(), kernel.Get<TimelineSyncService>(), kernel.Get<UploadService>(), kernel.Get<InitialSyncService>(), kernel.Get<TimelineDispatcherService>() };
            transfers = kernel.Get<FileTransferService>();
            documents = kernel.Get<IDocumentRestClient>();
            // Info balloons are captured here instead of being shown; the lock guards the shared
            // list.
            Notifications.ShowInfoBalloonTip = message => { lock (balloons) balloons.Add(message); };
        }

        public void Dispose()
        {
            // Static hooks outlive the test, so they are cleared to keep one test's capture out of
            // the next.
            Notifications.ShowInfoBalloonTip = null;
            Notifications.ShowNotificationWindow = null;
            // Undoes the int.MaxValue threshold set by the disk-space test; if it were left in
            // place, downloads would be blocked in later tests on the shared fixture.
            kernel.Get<SettingsResource>().MinimalSpaceLeftOnDeviceThresholdInMB = Constants.GetSpaceToLeaveFreeMinimalThresholdInMB;
        }

        [Fact]
        public void NewChangedRenamedAndDeletedFilesReachTheServer()
        {
            var collection = SignInWithCollection();
            var path = Child(collection, "a.txt");
            // BackendId is the server document id, used afterwards for metadata and content
            // lookups.
            var id = Upload(path, "one").BackendId;
            Assert.Equal("one", ServerContent(id));

            Write(path, "two!", FileMode.Truncate);
            // The first upload is version 1, so version 2 marks the overwrite; waiting for
            // Uploaded as well ensures the local entry has no pending change before the rename.
            SyncUntil(() => Server(id).Version == 2 && Uploaded(path) != null);
            Assert.Equal("two!", ServerContent(id));

            var renamed = Child(collection, "b.txt");
            Assert.Equal(DokanResult.Success, drive.MoveFile(path, renamed, false, Info()));
            SyncUntil(() => Server(id).Filename == "b.txt");

            var info = Info();
            // Delete follows the Dokan sequence: open with delete access, DeleteFile only answers
            // whether deletion is allowed, and Cleanup with DeletePending set performs it.
            drive.CreateFile(renamed, FileAccess.Delete, FileShare.Delete, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
            Assert.Equal(DokanResult.Success, drive.DeleteFile(renamed, info));
            info.DeletePending = true;
            drive.Cleanup(renamed, info);
            SyncUntil(() => Entry(renamed) == null);
            // Once the document is deleted on the server, the metadata lookup throws instead of
            // returning.
            Assert.Throws<NotFoundException>(() => Server(id));
        }

        [Fact]
        public void ChangesRefusedForAnArchivedCollectionAreTurnedBackOrMarked()
        {
            var collection = SignInWithCollection();
            var path = Child(collection, "a.txt");
            var changed = Child(collection, "c.txt");
            var id = Upload(path, "one").BackendId;
            var changedId = Upload(changed, "one").BackendId;
            var shown = new List<string>();
            // Records only the window titles, so the assertion below counts notification windows.
            Notifications.ShowNotificationWindow = (title, message) => shown.Add(title);

            var renamed = Child(collection, "b.txt");
            drive.MoveFile(path, renamed, false, Info());
            Write(changed, "two", FileMode.Truncate);
            // Archived once both are due: the next pass sends them before the client learns of it.
            Until(() => !new[] { Entry(renamed).Id, Entry(changed).Id }.Except(Due(Constants.SyncDelay)).Any());
            // Backend test endpoint that archives the collection out of band, without the client
            // being told.
            BackendServer.Call("POST", $"/test/collections/{collection.BackendId}/archive");
            RunSyncPass();
            // Waits for the refused upload to end, so the status checks below see its outcome.
            Until(() => !transfers.IsTransfering(Entry(changed).EntityId, FileTransferDirection.UP));

            // The rename is turned back; the refused upload is marked and not tried again.
            Assert.Null(Entry(renamed));
            Assert.True(Entry(path).Status.HasFlag(RegistryStatus.ARCHIVED));
            Assert.Equal("a.txt", Server(id).Filename);
            Assert.Equal(new[] { Messages.DocumentArchivedTitle }, shown);
            Assert.True(Entry(changed).Status.HasFlag(RegistryStatus.ERROR));
            // Even with a zero delay the entry is not listed as due, so the failed upload is not
            // queued again.
            Assert.DoesNotContain(Entry(changed).Id, Due(TimeSpan.Zero));
            // Server still holds version 1, so the refused content never landed.
            Assert.Equal(1L, Server(changedId).Version);
        }

        [Fact]
        public void FolderMoveRefusedToAGuestIsTurnedBack()
        {
            var collection = SignInWithCollection();
            var folders = kernel.Get<IFoldersRestClient>();
            // A null parent creates the folder at the top level of the collection; Sub goes under
            // Left.
            var leftId = folders.CreateFolder(user.Id, "Left", collection.BackendId, null).Id;
            folders.CreateFolder(user.Id, "Right", collection.BackendId, null);
            var subId = folders.CreateFolder(user.Id, "Sub", collection.BackendId, leftId).Id;
            var sub = Path.Combine(Child(collection, "Left"), "Sub");
            SyncUntil(() => Entry(sub) != null && Entry(Child(collection, "Right")) != null);

            // Demotes the user on the server after the tree is synced, so only the move is
            // refused.
            BackendServer.Call("PUT", $"/test/users/{user.Id}", new { role = "guest" });
            var moved = Path.Combine(Child(collection, "Right"), "Sub");
            // IsDirectory marks this as a folder move; a plain Info() would describe a file.
            Assert.Equal(DokanResult.Success, drive.MoveFile(sub, moved, false, new MockDokanFileInfo { IsDirectory = true, ProcessId = Process.GetCurrentProcess().Id }));
            SyncUntil(() => Entry(moved) == null);

            // Locally the folder is back under Left, and on the server its parent never changed.
            Assert.Equal(Entry(Child(collection, "Left")).Id, Entry(sub).ParentId);
            Assert.Equal(leftId, kernel.Get<IFolderRestClient>().GetFolder(user.Id, subId).Parent);
        }

        [Fact]
        public void LockAndUnlockFromTheContextMenuReachTheServer()
        {
            var path = Child(SignInWithCollection(), "a.txt");
            var id = Upload(path, "one").BackendId;

            ContextMenu(ContextMenuActionType.LOCK_DOCUMENT, path);
            // Each context menu action ends with one success balloon, so the count shows which
            // action has finished.
            Until(() => balloons.Count == 1);
            Assert.Equal(user.Id, Server(id).LockedBy);
            Assert.True(Entry(path).Status.HasFlag(RegistryStatus.DOCUMENT_LOCKED));

            ContextMenu(ContextMenuActionType.UNLOCK_DOCUMENT, path);
            Until(() => balloons.Count == 2);
            Assert.Null(Server(id).LockedBy);
            Assert.False(Entry(path).Status.HasFlag(RegistryStatus.DOCUMENT_LOCKED));
            // Both messages are format strings filled with the file name, in the order the actions
            // ran.
            Assert.Equal(new[] { Messages.DocumentLockedSuccessfully, Messages.DocumentUnlockedSuccessfully }.Select(m => string.Format(m, "a.txt")), balloons);
        }

        [Fact]
        public void ChangeOnBothSidesIsHeldBackBesideTheServerVersionUntilConfirmed()
        {
            var (path, id) = Conflict();

            // The local change stays local while the server's version waits beside it.
            RunSyncPass();
            // One pass does not upload the local edit; the server stays at version 2.
            Assert.Equal(2L, Server(id).Version);
            // The version file holds the server's "server" content, next to the drive file that
            // keeps "local".
            Assert.Equal("server", File.ReadAllText(DataPathUtils.GetDataFilePath(VersionFile(id))));
            Assert.Equal("local", File.ReadAllText(DataPathUtils.GetDataFilePath(Entry(path))));

            // Confirming sends the local content as version 3 and removes the version file.
            ContextMenu(ContextMenuActionType.CONFIRM_CHANGE, path);
            SyncUntil(() => Server(id).Version == 3);
            Assert.Equal("local", ServerContent(id));
            Assert.Null(VersionFile(id));
        }

        [Fact]
        public void ServerRenameOfALocallyChangedDocumentIsHeldBackBesideIt()
        {
            var path = Child(SignInWithCollection(), "a.txt");
            var id = Upload(path, "one").BackendId;
            Write(path, "local", FileMode.Truncate);
            documents.RenameDocument(user.Id, id, "b.txt");

            // The timeline part of a pass, before the change is due for upload.
            kernel.Get<TimelineSyncService>().DoWork();
            kernel.Get<TimelineDispatcherService>().DoWork();

            // Only transfers run between checks, until the version file is registered and its data
            // file has been downloaded.
            Until(() => VersionFile(id) is RegistryEntry v && File.Exists(DataPathUtils.GetDataFilePath(v)), transfers.DoWork);
            // The held-back copy has the server's pre-edit content "one", while the drive file
            // keeps "local".
            Assert.Equal("one", File.ReadAllText(DataPathUtils.GetDataFilePath(VersionFile(id))));
            Assert.Equal("local", File.ReadAllText(DataPathUtils.GetDataFilePath(Entry(path))));
        }

        [Fact]
        public void RevertRestoresTheServerVersion()
        {
            var (path, id) = Conflict();

            // Reverting drops the local edit and takes the server's version 2 into the drive file.
            ContextMenu(ContextMenuActionType.REVERT_CHANGES, path);
            SyncUntil(() => VersionFile(id) == null && Entry(path).ChangeType == RegistryChangeType.NONE);

            Assert.Equal("server", File.ReadAllText(DataPathUtils.GetDataFilePath(Entry(path))));
            Assert.Equal(2L, Entry(path).Version);
            Assert.Equal(2L, Server(id).Version);
        }

        [Fact]
        public void DeletingAVersionFileOnTheDriveIsRefused()
        {
            var (_, id) = Conflict();
            var versionFile = VersionFile(id).FilePath;
            var refusals = new List<string>();
            // Captures error balloons; Dispose does not reset this hook, so the finally block does
            // it.
            Notifications.ShowErrorBalloonTip = refusals.Add;
            try
            {
                // Explorer opens for delete and asks; after a refusal no delete is pending at the close.
                var info = Info();
                Assert.Equal(DokanResult.Success, drive.CreateFile(versionFile, FileAccess.Delete, FileShare.Delete, FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
                // The refusal comes at DeleteFile, after the delete-access open has succeeded.
                Assert.Equal(NtStatus.AccessDenied, drive.DeleteFile(versionFile, info));
                // DeletePending is left unset, so this Cleanup removes nothing.
                drive.Cleanup(versionFile, info);
                drive.CloseFile(versionFile, info);
            }
            finally
            {
                Notifications.ShowErrorBalloonTip = null;
            }

            Assert.Equal(new[] { Messages.AccessDeniedDeleteVersionFile }, refusals);
            // The version file remains at the same path.
            Assert.Equal(versionFile, VersionFile(id).FilePath);
        }

        [Fact]
        public void ConflictRowsOfOlderClientsRevertLocalChangesButNotRenames()
        {
            var collection = SignInWithCollection();
            var changed = Child(collection, "a.txt");
            var renamed = Child(collection, "c.txt");
            Upload(changed, "one");
            Upload(Child(collection, "b.txt"), "one");
            Write(changed, "local", FileMode.Truncate);
            Assert.Equal(DokanResult.Success, drive.MoveFile(Child(collection, "b.txt"), renamed, false, Info()));
            // CONFLICT rows as older clients left them: beside the document, with its BackendId and ParentId.
            foreach (var path in new[] { changed, renamed })
            {
                var row = Entry(path).Clone();
                // Clearing both ids makes StoreRegistry save a new row instead of overwriting the
                // document's entry.
                row.Id = row.EntityId = null;
                row.FileType = RegistryType.CONFLICT;
                // The row gets a "conflict " prefix on the file name and moves under the
                // collection's path.
                row.SetFileNameAndPath(collection.FilePath, "conflict " + row.FileName);
                Registry.StoreRegistry(row);
            }

            // The resolver treats these rows as leftovers: the content edit is reverted to the
            // server's "one", while the rename keeps its RENAMED flag.
            kernel.Get<PseudoConflictResolverService>().DoWork();
            Until(() => Entry(changed).ChangeType == RegistryChangeType.NONE && File.ReadAllText(DataPathUtils.GetDataFilePath(Entry(changed))) == "one", transfers.DoWork);
            Assert.True(Entry(renamed).ChangeType.HasFlag(RegistryChangeType.RENAMED));
        }

        [Fact]
        public void SearchFindsLocalAndServerDocumentsSortedAndPaged()
        {
            var collection = SignInWithCollection();
            foreach (var name in new[] { "B-report.txt", "a-report.txt", "c-report.txt", "other.txt" })
            {
                Upload(Child(collection, name), name);
            }
            var search = kernel.Get<SearchResource>();

            // A null collection searches locally. Matches sort case-insensitively A to Z as a-,
            // B-, c-report; other.txt does not match. Page 1 of size 1 gives B-report.txt, and
            // Hits still counts all 3.
            var local = search.Search(user.Id, "report", null, 1, 1, DocumentSearchOrder.A_TO_Z);
            Assert.Equal(new[] { "B-report.txt" }, local.Documents.Select(d => d.Filename));
            Assert.Equal(3, local.Hits);

            // With the collection given and the trailing true, Z to A page 0 of size 2 gives
            // c-report.txt and B-report.txt out of 3 hits.
            var server = search.Search(user.Id, "report", collection, 0, 2, DocumentSearchOrder.Z_TO_A, true);
            Assert.Equal(new[] { "c-report.txt", "B-report.txt" }, server.Documents.Select(d => d.Filename));
            Assert.Equal(3, server.Hits);
            // Each server result carries its drive path; the comparison ignores case.
            Assert.Equal(DataPathUtils.GetVfsPath(Child(collection, "c-report.txt")), server.Documents[0].Paths.Value.Single(), StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void ShareLinkIsCreatedChangedAndDeleted()
        {
            var collection = SignInWithCollection();
            var links = kernel.Get<LinkResource>();

            var link = links.CreateCollectionLink(user.Id, collection.BackendId, new LinkAccessControl { ViewOnly = true });
            // Creating a link marks the collection's registry entry SHARED at once, without a sync
            // pass.
            Assert.True(Entry(collection.FilePath).Status.HasFlag(RegistryStatus.SHARED));

            links.UpdateLink(user.Id, link.Id, new LinkAccessControl { Password = "Pass-1234", ViewOnly = true });
            Assert.Equal("Pass-1234", links.GetLinkForCollection(user.Id, collection.BackendId).AccessControl.Password);

            links.DeleteCollectionLink(user.Id, link.Id, collection.BackendId);
            Assert.Null(links.GetLinkForCollection(user.Id, collection.BackendId));
            // Deleting the link clears the SHARED flag again.
            Assert.False(Entry(collection.FilePath).Status.HasFlag(RegistryStatus.SHARED));
        }

        [Fact]
        public void DownloadsWaitWhileTheDiskIsBelowTheFreeSpaceThreshold()
        {
            var path = Child(SignInWithCollection(), "a.txt");
            var entityId = Upload(path, "one").EntityId;
            // More space to leave free than any disk has.
            kernel.Get<SettingsResource>().MinimalSpaceLeftOnDeviceThresholdInMB = int.MaxValue;
            // QueueDownload returns a task; with the threshold this high it ends faulted rather
            // than with a path.
            var refused = transfers.QueueDownload(entityId);
            SyncUntil(() => refused.IsCompleted);
            Assert.True(refused.IsFaulted);
            Assert.True(transfers.IsTransferBlockedDueToDiskSpaceLimitation(user.Id));
            Assert.Contains(Messages.NotEnoughDiskSpaceLeftOnDevice, balloons);
            // Another pass while still blocked leaves the entity reported as transferring down.
            RunSyncPass();
            Assert.True(transfers.IsTransfering(entityId, FileTransferDirection.DOWN));

            kernel.Get<SettingsResource>().MinimalSpaceLeftOnDeviceThresholdInMB = Constants.GetSpaceToLeaveFreeMinimalThresholdInMB;
            // With the normal threshold restored, a new request completes with the data file path.
            var download = transfers.QueueDownload(entityId);
            SyncUntil(() => download.IsCompleted);
            Assert.Equal(DataPathUtils.GetDataFilePath(Entry(path)), download.Result);
            Assert.False(transfers.IsTransferBlockedDueToDiskSpaceLimitation(user.Id));
        }

        // Changed on the server (v2 "server") and on the drive ("local"), synced until the v2 is fetched.
        private (string, string) Conflict()
        {
            var path = Child(SignInWithCollection(), "a.txt");
            var id = Upload(path, "one").BackendId;
            // A GUID file name in the fixture's data root keeps this source file apart from the
            // drive's own files.
            var serverFile = Path.Combine(kernel.DataRoot, Guid.NewGuid().ToString());
            File.WriteAllText(serverFile, "server");
            // Makes server version 2 before the local edit, so both sides have changed since
            // version 1.
            documents.UploadNewVersion(user.Id, id, "a.txt", serverFile, CancellationToken.None);
            Write(path, "local", FileMode.Truncate);
            // Done once the version file is registered and no transfer task remains for it,
            // meaning its download has finished.
            SyncUntil(() => VersionFile(id) != null && transfers.GetExistingTaskForEntity(VersionFile(id).EntityId) == null);
            return (path, id);
        }

        // A new user signed in, with a new server collection chosen for sync as the settings window does.
        private RegistryEntry SignInWithCollection()
        {
            // A fresh user per test keeps each test's server documents apart.
            user = kernel.SignInNewUser("Secret-1");
            var id = kernel.Get<ICollectionsRestClient>().CreateCollection(user.Id, "Coll").Id;
            kernel.Get<SyncResource>().SyncCollections(user, new[] { id });
            // Returns the collection's registry entry once a sync pass has created it locally.
            return SyncUntil(() => Registry.LoadCollectionById(id));
        }

        private RegistryPersistence Registry => kernel.Get<RegistryPersistence>();

        /// <summary>
        /// The shell takes the action as an int and the drive path converted to its VFS form.
        /// </summary>
        private void ContextMenu(ContextMenuActionType action, string path) => kernel.Get<ShellCommunicationService>().PerformContextMenuAction((int)action, new[] { DataPathUtils.GetVfsPath(path) });

        private RegistryEntry Upload(string path, string content)
        {
            // CreateNew fails on an existing file, which the success assertion in Write would
            // catch.
            Write(path, content, FileMode.CreateNew);
            // Returns the entry once Uploaded stops returning null.
            return SyncUntil(() => Uploaded(path));
        }

        // Open, write, close: as an application writes through the drive.
        private void Write(string path, string content, FileMode mode)
        {
            var info = Info();
            // The mode decides between new-file and overwrite; FileMode.Truncate empties an
            // existing file before the write.
            Assert.Equal(DokanResult.Success, drive.CreateFile(path, FileAccess.GenericWrite, FileShare.Read, mode, FileOptions.None, FileAttributes.Normal, info));
            // Writes from offset 0; Cleanup and Close follow as they would after an application's
            // write.
            Assert.Equal(DokanResult.Success, drive.WriteFile(path, Encoding.UTF8.GetBytes(content), out _, 0, info));
            drive.Cleanup(path, info);
            drive.CloseFile(path, info);
        }

        /// <summary>
        /// Carries this process's id as the caller of each drive call.
        /// </summary>
        private static MockDokanFileInfo Info() => new MockDokanFileInfo { ProcessId = Process.GetCurrentProcess().Id };

        /// <summary>
        /// Runs the components in the order of syncComponents and then the transfer queue, so an
        /// upload queued in this pass can start in the same pass.
        /// </summary>
        private void RunSyncPass()
        {
            foreach (var component in syncComponents)
            {
                component.DoWork();
            }
            transfers.DoWork();
        }

        /// <summary>
        /// Passes RunSyncPass to Until as the step between checks, and returns the condition's
        /// value.
        /// </summary>
        private T SyncUntil<T>(Func<T> result) => Until(result, RunSyncPass);

        /// <summary>
        /// Non-null only when the entry has a BackendId, no pending change type and no upload
        /// running; any other state returns null so polling continues.
        /// </summary>
        private RegistryEntry Uploaded(string path)
        {
            var e = Entry(path);
            return e?.BackendId != null && e.ChangeType == RegistryChangeType.NONE && !transfers.IsTransfering(e.EntityId, FileTransferDirection.UP) ? e : null;
        }

        /// <summary>
        /// Registry ids of entries whose change is older than the given delay.
        /// </summary>
        private List<string> Due(TimeSpan syncDelay) => Registry.LoadEntryIdsToSync(syncDelay, true);

        private RegistryEntry Entry(string path) => Registry.LoadByFilePath(path);

        /// <summary>
        /// First version file registered for the document, or null when there is none.
        /// </summary>
        private RegistryEntry VersionFile(string backendId) => Registry.LoadVersionFiles(backendId).FirstOrDefault();

        /// <summary>
        /// Joins with the platform separator: a parent path P and "a.txt" give P + separator +
        /// "a.txt".
        /// </summary>
        private string Child(RegistryEntry parent, string name) => parent.FilePath + Path.DirectorySeparatorChar + name;

        /// <summary>
        /// Throws NotFoundException for a document deleted on the server, as the first test
        /// expects.
        /// </summary>
        private DocumentFullMetadata Server(string id) => documents.GetDocumentMetadata<DocumentFullMetadata>(user.Id, id);

        private string ServerContent(string id) => kernel.ServerContent(user.Id, id);
    }
}
