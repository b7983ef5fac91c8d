namespace TorneTor.Rest.Clients.OAuth
{
    /// <summary>
    /// The token source of the REST calls made for a user.
    /// </summary>
    public interface IOAuthInfoProvider
    {
        OAuthInfo GetOAuthInfo(string userId);
    }
}
