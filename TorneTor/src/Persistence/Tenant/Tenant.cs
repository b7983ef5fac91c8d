/*
 * Tenant record holding an id, name, status text and an expiry flag on top of the fields inherited
 * from TenantBaseData.
 */
using System;

namespace TorneTor.Persistence.Tenant
{
    public class Tenant : Model.Tenant.TenantBaseData
    {

        #region Properties

        public string Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public Boolean Expired { get; set; }

        #endregion Properties
    }
}
