using System;
using System.Collections.Generic;

namespace TorneTor.Rest.Clients.Documents.Metadata
{
    // The server always sends a document's full metadata; each class below reads the part its
    // caller needs.

    public interface IDocumentBasicMetadata
    {
        string Id { get; }

        string Filename { get; }

        /// <summary>
        /// Id of the owning user.
        /// </summary>
        string Owner { get; }

        /// <summary>
        /// Id of the user who uploaded this version.
        /// </summary>
        string Uploader { get; }

        long Version { get; }

        DateTime VersionDate { get; }

        DateTime? DocumentDate { get; }

        DateTime UploadDate { get; }

        /// <summary>
        /// Size of the content in bytes.
        /// </summary>
        long Size { get; }

        DateTime? ArchivedDate { get; }
    }

    public interface IDocumentLockMetadata
    {
        /// <summary>
        /// Names of the locks on the document, e.g. "create-new-version".
        /// </summary>
        List<string> Locks { get; }

        /// <summary>
        /// Id of the user holding the lock.
        /// </summary>
        string LockedBy { get; }
    }

    public interface IDocumentSharingMetadata
    {
        DocumentCollections Collections { get; }
    }

    public class DocumentCollections
    {
        /// <summary>
        /// Ids of the collections that hold the document and the user sees.
        /// </summary>
        public List<string> Visible { get; set; } = new List<string>();
    }

    public class DocumentBasicMetadata : IDocumentBasicMetadata
    {
        public string Id { get; set; }

        public string Filename { get; set; }

        public string Owner { get; set; }

        public string Uploader { get; set; }

        public long Version { get; set; }

        public DateTime VersionDate { get; set; }

        public DateTime? DocumentDate { get; set; }

        public DateTime UploadDate { get; set; }

        public long Size { get; set; }

        public DateTime? ArchivedDate { get; set; }
    }

    public class DocumentLockMetadata : DocumentBasicMetadata, IDocumentLockMetadata
    {
        public List<string> Locks { get; set; }

        public string LockedBy { get; set; }
    }

    /// <summary>
    /// What a sync of the document needs: its data and locks.
    /// </summary>
    public class DocumentSyncMetadata : DocumentLockMetadata
    {
    }

    public class DocumentFullMetadata : DocumentSyncMetadata, IDocumentSharingMetadata
    {
        public DocumentCollections Collections { get; set; }

        /// <summary>
        /// Ids of the folders that hold the document.
        /// </summary>
        public List<string> Folders { get; set; }

        public string Link { get; set; }
    }

    public class DocumentSharingMetadata : IDocumentSharingMetadata
    {
        public string Id { get; set; }

        public DocumentCollections Collections { get; set; }
    }

    public class DocumentFolderMetadata
    {
        public string Id { get; set; }

        public List<string> Folders { get; set; }
    }

    public class DocumentLinkMetadata
    {
        public string Id { get; set; }

        /// <summary>
        /// Id of the document's share link, null when it has none.
        /// </summary>
        public string Link { get; set; }
    }
}
