using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Rest.Clients.Documents
{
    public enum PreviewSize
    {
        _120 = 120,
        _240 = 240
    }

    /// <summary>
    /// The version a new upload or a rename created.
    /// </summary>
    public class NewVersionUploadResponse
    {
        public long Version { get; set; }
    }

    public class UploadDocumentResponse
    {
        public string Id { get; set; }

        public long Version { get; set; }

        public UploadActions UploadActions { get; set; } = new UploadActions();

        /// <summary>
        /// The document could not be put into every folder asked for.
        /// </summary>
        public bool HasFailedFolders
        {
            get { return UploadActions?.AddToFolder?.Failed?.Any() ?? false; }
        }
    }

    public class UploadActions
    {
        public UploadAction AddToFolder { get; set; } = new UploadAction();
    }

    public class UploadAction
    {
        public List<string> Failed { get; set; } = new List<string>();
    }
}
