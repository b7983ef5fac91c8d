using System;

namespace TorneTor.Persistence.Tour
{
    /// <summary>
    /// One page of the product tour. Only Id and LastModified are stored (table TourPage).
    /// </summary>
    public class TourPage
    {
        public string Id { get; set; }

        public DateTime LastModified { get; set; }

        public int Order { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// First part of the image resource name; the UI adds the language.
        /// </summary>
        public string ImageSource { get; set; }

        /// <summary>
        /// Text of the navigation button; null or empty hides it.
        /// </summary>
        public string NavigateText { get; set; }

        public Action NavigateAction;
    }
}
