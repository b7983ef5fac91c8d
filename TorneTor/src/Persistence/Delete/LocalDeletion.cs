/*
 * Row shape that Dapper reads from and writes to the LocalDelete table.
 */
namespace TorneTor.Persistence.Delete
{
    using TorneTor.Model.Registry;

    public class LocalDeletion
    {
        public string UserId { get; set; }

        public string EntityId { get; set; }

        public RegistryType FileType { get; set; }
    }
}
