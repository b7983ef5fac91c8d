using System;
using System.Collections.Generic;
using TorneTor.Model.Collection;

namespace TorneTor.Rest.Clients.Collections
{
    public class Collection : CollectionBaseData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Id of the collection's share link, null when it has none.
        /// </summary>
        public string Link { get; set; }

        public bool Shared { get; set; }

        public bool HasFolders { get; set; }

        public bool IsIntelligent { get; set; }

        public bool Auditing { get; set; }

        /// <summary>
        /// The user sees the collection but has not joined it.
        /// </summary>
        public bool NeedToOptIn { get; set; }

        public DateTime? ArchivedDate { get; set; }
    }

    public class CollectionsResults
    {
        public List<Collection> Collections { get; set; } = new List<Collection>();
    }
}
