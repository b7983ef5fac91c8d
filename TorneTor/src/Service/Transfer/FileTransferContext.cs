/*
 * Wraps one file transfer together with the registry entries it covers, and exposes their shared
 * values. UserId, FileName, Version, FileType and Checksum use Single over the distinct values, so
 * they throw when there are no entries or when the entries disagree. The dates take the first
 * entry that has one. Every property enumerates the entries again on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorneTor.Model.Registry;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using TorneTor.Utils;

namespace TorneTor.Service.Transfer
{
    class FileTransferContext
    {
        private IEnumerable<RegistryEntry> RegistryEntries { get; set; }
        private FileTransfer Transfer { get; set; }

        public FileTransferContext(FileTransfer fileTransfer, IEnumerable<RegistryEntry> registryEntries)
        {
            this.RegistryEntries = registryEntries;
            this.Transfer = fileTransfer;
        }

        public string EntityId => Transfer.EntityId;
        public string Id => Transfer.Id;
        public string UserId => RegistryEntries.Select(e => e.UserId).Distinct().Single();
        /// <summary>
        /// SingleOrDefault yields null when there are no entries or all entries lack a backend id,
        /// which FileUploader takes as not yet uploaded; differing ids still throw.
        /// </summary>
        public string BackendId => RegistryEntries.Select(e => e.BackendId).Distinct().SingleOrDefault();
        public string FileName => RegistryEntries.Select(e => e.FileName).Distinct().Single();
        public long Version => RegistryEntries.Select(e => e.Version).Distinct().Single();
        public RegistryType FileType => RegistryEntries.Select(e => e.FileType).Distinct().Single();
        public string Checksum => RegistryEntries.Select(e => e.Checksum).Distinct().Single();
        public DateTime? UploadDate => RegistryEntries.Where(e => e.UploadDate.HasValue).Select(e => e.UploadDate).FirstOrDefault();
        public DateTime? VersionDate => RegistryEntries.Where(e => e.VersionDate.HasValue).Select(e => e.VersionDate).FirstOrDefault();
        public string InternalFilePath
        {
            get
            {
                if (FileType == RegistryType.VERSION)
                {
                    return DataPathUtils.GetVersionFilePath(UserId, EntityId);
                }
                return DataPathUtils.GetDocumentFilePath(UserId, EntityId);
            }
        }
        /// <summary>
        /// Unlike the scalar properties, the path, parent and id sequences keep one value per
        /// entry, including duplicates.
        /// </summary>
        public IEnumerable<string> FilePaths => RegistryEntries.Select(e => e.FilePath);
        public IEnumerable<string> Collections => RegistryEntries.Where(e => e.CollectionId != null).Select(e => e.CollectionId).Distinct();
        public IEnumerable<string> Parents => RegistryEntries.Select(e => e.ParentId);
        public IEnumerable<string> RegistryIds => RegistryEntries.Select(e => e.Id);
    }
}
