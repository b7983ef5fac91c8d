/*
 * Login dialog for a password sign-in, with a second TOTP step when the server demands one. The
 * login form passes email and password to Authenticate. An MFA challenge swaps in the TOTP form
 * bound to that challenge, and cancelling it returns through Reset. A granted OAuth result goes to
 * Core.Login, whose LoginResult decides between closing and firing OnSuccess or showing an error.
 */
using System;
using System.Linq;
using System.Windows;
using TorneTor.Localization;
using TorneTor.Resource;
using TorneTor.Resources;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Exceptions;
using Ninject;

namespace DesktopClient.Tray.Windows.Login
{
    public partial class LoginWindow
    {
        public Action<string> OnSuccess { get; set; }
        public LoginResult Result { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();

            // Password submits go to Authenticate, and TOTP cancel goes to Reset.
            loginForm.AuthenticateCallback = Authenticate;
            totpForm.CancelCallback = new Action(Reset);
        }

        public static bool IsShowing()
        {
            // Only loaded windows count, so one that is constructed but not shown is ignored.
            return Application.Current.Windows.OfType<LoginWindow>().Where(w => w.IsLoaded).Any();
        }

        private void Reset()
        {
            // Drops the TOTP handler and the MFA context it captured before returning to the
            // password form.
            totpForm.AuthenticateCallback = null;
            Dispatcher.Invoke(new Action(() =>
            {
                loginForm.Reset();
                loginForm.Visibility = Visibility.Visible;
                totpForm.Visibility = Visibility.Hidden;
            }));
        }

        private void Authenticate(string email, string password)
        {
            try
            {
                OAuthInfo oAuthInfo = GetOAuthRestClient().Authenticate(email, password);
                Login(email, oAuthInfo);
            }
            catch (MfaRequiredException e)
            {
                // The closure keeps the challenge context and email, so the TOTP step finishes
                // this same sign-in.
                totpForm.AuthenticateCallback = totp => AuthenticateTotp(e.Context, email, totp);
                Dispatcher.Invoke(new Action(() =>
                {
                    totpForm.SetEnabled();
                    totpForm.Visibility = Visibility.Visible;
                    loginForm.Visibility = Visibility.Hidden;
                }));
            }
            catch (ProxyAuthenticationException)
            {
                // Proxy failures and general REST failures also reveal the settings button; wrong
                // credentials only show the message.
                loginForm.SetLoginFailed(string.Format(Messages.ProxyAuthenticationError, Assets.ApplicationName));
                loginForm.ShowSettingsButton();
            }
            catch (UnauthorizedException)
            {
                loginForm.SetLoginFailed(Messages.EmailPasswordIncorrect);
            }
            catch (RestClientException)
            {
                loginForm.SetLoginFailed(Messages.ServerConnectError);
                loginForm.ShowSettingsButton();
            }
            catch (Exception)
            {
                loginForm.SetLoginFailed(Messages.UnexpectedError);
            }
        }

        private void AuthenticateTotp(ExtendedOAuthContext context, string email, string totp)
        {
            ExtendedOAuthRestClient client = GetOAuthRestClient();
            try
            {
                OAuthInfo oAuthInfo = client.AuthenticateTotp(context, totp);
                Login(email, oAuthInfo);
            }
            catch (UnauthorizedException)
            {
                // A rejected code keeps the TOTP form up for another try against the same
                // challenge.
                totpForm.SetLoginFailed(Messages.TotpIncorrect);
            }
            catch (Exception)
            {
                // Other failures go back to the password form. The TOTP form stays disabled but
                // hidden, and the MFA branch re-enables it before showing it again.
                Dispatcher.Invoke(new Action(() =>
                {
                    totpForm.Visibility = Visibility.Hidden;
                    loginForm.Visibility = Visibility.Visible;
                }));
                loginForm.SetLoginFailed(Messages.UnexpectedError);
            }
        }

        private void Login(string email, OAuthInfo oAuthInfo)
        {
            Result = AppConfig.Bindings.Get<Core>().Login(oAuthInfo);
            // Zero added tenants is treated as a failure. The message depends on whether any
            // tenants were duplicates.
            if (!Result.AddedTenants.Any())
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    totpForm.Visibility = Visibility.Hidden;
                    loginForm.Visibility = Visibility.Visible;
                }));
                if (Result.DuplicateTenants.Any())
                {
                    loginForm.SetLoginFailed(string.Format(Messages.AllTenantsAlreadyAdded, Assets.Tenants));
                }
                else
                {
                    loginForm.SetLoginFailed(string.Format(Messages.NoSyncableTenantsError, Assets.Tenants));
                }
                return;
            }

            // The window closes before OnSuccess runs, and callback exceptions are swallowed, so a
            // failing handler cannot keep the dialog open.
            Dispatcher.Invoke(new Action(Close));

            try
            {
                OnSuccess?.Invoke(email);
            }
            catch
            {
                // ignored
            }
        }

        private ExtendedOAuthRestClient GetOAuthRestClient()
        {
            // Resolved from the Ninject bindings on every call.
            return AppConfig.Bindings.Get<ExtendedOAuthRestClient>();
        }
    }
}
