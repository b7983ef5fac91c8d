using TorneTor.Rest.Exceptions;

namespace TorneTor.Rest.Clients.OAuth
{
    /// <summary>
    /// No usable token: none is stored for the user, or the server gave none.
    /// </summary>
    public class AuthorizationException : RestClientException
    {
        public AuthorizationException(string message) : base(message)
        {
        }
    }
}
