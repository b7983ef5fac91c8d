namespace TorneTor.Model.Registry
{
    public static class RegistryTypeExtensions
    {
        /// <summary>
        /// Folders, ignored or not, so that ignoring and un-ignoring keeps an entry a folder.
        /// </summary>
        public static bool IsFolder(this RegistryType type)
        {
            return type == RegistryType.FOLDER || type == RegistryType.IGNORED_DIRECTORY;
        }

        /// <summary>
        /// Files whose content is kept in the document data path.
        /// </summary>
        public static bool IsDocument(this RegistryType type)
        {
            return type == RegistryType.DOCUMENT || type == RegistryType.IGNORED_FILE
                || type == RegistryType.CONFLICT || type == RegistryType.TEMP_FILE;
        }

        public static bool IsVersionFile(this RegistryType type)
        {
            return type == RegistryType.VERSON_FILE;
        }

        public static bool IsFileRepresentation(this RegistryType type)
        {
            return type.IsDocument() || type.IsVersionFile()
                || type == RegistryType.BUNDLE || type == RegistryType.CLOUD_FILE;
        }

        public static bool IsDirectoryRepresentation(this RegistryType type)
        {
            return !type.IsFileRepresentation();
        }

        public static bool IsIgnored(this RegistryType type)
        {
            return type == RegistryType.IGNORED_FILE || type == RegistryType.IGNORED_DIRECTORY;
        }

        public static bool IsTenant(this RegistryType type)
        {
            return type == RegistryType.TENANT;
        }

        public static bool IsCollection(this RegistryType type)
        {
            return type == RegistryType.COLLECTION;
        }
    }

    public static class RegistryStatusExtensions
    {
        private const RegistryStatus FOLDER_ERRORS = RegistryStatus.MaxReached | RegistryStatus.MaxDepthReached;

        public static bool HasError(this RegistryStatus status)
        {
            return (status & RegistryStatus.UP_SYNC_BLOCKED) != 0;
        }

        /// <summary>
        /// The errors a folder upload reports to the user (folder count or depth limit).
        /// </summary>
        public static bool HasFolderError(this RegistryStatus status)
        {
            return (status & FOLDER_ERRORS) != 0;
        }
    }
}
