/*
 * Reads user data from the server for the authenticated clients: a named tenant user, the token's
 * own user, and the settings of the token's user.
 */
using TorneTor.Resource;
using TorneTor.Rest.Clients.OAuth;
using Ninject;
using RestSharp;

namespace TorneTor.Rest.Clients.User
{
    public interface IUserRestClient
    {
        /// <summary>
        /// Another user of the tenant of <paramref name="userId"/>.
        /// </summary>
        UserData GetUserData(string userId, string otherUserId);

        /// <summary>
        /// The user the token belongs to; UnauthorizedException when the token is no longer valid.
        /// </summary>
        ExtendedUserData GetLoggedInUserData(OAuthInfo oAuthInfo);
    }

    public interface IUserSettingsRestClient
    {
        UserSettings GetUserSettings(string userId);
    }

    public class UserRestClient : AuthenticatedRestClient, IUserRestClient, IUserSettingsRestClient
    {
        [Inject]
        public UserRestClient(IOAuthInfoProvider oAuthInfoProvider, SettingsResource settingsResource) : base(oAuthInfoProvider, settingsResource)
        {
        }

        public UserData GetUserData(string userId, string otherUserId)
        {
            return Execute<UserData>(userId, NewRequest("users/" + otherUserId, Method.GET));
        }

        public ExtendedUserData GetLoggedInUserData(OAuthInfo oAuthInfo)
        {
            // users/me resolves to whoever owns the passed token, so the result identifies the
            // token's owner without knowing any user id.
            return Execute<ExtendedUserData>(oAuthInfo, NewRequest("users/me", Method.GET));
        }

        public UserSettings GetUserSettings(string userId)
        {
            // This is also a users/me path, so the settings belong to the user whose token userId
            // selects. A null Unarchiving means the server did not say.
            return Execute<UserSettings>(userId, NewRequest("users/me/settings", Method.GET));
        }
    }
}
