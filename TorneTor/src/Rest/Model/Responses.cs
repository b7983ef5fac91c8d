using System.Collections.Generic;

namespace TorneTor.Rest.Model
{
    /// <summary>
    /// The answer of a create call: the new object's id.
    /// </summary>
    public class IdResponse
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// The answer of adding a document to, or removing it from, a collection.
    /// </summary>
    public class DocumentsChangeResponse
    {
        public bool HasFailedDocuments { get; set; }
    }

    /// <summary>
    /// The answer of a document delete: the ids that could not be deleted.
    /// </summary>
    public class DocumentDeleteResponse
    {
        public List<string> FailedDocuments { get; set; } = new List<string>();
    }

    /// <summary>
    /// The answer of erasing a collection or folder: what stayed because the user may not delete it.
    /// </summary>
    public class EraseResponse
    {
        public List<string> DocumentsRemainedInCollection { get; set; }

        public List<string> FoldersRemainedCollection { get; set; }
    }
}
