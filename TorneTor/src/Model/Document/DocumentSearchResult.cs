using System;
using System.Collections.Generic;
using TorneTor.Model.Registry;

namespace TorneTor.Model.Document
{
    /// <summary>
    /// One document found by a local or server search.
    /// </summary>
    public class DocumentSearchResult
    {
        public string Id { get; set; }

        public string Filename { get; set; }

        public DateTime? VersionDate { get; set; }

        public long Version { get; set; }

        /// <summary>
        /// Local paths of the document; resolved only when read.
        /// </summary>
        public Lazy<List<string>> Paths { get; set; }

        public IconStatus IconOverlayStatus { get; set; }

        public bool ExistsLocally { get; set; }
    }
}
