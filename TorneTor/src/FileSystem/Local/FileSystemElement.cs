/*
 * Builds the file system view of a registry entry. FileSystemElementConverter turns a
 * RegistryEntry into a FileSystemElement and decides whether the entry is synced, which Windows
 * attributes it shows and where its local data file lives. The element keeps the registry's size
 * and timestamps as fallbacks. Once its data file is present on disk, Size and the timestamps of
 * file-like entries are read live from that file instead. Unsynced entries report the stored
 * values, and any I/O error while reading the file quietly falls back to them.
 */
using System;
using TorneTor.CommunicationService.Model;
using System.IO;
using TorneTor.Persistence.Registry;
using TorneTor.Model.Registry;
using TorneTor.Utils;

namespace TorneTor.FileSystem.Local
{
    public class FileSystemElement : IFileSystemElement
    {
        /// <summary>
        /// Stored fallbacks taken from the registry, used when there is no readable local data
        /// file.
        /// </summary>
        private DateTime? _creationTime;
        private DateTime? _lastWriteTime;
        private long _size;
        private bool _synced;

        public FileSystemElement(long size, bool synced, DateTime? creationTime, DateTime? lastWriteTime)
        {
            _size = size;
            _synced = synced;
            _creationTime = creationTime;
            _lastWriteTime = lastWriteTime;
        }

        public string Id { get; set; }
        public string FileName { get; set; }
        public RegistryType FileType { get; set; }
        public FileAttributes Attributes { get; set; }
        public string DataFilePath { get; set; }

        public long Size
        {
            get
            {
                // Prefers the actual length on disk, so a file written locally reports its current
                // size rather than the size recorded in the registry. If FileInfo throws, the
                // stored size is returned.
                if (Exists)
                {
                    try
                    {
                        return new FileInfo(DataFilePath).Length;
                    }
                    catch { }
                }

                return _size;
            }
        }

        public bool Exists
        {
            get
            {
                // True only for a synced entry with a known data path whose file currently exists.
                // The disk check runs on every read.
                return _synced && DataFilePath != null && File.Exists(DataFilePath);
            }
        }

        public DateTime? CreationTime
        {
            get
            {
                // Directory entries never read the data file's timestamps, even if a file exists
                // at DataFilePath.
                if (Exists && FileType.IsFileRepresentation())
                {
                    try
                    {
                        return File.GetCreationTime(DataFilePath);
                    }
                    catch { }
                }

                return _creationTime;
            }
        }

        public DateTime? LastAccessTime
        {
            get
            {
                if (Exists && FileType.IsFileRepresentation())
                {
                    try
                    {
                        return File.GetLastAccessTime(DataFilePath);
                    }
                    catch { }
                }

                // There is no stored access time, so without a readable data file this is null.
                return null;
            }
        }

        public DateTime? LastWriteTime
        {
            get
            {
                if (Exists && FileType.IsFileRepresentation())
                {
                    try
                    {
                        return File.GetLastWriteTime(DataFilePath);
                    }
                    catch { }
                }

                return _lastWriteTime;
            }
        }
    }

    static class FileSystemElementConverter
    {
        /// <summary>
        /// readOnlyPath only affects file entries; directories ignore it. DataFilePath is resolved
        /// only for synced entries, which keeps Exists false for the rest.
        /// </summary>
        public static IFileSystemElement ToFileSystemElement(RegistryEntry registry, bool readOnlyPath)
        {
            var synced = IsSynced(registry);
            return new FileSystemElement(registry.FileSize, synced, GetTimeStamp(registry.UploadDate), GetTimeStamp(registry.VersionDate))
            {
                Id = registry.Id,
                FileName = registry.DisplayName,
                FileType = registry.FileType,
                Attributes = registry.FileType.IsDirectoryRepresentation() ? GetDirectoryAttributes(registry) : GetFileAttributes(registry, readOnlyPath),
                DataFilePath = synced ? DataPathUtils.GetDataFilePath(registry) : null
            };
        }

        static bool IsSynced(RegistryEntry registry)
        {
            // An entry counts as unsynced if either NoHashValue or CloudWithoutOriginal is set.
            return !(registry.Status.HasFlag(RegistryStatus.NoHashValue) || registry.Status.HasFlag(RegistryStatus.CloudWithoutOriginal));
        }

        static DateTime? GetTimeStamp(DateTime? dateTime)
        {
            // DateTime.MinValue marks a missing date in the registry and becomes null, so callers
            // see no timestamp instead of year one.
            return dateTime == DateTime.MinValue ? null : dateTime;
        }

        static FileAttributes GetDirectoryAttributes(RegistryEntry entry)
        {
            var attributes = FileAttributes.Directory;

            // For example, a COLLECTION whose status has NoHashValue yields Directory | System |
            // NotContentIndexed.
            if (entry.FileType == RegistryType.LOST_FOUND || entry.FileType == RegistryType.TENANT || entry.FileType == RegistryType.COLLECTION)
            {
                attributes |= FileAttributes.System;
            }

            if (entry.FileType == RegistryType.EMPTY)
            {
                attributes |= FileAttributes.Hidden;
            }

            if (entry.Status.HasFlag(RegistryStatus.NoHashValue))
            {
                attributes |= FileAttributes.NotContentIndexed;
            }

            return attributes;
        }

        static FileAttributes GetFileAttributes(RegistryEntry entry, bool readOnlyPath)
        {
            // Starts as Normal; each later step may replace it.
            var attributes = FileAttributes.Normal;

            // Versioned files and read-only paths win over the CLOUD_FILE rule, so a cloud file on
            // a read-only path is ReadOnly, not Hidden.
            if (entry.FileType == RegistryType.VERSIONED_FILE || readOnlyPath)
            {
                attributes = FileAttributes.ReadOnly;
            }
            else if (entry.FileType == RegistryType.CLOUD_FILE)
            {
                attributes = FileAttributes.Hidden;
            }

            if (!IsSynced(entry))
            {
                // Normal is valid only on its own, so it is cleared before flags are added. For
                // example, an unsynced CLOUD_FILE becomes Hidden | NotContentIndexed | Offline.
                attributes = (attributes & ~FileAttributes.Normal) | FileAttributes.NotContentIndexed | FileAttributes.Offline;
            }

            // && binds tighter than ||. The file becomes read-only when it has the reader role
            // without the writer role, or when it is archived whatever its roles.
            if (entry.Status.HasFlag(RegistryStatus.RoleForFolderReaderAndOthers) && !entry.Status.HasFlag(RegistryStatus.RolegForFolderWriter) || entry.Status.HasFlag(RegistryStatus.Archive))
            {
                attributes = (attributes & ~FileAttributes.Normal) | FileAttributes.ReadOnly;
            }

            return attributes;
        }
    }
}
