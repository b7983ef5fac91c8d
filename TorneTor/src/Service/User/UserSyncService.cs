/*
 * Groups the user status check and the user settings refresh, in that order, as components of a
 * composite service. The service is set up with the guest-role check interval and normal thread
 * priority.
 */
using TorneTor.Resource;
using Ninject;
using System.Threading;
using TorneTor.Common.Config;
using TorneTor.Common;

namespace TorneTor.Service.User
{
    public class UserSyncService : CompositeService
    {
        [Inject]
        public UserSyncService(UserStatusService userStatusService,
                               UserSettingsService tenantSettingsService,
                               UncaughtExceptionResource uncaughtExceptionResource)
            : base(uncaughtExceptionResource, Constants.GuestRoleCheckInterval, ThreadPriority.Normal)
        {
            Components = new IServiceComponent[] { userStatusService, tenantSettingsService };
        }
    }
}
