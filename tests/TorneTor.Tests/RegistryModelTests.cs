using System.Data.SQLite;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Utils;
using Xunit;

namespace TorneTor.Tests
{
    /// <summary>
    /// RegistryEntry's change tracking as RegistryPersistenceDb writes it.
    /// </summary>
    public class RegistryModelTests : IClassFixture<TestKernel>
    {
        private readonly RegistryPersistence registry;

        public RegistryModelTests(TestKernel kernel)
        {
            registry = kernel.Get<RegistryPersistence>();
        }

        [Fact]
        public void UpdateOfALoadedEntryStoresOnlyTheChangedColumns()
        {
            var stored = StoreDocument("a.txt");
            var loaded = registry.LoadRegistry(stored.Id);
            SetChecksumBehindTheEntrysBack(stored.Id, "written elsewhere");

            loaded.Status |= RegistryStatus.SYNCED;
            Assert.True(registry.UpdateEntry(loaded));

            var reloaded = registry.LoadRegistry(stored.Id);
            Assert.True(reloaded.Status.HasFlag(RegistryStatus.SYNCED));
            Assert.Equal("written elsewhere", reloaded.Checksum);
        }

        [Fact]
        public void CloneWritesEveryPropertyItSets()
        {
            var stored = StoreDocument("b.txt");
            var clone = registry.LoadRegistry(stored.Id).Clone();
            SetChecksumBehindTheEntrysBack(stored.Id, "written elsewhere");

            Assert.True(registry.UpdateEntry(clone));

            Assert.Equal("original", registry.LoadRegistry(stored.Id).Checksum);
        }

        private RegistryEntry StoreDocument(string name)
        {
            var entry = new RegistryEntry { FileName = name, FilePath = name, FileType = RegistryType.DOCUMENT, Checksum = "original" };
            registry.StoreRegistry(entry);
            return entry;
        }

        private static void SetChecksumBehindTheEntrysBack(string id, string checksum)
        {
            using (var connection = new SQLiteConnection("Data Source=" + DataPathUtils.DatabasePath))
            using (var command = new SQLiteCommand("UPDATE Registry SET Checksum = @Checksum WHERE Id = @Id", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@Checksum", checksum);
                command.Parameters.AddWithValue("@Id", id);
                command.ExecuteNonQuery();
            }
        }
    }
}
