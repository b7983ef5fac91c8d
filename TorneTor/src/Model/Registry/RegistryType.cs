namespace TorneTor.Model.Registry
{
    /// <summary>
    /// Kind of a registry entry, stored in Registry.FileType as INTEGER. Names that spell the same
    /// kind are aliases of one value. 8 and 10 were Abandoned and TemporaryFolder, which DB updates
    /// V12 and V15 convert (see RegistryFileType).
    /// </summary>
    public enum RegistryType
    {
        DOCUMENT = 0,
        Document = DOCUMENT,
        FILE = DOCUMENT,
        File = DOCUMENT,

        FOLDER = 1,
        Folder = FOLDER,
        folder = FOLDER,
        Dir = FOLDER,

        COLLECTION = 2,
        Collection = COLLECTION,
        collection = COLLECTION,

        TENANT = 3,
        Tenant = TENANT,
        tenant = TENANT,
        GROUP = TENANT,
        UBER = TENANT,

        IGNORED_FILE = 4,
        IGNOREDDOCUMENT = IGNORED_FILE,

        VERSON_FILE = 5,
        VERSION_FILE = VERSON_FILE,
        VERSIONED_FILE = VERSON_FILE,
        VERSION = VERSON_FILE,
        Version = VERSON_FILE,

        IGNORED_DIRECTORY = 6,
        IGNORED_FOLDER = IGNORED_DIRECTORY,
        IGNOREDFOLDER = IGNORED_DIRECTORY,

        CONFLICT = 7,

        TEMP_FILE = 9,

        LOST_FOUND = 11,
        SYNCED_LOST_FOUND = LOST_FOUND,
        LOSTANDFOUNDFORLOCALCOPIES = LOST_FOUND,
        LostFoundRoot = LOST_FOUND,

        SHARED_FOLDER_VIRTUAL = 12,
        SharedFolder = SHARED_FOLDER_VIRTUAL,
        VIRTUAL_FOLDER = SHARED_FOLDER_VIRTUAL,

        BUNDLE = 14,
        CLOUD_FILE = 15,
        EMPTY = 16
    }
}
