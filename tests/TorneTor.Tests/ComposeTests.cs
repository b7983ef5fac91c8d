/*
 * Drives the core modules through a shared TestKernel against the backend BackendServer starts and
 * a real SQLite file. It covers creating the database and upgrading it from version 1, sign-in
 * with the tokens stored protected, logout with the login-window hook, the tour, the update check
 * and the error-report hook. Tests that need a login create a new backend user under a random
 * email, so they do not clash inside the shared kernel. Static hooks on Notifications are set only
 * around the call under test and cleared in finally blocks. DataMigrationTests gets a TestKernel
 * fixture instance of its own, since xUnit builds one per test class.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using DesktopClient.Tray;
using TorneTor.Common.Config;
using TorneTor.Migration;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.User;
using TorneTor.Resource;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Utils;
using Xunit;

namespace TorneTor.Tests
{
    /// <summary>
    /// Start, sign-in and the jobs around them, through the kernel of the core modules.
    /// </summary>
    public class ComposeTests : IClassFixture<TestKernel>
    {
        /// <summary>
        /// Every user the tests create on the backend gets this password, and Authenticate always
        /// signs in with it.
        /// </summary>
        private const string Password = "Secret-1";

        private readonly TestKernel kernel;

        public ComposeTests(TestKernel kernel)
        {
            this.kernel = kernel;
        }

        [Fact]
        public void KernelCreatesTheDatabaseAtTheLatestVersionInTheDataFolder()
        {
            // Loading the users reads the database, so the file exists at its final path before
            // the path and version checks run.
            kernel.Get<UserPersistence>().LoadAllUsers();

            Assert.StartsWith(kernel.DataRoot, DataPathUtils.DatabasePath);
            // 21 is the user_version the tests expect at the end of the upgrade. A freshly created
            // database must reach the same number as the upgraded one in
            // DatabaseOfVersionOneIsUpgraded.
            Assert.Equal(21L, UserVersion(DataPathUtils.DatabasePath));
        }

        [Fact]
        public void DatabaseOfVersionOneIsUpgraded()
        {
            // The test uses a file of its own in the data folder, so the kernel's database is not
            // touched.
            var dbFile = Path.Combine(kernel.DataRoot, "v1.db");
            using (var connection = Open(dbFile))
            {
                // The tables as a client of DB version 1 left them (Registry as V1UpdateRegistryColumnNames
                // makes it), with the columns the later scripts read.
                Execute(connection,
                    "CREATE TABLE Registry(Id VARCHAR(36) PRIMARY KEY, BackendId VARCHAR(36),Version INTEGER, Filename VARCHAR(256), Filepath VARCHAR(256), FileId VARCHAR(36) UNIQUE ON CONFLICT FAIL, CollectionId VARCHAR(36), PrevCollectionId VARCHAR(36), ParentId VARCHAR(36), FileType VARCHAR(255), ChangeType INTEGER, Checksum VARCHAR(255), SyncConfirmed INTEGER, RunningState INTEGER, LastModified TIMESTAMP,IconOverlayStatus INTEGER,UserId VARCHAR(36),UNIQUE (Filepath COLLATE NOCASE) ON CONFLICT FAIL, UNIQUE (BackendId, CollectionId) ON CONFLICT FAIL)",
                    "CREATE TABLE CollectionSync (Id VARCHAR(36) PRIMARY KEY, Name VARCHAR(255), Path VARCHAR(260), UserId VARCHAR(36), SyncStatus INTEGER, Status INTEGER, Shared INTEGER)",
                    "CREATE TABLE Tenant (Id VARCHAR(36) PRIMARY KEY, Name VARCHAR(255), Expired INTEGER, Sync INTEGER)",
                    "CREATE TABLE Settings (Key VARCHAR(256) PRIMARY KEY, Value TEXT)",
                    "CREATE TABLE Events (Id VARCHAR(36) PRIMARY KEY, UserId VARCHAR(36), Type VARCHAR(255), Status INTEGER, CreationDate TIMESTAMP, Details TEXT)",
                    "CREATE TABLE FileTransfer (Id VARCHAR(36) PRIMARY KEY, EntityId VARCHAR(36), Direction INTEGER, UploadDate TIMESTAMP, VersionDate TIMESTAMP, Status INTEGER)",
                    "INSERT INTO Tenant VALUES ('t1', 'Tenant', 0, 1)",
                    "INSERT INTO Settings VALUES ('deleteDocumentsInBackend', 'False')",
                    "PRAGMA user_version = 1");
            }

            // Constructing the factory on an old file is what upgrades it. The assertions below
            // depend on the constructor taking the file from version 1 to 21.
            new SQLiteDbConnectionFactory(dbFile);

            Assert.Equal(21L, UserVersion(dbFile));
            using (var connection = Open(dbFile))
            {
                // The tenant row written under version 1 must survive the upgrade unchanged.
                Assert.Equal("Tenant", Scalar(connection, "SELECT Name FROM Tenant WHERE Id = 't1'"));
                // V5 turns deleting in the backend on for this product, V14 starts the data migrations.
                Assert.Equal("True", Scalar(connection, "SELECT Value FROM Settings WHERE Key = 'deleteDocumentsInBackend'"));
                // Level 0, not a missing level, is what the upgrade leaves. DataMigrationTests
                // relies on this difference between an upgraded database and a fresh one.
                Assert.Equal("0", Scalar(connection, "SELECT Value FROM Settings WHERE Key = 'migrationLevel'"));
            }
        }

        [Fact]
        public void SignInAddsTheTenantsAndStoresTheTokensProtected()
        {
            var email = NewEmail();
            // The tenant name includes the email, so each test's tenant is new to the backend.
            var userId = (string)BackendServer.CreateUser(email, Password, "Tenant " + email)["id"];
            var core = kernel.Get<Core>();

            var result = core.Login(Authenticate(email));

            Assert.Equal(userId, result.AddedTenants.Single().User.Id);
            Assert.Equal(email, kernel.Get<UserPersistence>().LoadUser(userId).Email);
            var token = kernel.Get<OAuthPersistence>().LoadOAuthData(userId).access_token;
            Assert.False(string.IsNullOrEmpty(token));
            using (var connection = Open(DataPathUtils.DatabasePath))
            {
                // The raw column is read directly, not through OAuthPersistence, to see what is
                // actually on disk.
                var stored = (string)Scalar(connection, $"SELECT AccessToken FROM OAuth WHERE UserId = '{userId}'");
                // The stored value differs from the token yet unprotects back to it, so the column
                // holds the protected form and not the plain token.
                Assert.NotEqual(token, stored);
                Assert.Equal(token, DataProtectionUtils.Unprotect(stored));
            }

            // Signing in again with the same login reports its tenant as a duplicate instead of
            // adding it a second time.
            var again = core.Login(Authenticate(email));

            Assert.Empty(again.AddedTenants);
            Assert.Equal(userId, again.DuplicateTenants.Single().User.Id);
        }

        [Fact]
        public void RemovingOneLoginKeepsTheOthersAndSignOutShowsTheLoginWindow()
        {
            var removed = NewEmail();
            var kept = NewEmail();
            var removedId = (string)BackendServer.CreateUser(removed, Password, "Tenant " + removed)["id"];
            var keptId = (string)BackendServer.CreateUser(kept, Password, "Tenant " + kept)["id"];
            var core = kernel.Get<Core>();
            core.Login(Authenticate(removed));
            core.Login(Authenticate(kept));
            var users = kernel.Get<UserPersistence>();
            var oAuth = kernel.Get<OAuthPersistence>();

            // Logout takes the email, and only the matching user's status changes to logout.
            core.Logout(removed);

            Assert.Equal("logout", users.LoadUser(removedId).Status);
            Assert.NotEqual("logout", users.LoadUser(keptId).Status);

            var loginWindowShown = false;
            // ShowLoginWindow is a static hook. Resetting it in finally keeps it from reaching
            // other tests that share the kernel.
            Notifications.ShowLoginWindow = () => loginWindowShown = true;
            try
            {
                core.LogoutAndShowLoginWindow();
            }
            finally
            {
                Notifications.ShowLoginWindow = null;
            }

            Assert.True(loginWindowShown);
            // LogoutAndShowLoginWindow also signs out the user who was still logged in and drops
            // that user's OAuth data.
            Assert.Equal("logout", users.LoadUser(keptId).Status);
            Assert.Null(oAuth.LoadOAuthData(keptId));
        }

        [Fact]
        public void TourShowsThePagesNotViewedYet()
        {
            var pages = kernel.Get<TourResource>().GetTourPages();
            // The kernel's tour has three pages, ordered 0, 1 and 2.
            Assert.Equal(new[] { 0, 1, 2 }, pages.Select(p => p.Order));

            // Marking the first page as viewed removes only that page from later results, and the
            // other two keep their order.
            kernel.Get<TourResource>().MarkAsViewed(pages[0]);

            Assert.Equal(new[] { pages[1].Id, pages[2].Id }, kernel.Get<TourResource>().GetTourPages().Select(p => p.Id));
        }

        [Fact]
        public void UpdateCheckOffersANewerVersionOfTheIndexAndNoneForTheInstalledOne()
        {
            // When the backend's update index names the installed version, no update is offered.
            BackendServer.Call("PUT", "/test/update", new { name = TestKernel.InstalledVersion });
            Assert.Null(kernel.Get<UpdateResource>().GetAvailableUpdate());

            // With the index naming 1.0.0, the offer carries that version and an x64 download for
            // the "en" language.
            BackendServer.Call("PUT", "/test/update", new { name = "1.0.0" });
            var update = kernel.Get<UpdateResource>().GetAvailableUpdate();

            Assert.Equal("1.0.0", update.Version);
            Assert.NotNull(update.Updates["en"].X64.Url);
        }

        [Fact]
        public void UncaughtExceptionIsOfferedAsErrorReport()
        {
            string offeredReport = null;
            // Captures the report text handed to the hook. The tuple is the value the hook must
            // give back to the handler.
            Notifications.ReportError = (summary, report) =>
            {
                offeredReport = report;
                return Tuple.Create<bool?, string>(false, null);
            };
            try
            {
                kernel.Get<UncaughtExceptionResource>().HandleException(new InvalidOperationException("broken on purpose"));
            }
            finally
            {
                Notifications.ReportError = null;
            }

            // The report carries the tag of its source as well as the exception message.
            Assert.Contains("Tag: UncaughtException", offeredReport);
            Assert.Contains("broken on purpose", offeredReport);
        }

        private OAuthInfo Authenticate(string email)
        {
            return kernel.Get<ExtendedOAuthRestClient>().Authenticate(email, Password);
        }

        private static string NewEmail()
        {
            // A fresh GUID in N format (32 hex digits) makes every email unique, so the backend
            // never sees the same login twice across tests or runs.
            return Guid.NewGuid().ToString("N") + "@example.org";
        }

        private static SQLiteConnection Open(string dbFile)
        {
            // Opens the file directly, outside the kernel, so tests can prepare and inspect raw
            // tables.
            var connection = new SQLiteConnection($"Data Source={dbFile};Version=3");
            connection.Open();
            return connection;
        }

        private static void Execute(SQLiteConnection connection, params string[] statements)
        {
            foreach (var statement in statements)
            {
                using (var command = new SQLiteCommand(statement, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        private static object Scalar(SQLiteConnection connection, string query)
        {
            using (var command = new SQLiteCommand(query, connection))
            {
                return command.ExecuteScalar();
            }
        }

        private static long UserVersion(string dbFile)
        {
            using (var connection = Open(dbFile))
            {
                return (long)Scalar(connection, "PRAGMA user_version");
            }
        }
    }

    /// <summary>
    /// The data migration the start runs after the database upgrade, on a data folder of its own.
    /// </summary>
    public class DataMigrationTests : IClassFixture<TestKernel>
    {
        private readonly TestKernel kernel;

        public DataMigrationTests(TestKernel kernel)
        {
            this.kernel = kernel;
        }

        [Fact]
        public void DataMigrationRunsThePendingStepsAfterAnUpgradeAndSkipsThemOnAFreshInstall()
        {
            var settings = kernel.Get<SettingsResource>();
            // The old log is the current log path with ".1" appended. Its directory is created
            // first so the file can be written even before any log exists.
            var oldLog = Constants.LogFilePath + ".1";
            Directory.CreateDirectory(Path.GetDirectoryName(oldLog));
            // With a proxy password set, the migration removes old log files, as the first half of
            // the test checks.
            settings.ProxyPassword = "kept in old logs";
            try
            {
                // V14 leaves level 0 on an upgraded database: the steps run, and with a proxy
                // password the old log files go.
                settings.DataMigrationLevel = 0;
                File.WriteAllText(oldLog, "old");
                kernel.Get<MigrationResource>().Run();
                // Starting from level 0, the pending steps run and the level ends at 3, the
                // highest.
                Assert.Equal(3, settings.DataMigrationLevel);
                Assert.False(File.Exists(oldLog));

                // No level at all is a fresh installation: it jumps to the highest level.
                settings.DataMigrationLevel = -1;
                File.WriteAllText(oldLog, "old");
                kernel.Get<MigrationResource>().Run();
                Assert.Equal(3, settings.DataMigrationLevel);
                // Starting from -1, the level jumps straight to 3 without running the steps, so
                // the old log stays.
                Assert.True(File.Exists(oldLog));
            }
            finally
            {
                // Clearing the password keeps later tests in this fixture from seeing it.
                settings.ProxyPassword = null;
            }
        }
    }
}
