namespace TorneTor.Model.Tenant
{
    /// <summary>
    /// Tenant data as stored locally (Persistence.Tenant.Tenant).
    /// </summary>
    public interface TenantBaseData
    {
        string Id { get; }

        string Name { get; }

        string Status { get; }

        bool Expired { get; }
    }
}
