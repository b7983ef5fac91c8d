using System.Collections.Generic;

namespace TorneTor.Model.Document
{
    /// <summary>
    /// One page of search results; Hits counts all matches.
    /// </summary>
    public class DocumentSearchResults<T>
    {
        public int Hits { get; set; }

        public List<T> Documents { get; set; }
    }
}
