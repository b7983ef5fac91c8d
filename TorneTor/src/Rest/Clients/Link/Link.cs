using System;
using TorneTor.Rest.Model;

namespace TorneTor.Rest.Clients.Link
{
    /// <summary>
    /// A share link of a document, collection or folder.
    /// </summary>
    public class Link
    {
        public string Id { get; set; }

        /// <summary>
        /// The link's URL.
        /// </summary>
        public string Web { get; set; }

        public LinkAccessControl AccessControl { get; set; }
    }

    public class LinkAccessControl
    {
        /// <summary>
        /// Null for a link without password.
        /// </summary>
        public string Password { get; set; }

        public DateTime? ExpiryDate { get; set; }

        /// <summary>
        /// The content can be viewed but not downloaded.
        /// </summary>
        public bool ViewOnly { get; set; }

        public int? MaxDownloads { get; set; }
    }

    public class LinkCreationResponse : IdResponse
    {
    }
}
