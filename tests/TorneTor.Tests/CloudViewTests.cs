/*
 * Drives the program's virtual-drive file system in cloud view through its IDokanOperations
 * members, using the open, read or write, cleanup and close sequence the driver uses, and checks
 * listings, downloads, uploads, renames, deletes and refusals against the server. Each test starts
 * with SignInWithCloudView, which signs in a fresh user in its own tenant, seeds a collection
 * holding one document, starts the transfer service and builds the file system. Dispose stops that
 * service after each test. Changes made on the drive reach the server only while RunUploadsUntil
 * runs the upload component by hand. Drive paths are built by Drive.Path as the separator, the
 * tenant and then the names.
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
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Service.Cleanup;
using TorneTor.Service.Transfer;
using TorneTor.Service.Upload;
using TorneTor.Utils;
using Xunit;
using static TorneTor.Tests.TestKernel;
using FileAccess = DokanNet.FileAccess;

namespace TorneTor.Tests
{
    /// <summary>
    /// The virtual drive in cloud view. The Dokan driver can't run here, so the tests call the
    /// IDokanOperations members of the file system the program builds as the driver would, with the
    /// program's transfer loop running and the upload component run as its loop does.
    /// </summary>
    public class CloudViewTests : IClassFixture<TestKernel>, IDisposable
    {
        /// <summary>
        /// Every user these tests sign in gets this password; SignInNewUser creates the backend
        /// login with it.
        /// </summary>
        private const string Password = "Secret-1";
        /// <summary>
        /// The one document SignInWithCloudView puts in each collection holds this text, and
        /// reading cloud.txt on the drive must return exactly these bytes.
        /// </summary>
        private const string CloudContent = "cloud content";

        /// <summary>
        /// The class fixture is shared, so one kernel, data folder and registry key serve all tests
        /// here; each test signs in its own user to keep them apart.
        /// </summary>
        private readonly TestKernel kernel;

        public CloudViewTests(TestKernel kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so this runs after every test and keeps the
        /// transfer loop started in SignInWithCloudView from running into the next one.
        /// </summary>
        public void Dispose()
        {
            kernel.Get<FileTransferService>().Stop();
        }

        [Fact]
        public void ListingShowsTheTenantItsCollectionsAndTheirDocumentsFromTheServer()
        {
            var drive = SignInWithCloudView();

            // The root lists tenants. Contains is used rather than Equal because the shared
            // fixture may also show tenants of users signed in by earlier tests.
            Assert.Contains(drive.Tenant, List(drive.Fs, Path.DirectorySeparatorChar.ToString()));
            Assert.Equal(new[] { "Coll" }, List(drive.Fs, drive.Path()));
            Assert.Equal(new[] { "cloud.txt" }, List(drive.Fs, drive.Path("Coll")));
        }

        [Fact]
        public void ListingAServerFolderShowsItsDocumentsAndSubfoldersAndReadsTheirContent()
        {
            var drive = SignInWithCloudView();
            var folders = kernel.Get<IFoldersRestClient>();
            // Cakes sits at the collection's top level (parent null) and Tarts inside it, which
            // gives a two-level tree to walk on the drive.
            var cakesId = folders.CreateFolder(drive.UserId, "Cakes", drive.CollectionId, null).Id;
            var tartsId = folders.CreateFolder(drive.UserId, "Tarts", drive.CollectionId, cakesId).Id;
            kernel.UploadToServer(drive.UserId, "lemon.txt", "lemon", drive.CollectionId, cakesId);
            kernel.UploadToServer(drive.UserId, "apple.txt", "apple", drive.CollectionId, cakesId);
            kernel.UploadToServer(drive.UserId, "plum.txt", "plum", drive.CollectionId, tartsId);

            Assert.Equal(new[] { "Coll" }, List(drive.Fs, drive.Path()));
            Assert.Equal(new[] { "Cakes", "cloud.txt" }, List(drive.Fs, drive.Path("Coll")));
            // Documents and subfolders come in one listing. List sorts them ignoring case, so
            // Tarts follows lemon.txt.
            Assert.Equal(new[] { "apple.txt", "lemon.txt", "Tarts" }, List(drive.Fs, drive.Path("Coll", "Cakes")));
            Assert.Equal(new[] { "plum.txt" }, List(drive.Fs, drive.Path("Coll", "Cakes", "Tarts")));
            // Reading a document two folder levels down shows that the path resolves through both
            // server folders and that the content is fetched.
            Assert.Equal("plum", Read(drive.Fs, drive.Path("Coll", "Cakes", "Tarts", "plum.txt")));
        }

        [Fact]
        public void ListingPagesPastAVersionDateSharedByAWholePageAndGivesUpAtOnceOnAFolderGoneFromTheServer()
        {
            var drive = SignInWithCloudView();
            var folders = kernel.Get<IFoldersRestClient>();
            var manyId = folders.CreateFolder(drive.UserId, "Many", drive.CollectionId, null).Id;
            // All 501 documents share one version date, so the date alone cannot separate them,
            // yet the listing must return every one.
            for (var i = 0; i < 501; i++)
            {
                kernel.UploadToServer(drive.UserId, i + ".txt", "x", drive.CollectionId, manyId, new DateTime(2020, 1, 1));
            }
            var goneId = folders.CreateFolder(drive.UserId, "Gone", drive.CollectionId, null).Id;

            Assert.Equal(new[] { "Coll" }, List(drive.Fs, drive.Path()));
            Assert.Equal(new[] { "cloud.txt", "Gone", "Many" }, List(drive.Fs, drive.Path("Coll")));
            // Until retries while the folder's content may still be loading. The count must reach
            // exactly 501, with none lost or doubled.
            Until(() => List(drive.Fs, drive.Path("Coll", "Many")).Count == 501);

            // Gone was listed under Coll above; it is now removed on the server only.
            kernel.Get<IFolderRestClient>().DeleteFolder(drive.UserId, goneId);
            var watch = Stopwatch.StartNew();
            Assert.Empty(List(drive.Fs, drive.Path("Coll", "Gone")));
            // The empty listing must come back before the background loading timeout, so a folder
            // missing on the server is not waited on until that limit.
            Assert.True(watch.Elapsed < Constants.BackgroundContentLoadingTimeout);
        }

        [Fact]
        public void OpeningADocumentThatIsOnlyInTheCloudDownloadsIt()
        {
            var drive = SignInWithCloudView();
            // At this point the document exists only on the server, so the bytes returned through
            // CreateFile and ReadFile must have been fetched from it.
            Assert.Equal(CloudContent, Read(drive.Fs, drive.Path("Coll", "cloud.txt")));
        }

        [Fact]
        public void NewFileWrittenOnTheDriveIsUploaded()
        {
            var drive = SignInWithCloudView();
            var path = drive.Path("Coll", "new.txt");
            var info = NewInfo();

            // CreateNew succeeds only because new.txt does not exist in Coll yet.
            Assert.Equal(DokanResult.Success, drive.Fs.CreateFile(path, FileAccess.GenericWrite, FileShare.None, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, info));
            var content = Encoding.UTF8.GetBytes("new content");
            Assert.Equal(DokanResult.Success, drive.Fs.WriteFile(path, content, out _, 0, info));
            // The handle is ended before the server is checked, and the upload is looked for only
            // after that.
            Close(drive.Fs, path, info);

            // ServerDocuments keys by file name, so this polls for the name while the upload
            // component runs.
            RunUploadsUntil(() => ServerDocuments(drive).ContainsKey("new.txt"));
            Assert.Equal("new content", kernel.ServerContent(drive.UserId, ServerDocuments(drive)["new.txt"].Id));
        }

        [Fact]
        public void RenameAndDeleteOnTheDriveReachTheServer()
        {
            var drive = SignInWithCloudView();
            var renamed = drive.Path("Coll", "renamed.txt");

            // The rename has replace set to false and targets a name not yet used in Coll.
            // Afterwards the server must hold only renamed.txt, with no copy left under the old
            // name.
            Assert.Equal(DokanResult.Success, drive.Fs.MoveFile(drive.Path("Coll", "cloud.txt"), renamed, false, NewInfo()));
            RunUploadsUntil(() => ServerDocuments(drive).Keys.SequenceEqual(new[] { "renamed.txt" }));

            // Explorer deletes by opening for delete, marking the delete and closing the handle.
            var info = NewInfo();
            Assert.Equal(DokanResult.Success, drive.Fs.CreateFile(renamed, FileAccess.Delete, FileShare.Delete, FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
            Assert.Equal(DokanResult.Success, drive.Fs.DeleteFile(renamed, info));
            // Setting DeletePending before Close follows the driver, which reports a marked delete
            // to Cleanup through this flag.
            info.DeletePending = true;
            Close(drive.Fs, renamed, info);

            // The drive stops listing the file at once, before any upload run.
            Assert.DoesNotContain("renamed.txt", List(drive.Fs, drive.Path("Coll")));
            // The server side empties only once the upload component has run.
            RunUploadsUntil(() => !ServerDocuments(drive).Any());
        }

        [Fact]
        public void RemovingTheLocalCopyOfAReadDocumentLeavesItInTheCloudButKeepsAnUnsentChangeWhenTheUserSaysNo()
        {
            var drive = SignInWithCloudView();
            // kept.txt is added next to cloud.txt, and both are read so that both get local data
            // files.
            kernel.UploadToServer(drive.UserId, "kept.txt", "kept", drive.CollectionId);
            Assert.Equal(CloudContent, Read(drive.Fs, drive.Path("Coll", "cloud.txt")));
            Assert.Equal("kept", Read(drive.Fs, drive.Path("Coll", "kept.txt")));
            var info = NewInfo();
            // kept.txt is then changed on the drive and closed with no upload run, so its change
            // stays unsent.
            Assert.Equal(DokanResult.Success, drive.Fs.CreateFile(drive.Path("Coll", "kept.txt"), FileAccess.GenericWrite, FileShare.None, FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
            Assert.Equal(DokanResult.Success, drive.Fs.WriteFile(drive.Path("Coll", "kept.txt"), Encoding.UTF8.GetBytes("KEPT"), out _, 0, info));
            Close(drive.Fs, drive.Path("Coll", "kept.txt"), info);

            var registry = kernel.Get<RegistryPersistence>();
            var root = registry.LoadCollectionById(drive.CollectionId).FilePath;
            var names = new[] { "cloud.txt", "kept.txt" };
            // The data file paths of both documents are taken now, while their registry entries
            // are known.
            var dataFiles = names.Select(n => DataPathUtils.GetDataFilePath(registry.LoadByFilePath(Path.Combine(root, n)))).ToList();
            // These are the same documents in the form Explorer shows them, which is what the
            // shell extension hands to the context-menu action.
            var explorer = names.Select(n => DataPathUtils.GetVfsPath(Path.Combine(root, n))).ToArray();
            var shell = kernel.Get<ShellCommunicationService>();
            // Interlocked counts questions that may be asked on another thread. The handler
            // answers false, the user's No.
            var asked = 0;
            Notifications.ShowQuestionWindow = (title, message, description) => { Interlocked.Increment(ref asked); return false; };
            try
            {
                // The shell extension's action; the changed document asks after the other is marked.
                shell.PerformContextMenuAction((int)ContextMenuActionType.REMOVE_LOCAL_COPY, explorer);
                // Waits until the question for the changed document has been asked.
                Until(() => asked == 1);
            }
            finally
            {
                // Notifications is static, so the handler is cleared in finally, and a failed wait
                // does not leave it set for later tests.
                Notifications.ShowQuestionWindow = null;
            }
            // The data files are deleted by this local cleanup run, not by the shell action
            // itself.
            kernel.Get<LocalCleanupService>().DoWork();

            // cloud.txt's local copy is gone, while kept.txt keeps its unsent text.
            Assert.False(File.Exists(dataFiles[0]));
            Assert.Equal("KEPT", File.ReadAllText(dataFiles[1]));
            // The shell service keeps the entries it looked up for a moment.
            Until(() => shell.GetAvailableContextMenuActions(new[] { explorer[0] }).Any(a => a.Type == (int)ContextMenuActionType.MAKE_FILE_OFFLINE_AVAILABLE));
            // The document is still readable after its local copy is removed, so it stayed in the
            // cloud and is fetched again.
            Assert.Equal(CloudContent, Read(drive.Fs, drive.Path("Coll", "cloud.txt")));
        }

        [Fact]
        public void DeletingATenantFolderOrCreatingAFileInTheRootIsRefused()
        {
            var drive = SignInWithCloudView();
            var balloons = new List<string>();
            // Collects error balloons; each refused operation is expected to add one.
            Notifications.ShowErrorBalloonTip = balloons.Add;
            try
            {
                // With no names, drive.Path() is the tenant folder itself.
                Assert.Equal(NtStatus.AccessDenied, drive.Fs.DeleteDirectory(drive.Path(), NewInfo()));
                // This file would sit directly in the drive root, outside any tenant.
                var rootFile = Path.DirectorySeparatorChar + "new.txt";
                Assert.Equal(NtStatus.AccessDenied, drive.Fs.CreateFile(rootFile, FileAccess.GenericWrite, FileShare.None, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, NewInfo()));
            }
            finally
            {
                Notifications.ShowErrorBalloonTip = null;
            }

            // Two refusals must give two balloons.
            Assert.Equal(2, balloons.Count);
            // The tenant folder must still be listed after the refused delete.
            Assert.Contains(drive.Tenant, List(drive.Fs, Path.DirectorySeparatorChar.ToString()));
        }

        /// <summary>
        /// A new user signed in, in a tenant of its own with the collection "Coll" holding
        /// "cloud.txt" on the server; cloud view turned on as the settings do (once on, the sign-in
        /// itself prepares the next users), and the drive the mount would hand to Dokan.
        /// </summary>
        private Drive SignInWithCloudView()
        {
            var user = kernel.SignInNewUser(Password);
            // SignInNewUser names the tenant "T" plus the first eight characters of the e-mail,
            // and Tenant repeats that rule so drive paths match.
            var drive = new Drive { Tenant = "T" + user.Email.Substring(0, 8), UserId = user.Id };
            drive.CollectionId = kernel.Get<CollectionsRestClient>().CreateCollection(drive.UserId, "Coll").Id;
            kernel.UploadToServer(drive.UserId, "cloud.txt", CloudContent, drive.CollectionId);

            kernel.Get<SyncResource>().ActivateCloudView();
            // The transfer service started here is stopped in Dispose.
            kernel.Get<FileTransferService>().Start();
            // The mount name, sync base folder and data folder are passed in, and a NullLogger
            // discards the file system's log output.
            drive.Fs = kernel.Get<FileSystemFactory>().Create("TorneTor", DataPathUtils.SyncBaseDir, DataPathUtils.DataDir, new NullLogger());
            return drive;
        }

        private static MockDokanFileInfo NewInfo()
        {
            // Every call carries this process's id as the caller.
            return new MockDokanFileInfo { ProcessId = Process.GetCurrentProcess().Id };
        }

        private static List<string> List(TorneTorFileSystem fs, string directory)
        {
            var info = NewInfo();
            // The directory is opened for ReadData before FindFiles, as a listing client does, and
            // closed afterwards.
            Assert.Equal(DokanResult.Success, fs.CreateFile(directory, FileAccess.ReadData, FileShare.ReadWrite, FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
            Assert.Equal(DokanResult.Success, fs.FindFiles(directory, out var files, info));
            Close(fs, directory, info);
            // Names are sorted ignoring case, so assertions do not depend on the order the server
            // returns.
            return files.Select(f => f.FileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string Read(TorneTorFileSystem fs, string path)
        {
            var info = NewInfo();
            Assert.Equal(DokanResult.Success, fs.CreateFile(path, FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
            // The 100-byte buffer fits every content read here. A single ReadFile at offset 0
            // would return only the first 100 bytes of a longer file.
            var buffer = new byte[100];
            Assert.Equal(DokanResult.Success, fs.ReadFile(path, buffer, out var read, 0, info));
            Close(fs, path, info);
            // Only the bytes reported as read are decoded.
            return Encoding.UTF8.GetString(buffer, 0, read);
        }

        private static void Close(TorneTorFileSystem fs, string path, IDokanFileInfo info)
        {
            // Cleanup comes before CloseFile, the order the driver uses.
            fs.Cleanup(path, info);
            fs.CloseFile(path, info);
        }

        private Dictionary<string, DocumentSyncMetadata> ServerDocuments(Drive drive)
        {
            // ToDictionary throws if two documents in the collection share a file name.
            return kernel.Get<DocumentsRestClient>().Get<DocumentSyncMetadata>(drive.UserId, drive.CollectionId).Documents.ToDictionary(d => d.Filename);
        }

        private void RunUploadsUntil(Func<bool> done)
        {
            var uploadService = kernel.Get<UploadService>();
            // The limit is 15 s. done is checked before each pass, and each round runs one upload
            // pass and then sleeps 100 ms.
            var deadline = DateTime.Now.AddSeconds(15);
            while (!done())
            {
                // Fails with a message instead of looping forever.
                Assert.True(DateTime.Now < deadline, "The change did not reach the server in time.");
                uploadService.DoWork();
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Holds what a test needs about its signed-in user and the file system built for it.
        /// </summary>
        private class Drive
        {
            public string UserId;
            public string CollectionId;
            public string Tenant;
            public TorneTorFileSystem Fs;

            /// <summary>
            /// For example, Path() gives \Tabcd1234 and Path("Coll", "cloud.txt") gives
            /// \Tabcd1234\Coll\cloud.txt, with the platform's separator.
            /// </summary>
            public string Path(params string[] names)
            {
                var separator = System.IO.Path.DirectorySeparatorChar.ToString();
                return separator + string.Join(separator, new[] { Tenant }.Concat(names));
            }
        }
    }
}
