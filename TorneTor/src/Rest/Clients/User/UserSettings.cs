namespace TorneTor.Rest.Clients.User
{
    public class UserSettings
    {
        public TenantSettings TenantSettings { get; set; }
    }

    /// <summary>
    /// The tenant's rules that apply to the user; null means the server did not say.
    /// </summary>
    public class TenantSettings
    {
        public bool? Unarchiving { get; set; }
    }
}
