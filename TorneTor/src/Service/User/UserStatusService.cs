/*
 * For each stored OAuth record, compares the server's view of the logged-in user with local data.
 * If the server returns a different user id than the record holds, FixTenantOauthAction repairs
 * the token, and its result replaces the server response. When the locally stored role differs
 * from the server's, the new role is saved and a dialog may be shown. REST failures are caught per
 * record: an unauthorized response marks the user "deleted", while other REST errors are only
 * logged.
 */
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Clients.User;
using TorneTor.Rest.Exceptions;
using log4net;
using Ninject;
using TorneTor.Resource;
using static TorneTor.Localization.Messages;

namespace TorneTor.Service.User
{
    public class UserStatusService : IServiceComponent
    {
        private static ILog logger = LogManager.GetLogger(typeof(UserStatusService));
        private readonly UserPersistence userPersistence;
        private readonly TenantPersistence tenantPersistence;
        private readonly OAuthPersistence oauthPersistence;
        private readonly IUserRestClient userRestClient;
        private readonly FixTenantOauthAction fixTenantOauthAction;

        [Inject]
        public UserStatusService(UserPersistence userPersistence, TenantPersistence tenantPersistence, OAuthPersistence oauthPersistence, IUserRestClient userRestClient, FixTenantOauthAction fixTenantOauthAction)
        {
            this.userPersistence = userPersistence;
            this.tenantPersistence = tenantPersistence;
            this.oauthPersistence = oauthPersistence;
            this.userRestClient = userRestClient;
            this.fixTenantOauthAction = fixTenantOauthAction;
        }

        public void DoWork()
        {
            foreach (OAuthInfo oAuthInfo in oauthPersistence.GetAllOAuthData())
            {
                string userId = oAuthInfo.UserId;
                try
                {
                    // Loaded before the server call. A null local user skips the role comparison
                    // further down, but the token repair can still run.
                    UserData user = userPersistence.LoadUser(userId);

                    ExtendedUserData data = userRestClient.GetLoggedInUserData(oAuthInfo);
                    // Example: a record stored for user "a" whose token returns user "b" triggers
                    // the repair for "a".
                    if (data.Id != userId)
                    {
                       data = fixTenantOauthAction.Execute(oAuthInfo, userId);
                    }

                    // The role is saved under data.Id, the id in the server response after any
                    // repair.
                    if(user != null && user.Role != data.Role)
                    {
                        userPersistence.SetRole(data.Id, data.Role);
                        ShowUserUpdatedDialog(data);
                    }
                }
                catch (NotConnectedException e)
                {
                    logger.Error("Unable to establish connection to server", e);
                }
                catch (UnauthorizedException e)
                {
                    logger.ErrorFormat("Error occured while refreshing user {0} data, user most likely deleted on server", oAuthInfo.UserId, e);
                    // This record's user is marked "deleted" locally, and the loop goes on to the
                    // next record.
                    userPersistence.SetStatus(oAuthInfo.UserId, "deleted");
                }
                catch (RestClientException e)
                {
                    // Any other REST failure is only logged, and the loop continues with the next
                    // record.
                    logger.ErrorFormat("Error retrieving logged in user data: {0}", e.Message, e);
                }
            }
        }

        /// <summary>
        /// Only the first matching state shows a dialog. A role change for a user who is not
        /// deleted, blocked or guest shows none.
        /// </summary>
        private void ShowUserUpdatedDialog(UserData user)
        {
            if (user.IsDeleted())
            {
                ShowDeletedUserDialog(GetTenantName(user.TenantId));
            }
            else if (user.IsBlocked())
            {
                ShowBlockedUserDialog(GetTenantName(user.TenantId));
            }
            else if (user.IsGuest())
            {
                ShowGuestUserDialog(GetTenantName(user.TenantId));
            }
        }

        private string GetTenantName(string tenantId)
        {
            // A tenant missing locally gives a null name, which string.Format renders as empty
            // text in the message.
            return tenantPersistence.Load(tenantId)?.Name;
        }

        private bool ShowBlockedUserDialog(string tenantName)
        {
            string blockedMessage = string.Format(BlockedUserDialogContent, tenantName);
            // Returns false when no notification handler is registered. The caller ignores the
            // result.
            return Notifications.OnUserNotification?.Invoke(BlockedUserDialogHeader, blockedMessage) ?? false;
        }

        private bool ShowDeletedUserDialog(string tenantName)
        {
            string deletedMessage = string.Format(DeletedUserDialogContent, tenantName);
            return Notifications.OnUserNotification?.Invoke(DeletedUserDialogHeader, deletedMessage) ?? false;
        }

        private bool ShowGuestUserDialog(string tenantName)
        {
            string blockedMessage = string.Format(GuestUserDialogContent, tenantName);
            return Notifications.OnUserNotification?.Invoke(GuestUserDialogHeader, blockedMessage) ?? false;
        }
    }
}
