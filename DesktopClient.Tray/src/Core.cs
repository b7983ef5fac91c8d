using TorneTor;
using TorneTor.Resource;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Service;
using log4net;
using Ninject;

namespace DesktopClient.Tray
{
    /// <summary>
    /// The core as the windows see it: starts and stops the user services, and signs logins in
    /// and out.
    /// </summary>
    public class Core
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(Core));

        private readonly UserServices userServices;
        private readonly LoginResource loginResource;
        private readonly LogoutResource logoutResource;

        [Inject]
        public Core(UserServices userServices, LoginResource loginResource, LogoutResource logoutResource)
        {
            this.userServices = userServices;
            this.loginResource = loginResource;
            this.logoutResource = logoutResource;
        }

        /// <summary>
        /// UserServices.Start runs the steps in their order (shell server before the services,
        /// mount after them) and rethrows a failure.
        /// </summary>
        public void Start()
        {
            logger.Info("Starting core.");
            userServices.Start();
        }

        public void Stop()
        {
            logger.Info("Stopping core.");
            userServices.Stop();
        }

        public LoginResult Login(OAuthInfo oAuthInfo)
        {
            return loginResource.Login(oAuthInfo);
        }

        /// <summary>
        /// Logs out every user of this email; their OAuth data is kept.
        /// </summary>
        public void Logout(string email)
        {
            loginResource.Logout(email);
        }

        /// <summary>
        /// Logs out every user with OAuth data and deletes that data, then offers the login window.
        /// </summary>
        public void LogoutAndShowLoginWindow()
        {
            logoutResource.Logout();
            Notifications.ShowLoginWindow?.Invoke();
        }
    }
}
