/*
 * Pairs a tenant's display name with the user id used to search it. Equality and hashing use only
 * UserId, and ToString returns TenantName, so lists and pickers show the name while two entries
 * for the same user compare equal.
 */
namespace DesktopClient.Tray.Windows.Search
{
    public class SearchTenant
    {
        public string TenantName { get; set; }
        public string UserId { get; set; }

        public override string ToString()
        {
            return this.TenantName;
        }

        public override int GetHashCode()
        {
            return this.UserId.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null
                || this.GetType() != obj.GetType())
            {
                return false;
            }
            return ((SearchTenant)obj).UserId == this.UserId;
        }
    }
}
