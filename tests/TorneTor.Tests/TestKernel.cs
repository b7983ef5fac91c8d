using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DesktopClient.Tray;
using System.Configuration;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Ninject;
using TorneTor.Common.Config;
using TorneTor.Communication;
using TorneTor.FileSystem;
using TorneTor.Migration;
using TorneTor.Persistence;
using TorneTor.Resource;
using TorneTor.Rest;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.User;
using TorneTor.Persistence.User;
using TorneTor.Service;
using TorneTor.Utils;
using Xunit;

// The program keeps paths, settings and notification handlers in static state, so test classes run one
// after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorneTor.Tests
{
    /// <summary>
    /// Class fixture: the kernel of the core modules as AppConfig joins them (without UiModule, WPF does
    /// not load here), over a fresh data folder and a fresh user registry key per test class.
    /// </summary>
    public class TestKernel : IDisposable
    {
        /// <summary>
        /// The stand-in backend (stubs/Backend) that the server URIs of App.config point at.
        /// </summary>
        public const string BackendUri = "https://127.0.0.1:47443";

        /// <summary>
        /// The installed version the update check compares with (HKLM "Version"), older than the 1.0.0 that
        /// the stand-in's update index offers.
        /// </summary>
        public const string InstalledVersion = "0.9.0";

        private static readonly string TestRoot = Path.Combine(Path.GetTempPath(), "tornetor-tests", Guid.NewGuid().ToString());

        public IKernel Kernel { get; }

        public string DataRoot { get; }

        static TestKernel()
        {
            // Under Mono a synchronous HTTP request waits on pool threads for its own I/O, so the
            // program's requests from pool threads (transfers, health checks, cloud view fetches)
            // starved a pool that starts with one thread per core until it slowly added more.
            ThreadPool.SetMinThreads(32, 32);
            // Mono keeps HKLM in the folder MONO_REGISTRY_PATH names (read on first registry use), so the
            // installer's values can be written here; this must happen before Constants reads the version.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(TestRoot, "registry"));
            using (var key = Registry.LocalMachine.CreateSubKey(ConfigurationManager.AppSettings["hklmRegistryPath"]))
            {
                key.SetValue("Version", InstalledVersion);
            }
        }

        public TestKernel()
        {
            DataRoot = Path.Combine(TestRoot, Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("TORNETOR_TEST_DATA", DataRoot);
            // HKCU is Mono's per-user store (~/.mono/registry); the tests use their own key in it.
            Registry.CurrentUser.DeleteSubKeyTree(Constants.HkcuRegistryPath, false);
            AppEnvironmentUtils.Reset();
            DataPathUtils.Load();
            // DataPathUtils caches the database path for the process; a new data folder needs a new one.
            typeof(DataPathUtils).GetField("databasePath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            DataPathUtils.CreateDataDirectoriesIfNeeded();
            Constants.InitLogger();

            Kernel = new StandardKernel(
                new PersistenceModule(),
                new RestModule(),
                new ServiceModule(),
                new CommunicationModule(),
                new ResourceModule(),
                new FileSystemModule(),
                new MigrationModule());
        }

        public T Get<T>()
        {
            return Kernel.Get<T>();
        }

        /// <summary>
        /// A new login with one user in its own tenant ("T" and the e-mail's first eight letters), signed in
        /// through Core.Login as the login window does.
        /// </summary>
        public UserData SignInNewUser(string password)
        {
            var email = Guid.NewGuid().ToString("N") + "@example.org";
            BackendServer.CreateUser(email, password, "T" + email.Substring(0, 8));
            Get<Core>().Login(Get<ExtendedOAuthRestClient>().Authenticate(email, password));
            return Get<UserPersistence>().LoadByEmail(email).Single();
        }

        /// <summary>
        /// Uploads a document to the server as the given user, into a collection and optionally a folder.
        /// </summary>
        public string UploadToServer(string userId, string name, string content, string collectionId, string folderId = null, DateTime? versionDate = null)
        {
            var file = Path.Combine(DataRoot, Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, content);
            var folderIds = folderId == null ? null : new List<string> { folderId };
            return Get<IDocumentsRestClient>().UploadDocument(userId, name, file, versionDate, new List<string> { collectionId }, folderIds, false, CancellationToken.None).Id;
        }

        /// <summary>
        /// The content of a document's current version on the server, as the given user downloads it.
        /// </summary>
        public string ServerContent(string userId, string documentId)
        {
            var documents = Get<IDocumentRestClient>();
            using (var reader = new StreamReader(documents.DownloadDocument(userId, documentId, documents.GetDocumentMetadata(userId, documentId).Version, null)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Waits (up to 15 s) for an asynchronous result that is not the default, running between
        /// looks what is asked.
        /// </summary>
        public static T Until<T>(Func<T> result, Action between = null)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            T value;
            while (Equals(value = result(), default(T)) && watch.Elapsed < TimeSpan.FromSeconds(15))
            {
                Thread.Sleep(50);
                between?.Invoke();
            }
            Assert.NotEqual(default(T), value);
            return value;
        }

        public void Dispose()
        {
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try
            {
                Directory.Delete(DataRoot, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
