using System.Collections.Generic;

namespace TorneTor.Rest.Clients.Documents
{
    /// <summary>
    /// The body of a server search; every part may be left null.
    /// </summary>
    public class DocumentSearchRequest
    {
        public DocumentSearchQuery Query { get; set; }

        public int Offset { get; set; }

        public int Rows { get; set; }

        public DocumentSortOrder Sort { get; set; }

        public DocumentSearchFilter Filter { get; set; }

        /// <summary>
        /// Named filters of the server, e.g. "not-in-folder" and "filename-ignore-case".
        /// </summary>
        public List<DocumentSearchNamed> Named { get; set; }
    }

    public class DocumentSearchQuery
    {
        public string Text { get; set; }
    }

    public class DocumentSortOrder
    {
        /// <summary>
        /// "filename" or "version-date".
        /// </summary>
        public string Field { get; set; }

        /// <summary>
        /// "asc" or "desc".
        /// </summary>
        public string Order { get; set; }
    }

    public class DocumentSearchFilter
    {
        public List<string> Filenames { get; set; }

        public List<string> Collections { get; set; }

        public DocumentSearchFolder Folders { get; set; }
    }

    public class DocumentSearchFolder
    {
        public List<string> Ids { get; set; }

        /// <summary>
        /// Also the documents in the folders' subfolders.
        /// </summary>
        public bool Deep { get; set; }
    }

    public class DocumentSearchNamed
    {
        public string Name { get; set; }

        public object Params { get; set; }
    }
}
