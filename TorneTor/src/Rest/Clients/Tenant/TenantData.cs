using System.Collections.Generic;
using TorneTor.Model.Tenant;
using TorneTor.Rest.Clients.User;

namespace TorneTor.Rest.Clients.Tenant
{
    /// <summary>
    /// A tenant of the login, with the login's user in it.
    /// </summary>
    public class TenantData : TenantBaseData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Status { get; set; }

        public bool Expired { get; set; }

        public UserData User { get; set; }

        /// <summary>
        /// Only an active tenant that has not expired can be synced.
        /// </summary>
        public bool IsSyncable()
        {
            return Status == "active" && !Expired;
        }
    }

    public class TenantResponse
    {
        public IEnumerable<TenantData> Tenants { get; set; } = new List<TenantData>();

        public string DefaultTenantId { get; set; }
    }
}
