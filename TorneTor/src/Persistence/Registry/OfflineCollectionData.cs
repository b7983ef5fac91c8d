/*
 * Settable property bag that adds collection id, name, sharing, folder and archive flags to
 * CollectionBaseData.
 */
using TorneTor.Model.Collection;

namespace TorneTor.Persistence.Registry
{
    public class OfflineCollectionData : CollectionBaseData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool Shared { get; set; }

        public bool HasFolders { get; set; }

        public bool Archived { get; set; }
    }
}
