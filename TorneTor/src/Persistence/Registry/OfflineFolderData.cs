/*
 * Settable property bag implementing IFolderBaseData; HasSubfolders is nullable, so it can also be
 * left unset.
 */
using TorneTor.Model.Folder;

namespace TorneTor.Persistence.Registry
{
    public class OfflineFolderData : IFolderBaseData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool Shared { get; set; }

        public string Collection { get; set; }

        public bool? HasSubfolders { get; set; }
    }
}
