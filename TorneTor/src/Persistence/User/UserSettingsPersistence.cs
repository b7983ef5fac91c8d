/*
 * Stores named boolean flags per user, read with Get and cleared per tenant.
 */
namespace TorneTor.Persistence.User
{
    public interface UserSettingsPersistence
    {
        void Clear(string tenantId);

        void Insert(string name, string user, bool enabled);

        bool Get(string name, string user);
    }
}
