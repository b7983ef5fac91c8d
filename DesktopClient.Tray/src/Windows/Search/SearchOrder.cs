/*
 * Pairs a display label with a DocumentSearchOrder for order pickers. Equality and hashing use
 * only Order, so two instances with different labels but the same order compare equal and land in
 * the same hash bucket.
 */
using System;
using TorneTor.Model.Document;

namespace DesktopClient.Tray.Windows.Search
{
    public class SearchOrder
    {
        public String Label { get; set; }
        public DocumentSearchOrder Order { get; set; }

        public override string ToString()
        {
            return this.Label;
        }

        public override bool Equals(object obj)
        {
            return (obj as SearchOrder)?.Order == this.Order; // only compare unique fields
        }

        public override int GetHashCode()
        {
            return this.Order.GetHashCode(); // only unique field
        }
    }
}
