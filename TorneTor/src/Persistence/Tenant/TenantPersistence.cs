/*
 * Stores Tenant records, loads one or all of them, and deletes them by string id.
 */
using System.Collections.Generic;

namespace TorneTor.Persistence.Tenant
{
    public interface TenantPersistence
    {
        void StoreTenant(Tenant tenant);
        Tenant Load(string id);
        List<Tenant> LoadAll();
        void Delete(string id);
        void DeleteAll();
    }
}
