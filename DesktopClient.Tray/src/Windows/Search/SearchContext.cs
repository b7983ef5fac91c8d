/*
 * A value object describing one search request, with equality and hashing over all five
 * properties. Scope takes part only through its Id, so two contexts pointing at different
 * RegistryEntry instances with the same Id are equal. This lets a context be compared with, or
 * used as a key against, a previous one to tell whether the search inputs changed.
 */
using TorneTor.Model.Document;
using TorneTor.Persistence.Registry;

namespace DesktopClient.Tray.Windows.Search
{
    /// <summary>
    /// Encapsulates all relevant contextual structures (e.g. user, scope...) to refine the search.
    /// </summary>
    internal class SearchContext
    {
        public string Query { get; set; }
        public string UserId { get; set; }
        public DocumentSearchOrder Order { get; set; }
        public bool IncludeServerData { get; set; }
        public RegistryEntry Scope { get; set; }

        /// <summary>
        /// Null Query, UserId or Scope are skipped rather than hashed. With all three null, the
        /// result is (17 * 23 + Order hash) * 23 + flag hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            if (Query != null)
            {
                hash = hash * 23 + Query.GetHashCode();
            }
            if (this.UserId != null)
            {
                hash = hash * 23 + this.UserId.GetHashCode();
            }
            if (this.Scope != null)
            {
                hash = hash * 23 + Scope.Id.GetHashCode();
            }

            hash = hash * 23 + Order.GetHashCode();
            hash = hash * 23 + IncludeServerData.GetHashCode();
            return hash;
        }

        public override bool Equals(object obj)
        {
            if (obj == null
                || this.GetType() != obj.GetType())
            {
                return false;
            }

            SearchContext that = (SearchContext)obj;
            // String comparison with == is ordinal by value. The null-conditional lets two
            // contexts without a Scope match.
            return that.UserId == this.UserId
                && that.Query == this.Query
                && that.IncludeServerData == this.IncludeServerData
                && that.Order == this.Order
                && that.Scope?.Id == this.Scope?.Id;
        }
    }
}
