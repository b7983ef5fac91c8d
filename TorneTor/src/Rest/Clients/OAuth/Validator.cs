namespace TorneTor.Rest.Clients.OAuth
{
    public static class Validator
    {
        /// <summary>
        /// Throws AuthorizationException when the token is missing or carries no access token, so
        /// nothing unusable is stored.
        /// </summary>
        public static void ValidateOAuthInfo(OAuthInfo oAuthInfo)
        {
            if (string.IsNullOrEmpty(oAuthInfo?.access_token))
            {
                throw new AuthorizationException("The server returned no valid token.");
            }
        }
    }
}
