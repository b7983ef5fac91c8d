/*
 * Applies changes made on the server through the REST clients to the local sync folder by running
 * SyncService's components and the file-transfer loop by hand, then checks the registry entries
 * and their data files. RunSync repeats RunPass, which runs every component once in loop order and
 * then pumps transfers until no queued transfer is idle or running. RunSync stops when no entry
 * waits for its initial sync or after five passes. Collections or folders are chosen through
 * SyncResource before syncing. Other tests run only the timeline fetch and dispatch, the
 * user-status components or the preview cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DesktopClient.Tray;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Timeline;
using TorneTor.Persistence.User;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.User;
using TorneTor.Service;
using TorneTor.Service.Cleanup;
using TorneTor.Service.Download;
using TorneTor.Service.Sync;
using TorneTor.Service.Transfer;
using TorneTor.Service.User;
using TorneTor.Service.Upload;
using TorneTor.Utils;
using Xunit;

namespace TorneTor.Tests
{
    /// <summary>
    /// Down-sync: server changes reach the sync folder (the registry the drive shows and the local
    /// data files) through the components of SyncService and the FileTransferService, run in the
    /// order of their loops.
    /// </summary>
    public class DownSyncTests : IClassFixture<TestKernel>
    {
        /// <summary>
        /// Every user these tests sign in gets this password.
        /// </summary>
        private const string Password = "Secret-1";

        /// <summary>
        /// The fixture is shared by all tests of the class, so each test signs in its own user.
        /// </summary>
        private readonly TestKernel kernel;

        public DownSyncTests(TestKernel kernel)
        {
            this.kernel = kernel;
        }

        [Fact]
        public void ServerChangesBecomeTheSameInTheSyncFolder()
        {
            var user = kernel.SignInNewUser(Password);
            var collectionId = kernel.Get<ICollectionsRestClient>().CreateCollection(user.Id, "Papers").Id;
            // The empty collection is chosen and synced first, so its local root exists before the
            // server changes are made.
            ChooseForSync(user, collectionId);
            RunSync();
            // Every local path checked below is joined onto this collection folder.
            var root = kernel.Get<RegistryPersistence>().LoadCollectionById(collectionId).FilePath;

            var folders = kernel.Get<IFoldersRestClient>();
            var folderId = folders.CreateFolder(user.Id, "Inbox", collectionId, null).Id;
            // The document is created inside a server folder, so the next sync must create both
            // the folder and the file.
            var documentId = kernel.UploadToServer(user.Id, "note.txt", "first", collectionId, folderId);
            RunSync();

            Assert.Equal("first", Content(Path.Combine(root, "Inbox", "note.txt")));

            // Three changes land before one sync: the document is renamed, its folder is renamed
            // and a new top-level folder appears. All three must be applied together.
            kernel.Get<IDocumentRestClient>().RenameDocument(user.Id, documentId, "memo.txt");
            kernel.Get<IFolderRestClient>().RenameFolder(user.Id, folderId, "Done");
            var otherId = folders.CreateFolder(user.Id, "Archive", collectionId, null).Id;
            RunSync();

            Assert.Equal("first", Content(Path.Combine(root, "Done", "memo.txt")));
            // No entry is left under the old folder name, and the renamed folder holds the renamed
            // document.
            Assert.Null(Entry(Path.Combine(root, "Inbox")));
            Assert.NotNull(Entry(Path.Combine(root, "Archive")));

            // Moves the document from Done (folderId) into Archive (otherId) within the same
            // collection.
            kernel.Get<IDocumentsRestClient>().MoveDocuments(user.Id, new[] { documentId }, collectionId, folderId, collectionId, otherId);
            RunSync();

            Assert.Null(Entry(Path.Combine(root, "Done", "memo.txt")));
            Assert.Equal("first", Content(Path.Combine(root, "Archive", "memo.txt")));

            kernel.Get<IDocumentRestClient>().DeleteDocument(user.Id, documentId);
            RunSync();

            // The server delete removes the document's entry.
            Assert.Null(Entry(Path.Combine(root, "Archive", "memo.txt")));
        }

        [Fact]
        public void FoldersSwappingNamesOnTheServerKeepTheirOwnDocuments()
        {
            var user = kernel.SignInNewUser(Password);
            var collectionId = kernel.Get<ICollectionsRestClient>().CreateCollection(user.Id, "Pairs").Id;
            ChooseForSync(user, collectionId);
            var folders = kernel.Get<IFoldersRestClient>();
            // Left and Right each hold one document of their own.
            var leftId = folders.CreateFolder(user.Id, "Left", collectionId, null).Id;
            var rightId = folders.CreateFolder(user.Id, "Right", collectionId, null).Id;
            kernel.UploadToServer(user.Id, "l.txt", "l", collectionId, leftId);
            kernel.UploadToServer(user.Id, "r.txt", "r", collectionId, rightId);
            RunSync();

            var folder = kernel.Get<IFolderRestClient>();
            // These three renames end with the two folders' names swapped, and all of them happen
            // before one sync.
            folder.RenameFolder(user.Id, leftId, "Middle");
            folder.RenameFolder(user.Id, rightId, "Left");
            folder.RenameFolder(user.Id, leftId, "Right");
            RunSync();

            // A rename onto the other's name is refused before anything is moved, and waits.
            var registry = kernel.Get<RegistryPersistence>();
            foreach (var (folderId, document) in new[] { (leftId, "l.txt"), (rightId, "r.txt") })
            {
                // Single requires exactly one entry per backend id; that entry's children are then
                // listed by registry id, so the check does not depend on names.
                Assert.Equal(new[] { document }, registry.LoadByParentId(registry.LoadByBackendId(folderId).Single().Id).Select(e => e.FileName));
            }

            // Until the clash is gone on the server.
            folder.RenameFolder(user.Id, leftId, "East");
            folder.RenameFolder(user.Id, rightId, "West");
            // With names that clash with nothing, the waiting renames go through.
            RunSync();

            var root = registry.LoadCollectionById(collectionId).FilePath;
            Assert.Equal("l", Content(Path.Combine(root, "East", "l.txt")));
            Assert.Equal("r", Content(Path.Combine(root, "West", "r.txt")));
        }

        [Fact]
        public void ChoosingACollectionSyncsItsContentAndUnchoosingRemovesTheLocalCopy()
        {
            var user = kernel.SignInNewUser(Password);
            var collectionId = kernel.Get<ICollectionsRestClient>().CreateCollection(user.Id, "Books").Id;
            var folders = kernel.Get<IFoldersRestClient>();
            // Chapter holds Part, which holds deep.txt, while top.txt sits at the collection root,
            // so the sync must reach several folder levels.
            var chapterId = folders.CreateFolder(user.Id, "Chapter", collectionId, null).Id;
            var partId = folders.CreateFolder(user.Id, "Part", collectionId, chapterId).Id;
            kernel.UploadToServer(user.Id, "top.txt", "t", collectionId, null);
            kernel.UploadToServer(user.Id, "deep.txt", "d", collectionId, partId);

            // The collection is chosen only after its content exists on the server.
            ChooseForSync(user, collectionId);
            RunSync();

            var registry = kernel.Get<RegistryPersistence>();
            var collection = registry.LoadCollectionById(collectionId);
            Assert.True(collection.Status.HasFlag(RegistryStatus.SYNCED));
            var root = collection.FilePath;
            Assert.Equal("t", Content(Path.Combine(root, "top.txt")));
            Assert.Equal("d", Content(Path.Combine(root, "Chapter", "Part", "deep.txt")));
            // The data file paths are taken while the entries exist, because unsyncing removes the
            // entries.
            var dataFiles = new[] { "top.txt", Path.Combine("Chapter", "Part", "deep.txt") }
                .Select(p => Entry(Path.Combine(root, p)).GetDataFilePath()).ToList();

            // There is no RunSync after unsyncing: the entries must be gone at once.
            kernel.Get<SyncResource>().UnsyncCollections(new[] { collectionId });

            Assert.False(registry.LoadCollectionById(collectionId).Status.HasFlag(RegistryStatus.SYNCED));
            Assert.Null(Entry(Path.Combine(root, "top.txt")));
            Assert.Null(Entry(Path.Combine(root, "Chapter")));
            // The data files go with the next run of the local cleanup.
            Assert.All(dataFiles, f => Assert.True(File.Exists(f)));
            kernel.Get<LocalCleanupService>().DoWork();
            Assert.All(dataFiles, f => Assert.False(File.Exists(f)));

            // Chosen again, the kept collection entry is synced again with its content.
            ChooseForSync(user, collectionId);
            RunSync();

            // The deepest document comes back after the resync, so the whole tree was restored.
            Assert.Equal("d", Content(Path.Combine(root, "Chapter", "Part", "deep.txt")));
        }

        [Fact]
        public void ChoosingAFolderSyncsItsContent()
        {
            var user = kernel.SignInNewUser(Password);
            var collectionId = kernel.Get<ICollectionsRestClient>().CreateCollection(user.Id, "Mixed").Id;
            var folderId = kernel.Get<IFoldersRestClient>().CreateFolder(user.Id, "Pick", collectionId, null).Id;
            // in.txt is inside the chosen folder, while out.txt sits at the collection top,
            // outside it.
            kernel.UploadToServer(user.Id, "in.txt", "i", collectionId, folderId);
            kernel.UploadToServer(user.Id, "out.txt", "o", collectionId, null);

            // Only the folder is chosen, not its collection.
            kernel.Get<SyncResource>().SyncFolders(user, new[] { folderId });
            RunSync();

            var folder = kernel.Get<RegistryPersistence>().LoadFolderById(folderId);
            Assert.Equal("i", Content(Path.Combine(folder.FilePath, "in.txt")));
            // out.txt would sit in the folder's parent, the collection folder. It has no entry
            // because only the folder was chosen.
            Assert.Null(Entry(Path.Combine(Path.GetDirectoryName(folder.FilePath), "out.txt")));

            // Unchosen, the folder keeps its entry without content; chosen again, the content is back.
            var syncResource = kernel.Get<SyncResource>();
            syncResource.UnsyncFolders(new[] { folderId });
            // The entries go at once, without a sync run.
            Assert.Null(Entry(Path.Combine(folder.FilePath, "in.txt")));
            syncResource.SyncFolders(user, new[] { folderId });
            RunSync();
            Assert.Equal("i", Content(Path.Combine(folder.FilePath, "in.txt")));
        }

        [Fact]
        public void UserTurnedGuestOnTheServerIsToldAndItsLocalDataRemoved()
        {
            var user = kernel.SignInNewUser(Password);
            var collectionId = kernel.Get<ICollectionsRestClient>().CreateCollection(user.Id, "Shared").Id;
            kernel.UploadToServer(user.Id, "a.txt", "a", collectionId, null);
            ChooseForSync(user, collectionId);
            RunSync();
            // The server's test routes switch on the tenant's unarchiving setting and set the
            // user's role to guest directly on the server.
            BackendServer.Call("PUT", "/test/tenants/" + user.TenantId, new { unarchiving = true });
            BackendServer.Call("PUT", "/test/users/" + user.Id, new { role = "guest" });
            var told = new List<string>();
            // Collects each notification header; the handler returns true.
            Notifications.OnUserNotification = (header, content) => { told.Add(header); return true; };
            try
            {
                // UserSyncService's components in their order.
                kernel.Get<UserStatusService>().DoWork();
                kernel.Get<UserSettingsService>().DoWork();
            }
            finally
            {
                Notifications.OnUserNotification = null;
            }

            // Exactly one notification must arrive, with the guest dialog header.
            Assert.Equal(new[] { Messages.GuestUserDialogHeader }, told);
            // The new role and the unarchiving setting were both stored locally for this user.
            Assert.Equal("guest", kernel.Get<UserPersistence>().LoadUser(user.Id).Role);
            Assert.True(kernel.Get<UserSettingsPersistence>().Get("unarchiving", user.Id));

            // A guest may not sync: DeleteUserService removes the account with its local data.
            var documents = DataPathUtils.GetDocumentFilePath(user.Id);
            // The documents folder exists before the run, so its absence afterwards is due to
            // DeleteUserService.
            Assert.True(Directory.Exists(documents));
            kernel.Get<DeleteUserService>().DoWork();

            Assert.Null(kernel.Get<UserPersistence>().LoadUser(user.Id));
            Assert.Null(kernel.Get<RegistryPersistence>().LoadTenantForUser(user.Id));
            Assert.False(Directory.Exists(documents));
        }

        [Fact]
        public void PreviewCacheOverItsLimitLosesTheLeastRecentlyUsedPreviews()
        {
            // The limit (maxPreviewCacheBytes) is 1 MB; 1.2 MB are cached. The cleanup frees the excess
            // plus half the limit, oldest access first.
            var folder = Path.Combine(DataPathUtils.GetPreviewDataPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var previews = Enumerable.Range(0, 3).Select(i => Path.Combine(folder, i + ".png")).ToList();
            for (var i = 0; i < previews.Count; i++)
            {
                using (var file = File.Create(previews[i]))
                {
                    // SetLength gives each file 400 KB without writing data, so the three files
                    // total 1.2 MB.
                    file.SetLength(400 * 1024);
                }
                // Access times are 3, 2 and 1 hours ago, so file 0 is the oldest and file 2 the
                // newest.
                File.SetLastAccessTime(previews[i], DateTime.Now.AddHours(i - 3));
            }

            kernel.Get<PreviewCleanupService>().DoWork();

            // About 0.2 MB of excess plus 0.5 MB must be freed, oldest first. File 0 frees 400 KB,
            // which is not enough; file 1 brings the total to 800 KB, which is enough. Only file 2
            // stays.
            Assert.Equal(new[] { false, false, true }, previews.Select(File.Exists));
        }

        [Fact]
        public void EventsMadeRedundantByLaterOnesInTheSameScrollAreSkipped()
        {
            var user = kernel.SignInNewUser(Password);
            var collectionId = kernel.Get<ICollectionsRestClient>().CreateCollection(user.Id, "Letters").Id;
            ChooseForSync(user, collectionId);
            // The document is uploaded after the collection is chosen but before the first sync.
            var documentId = kernel.UploadToServer(user.Id, "a.txt", "a", collectionId, null);
            RunSync();
            var root = kernel.Get<RegistryPersistence>().LoadCollectionById(collectionId).FilePath;
            var documents = kernel.Get<IDocumentRestClient>();

            // Only the newest rename is handled.
            documents.RenameDocument(user.Id, documentId, "b.txt");
            documents.RenameDocument(user.Id, documentId, "c.txt");
            // Both renames arrive in one fetch and are dispatched together, with no file transfers
            // run.
            FetchAndDispatch();

            // The document's events in order: the first rename is skipped and the second is
            // applied.
            Assert.Equal(new[] { "document-renamed:SKIPPED", "document-renamed:FINISHED" }, EventsOf(documentId));
            // Only the name follows the newest rename; the content is unchanged.
            Assert.Equal("a", Content(Path.Combine(root, "c.txt")));

            // A delete overrules the changes before it.
            documents.RenameDocument(user.Id, documentId, "d.txt");
            documents.DeleteDocument(user.Id, documentId);
            FetchAndDispatch();

            // The earlier round's events are no longer listed, leaving this pair: the rename
            // skipped and the delete applied.
            Assert.Equal(new[] { "document-renamed:SKIPPED", "document-deleted:FINISHED" }, EventsOf(documentId));
            Assert.Null(Entry(Path.Combine(root, "c.txt")));
            // Neither the last synced name nor the pending rename's name has an entry.
            Assert.Null(Entry(Path.Combine(root, "d.txt")));
        }

        // ---- helpers ----

        // As the sync tab applies a checked collection of a tenant not synced as a whole.
        private void ChooseForSync(UserData user, string collectionId)
        {
            // Chooses one collection id at a time.
            kernel.Get<SyncResource>().SyncCollections(user, new[] { collectionId });
        }

        // Passes of SyncService's components in their order, each followed by the file transfers, until
        // no entry waits for its initial sync (a pass goes one folder level deeper).
        private void RunSync()
        {
            var registry = kernel.Get<RegistryPersistence>();
            // The do-while always runs at least one pass. passes is incremented before the
            // comparison, so after the fifth pass 5 < 5 fails and the loop ends even if entries
            // still wait.
            var passes = 0;
            do
            {
                RunPass();
            }
            while (registry.LoadEntryIdsForInitialSync().Any() && ++passes < 5);
        }

        private void RunPass()
        {
            // The components run once each in this order, so the timeline is fetched before it is
            // dispatched and uploads run before initial sync.
            var components = new IServiceComponent[]
            {
                kernel.Get<DeleteUserService>(), kernel.Get<TimelineSyncService>(), kernel.Get<UploadService>(),
                kernel.Get<InitialSyncService>(), kernel.Get<TimelineDispatcherService>(), kernel.Get<DbHouseKeeper>(),
                kernel.Get<PreviewCleanupService>(), kernel.Get<PseudoConflictResolverService>()
            };
            foreach (var component in components)
            {
                component.DoWork();
            }
            var transfers = kernel.Get<FileTransferService>();
            var queue = kernel.Get<FileTransferPersistence>();
            // Transfers are pumped for up to 20 s. A timeout ends the loop without failing, which
            // leaves later assertions to fail.
            var until = DateTime.Now.AddSeconds(20);
            do
            {
                // Each round runs one transfer pass and pauses 50 ms before the queue is checked
                // again.
                transfers.DoWork();
                Thread.Sleep(50);
            }
            while ((queue.LoadTransfers(FileTransferStatus.IDLE).Any() || queue.LoadTransfers(FileTransferStatus.RUNNING).Any()) && DateTime.Now < until);
        }

        // The timeline part of a pass (the next fetch cleans the handled events up).
        private void FetchAndDispatch()
        {
            kernel.Get<TimelineSyncService>().DoWork();
            kernel.Get<TimelineDispatcherService>().DoWork();
        }

        // "type:STATUS" of the stored events of the document, oldest first.
        private List<string> EventsOf(string documentId)
        {
            // One "type:STATUS" string per event lets a test compare a whole history as a list.
            return kernel.Get<TimelinePersistence>().GetEventsWithDocumentId(documentId)
                .Select(e => e.Type + ":" + Status(e.Id)).ToList();
        }

        private TimelineEntryStatus Status(string eventId)
        {
            var timeline = kernel.Get<TimelinePersistence>();
            // Each status is tried in enum order, and the first one whose event list holds the id
            // is returned. First throws if the event is in none of them.
            return Enum.GetValues(typeof(TimelineEntryStatus)).Cast<TimelineEntryStatus>()
                .First(s => timeline.GetEventsWithStatus(s).Any(e => e.Id == eventId));
        }

        private RegistryEntry Entry(string path)
        {
            // Returns null when no entry has this path, which is what the absence checks rely on.
            return kernel.Get<RegistryPersistence>().LoadByFilePath(path);
        }

        // What the drive shows at the path: the entry's local data file.
        private string Content(string path)
        {
            var entry = Entry(path);
            // Fails with the path in the message instead of a null reference on the next line.
            Assert.True(entry != null, "nothing at " + path);
            // Reads the entry's data file directly, not through the drive.
            return File.ReadAllText(entry.GetDataFilePath());
        }
    }
}
