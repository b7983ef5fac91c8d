/*
 * Shows the stored login emails in a list and lets the user add or remove logins. Load fills the
 * list from persisted users. Adding opens a login window whose success callback appends the email,
 * may show a duplicate-tenant notification and refreshes the settings window passed to Register.
 * Removing asks for confirmation and logs the login out. When the last login is gone, it closes
 * the host window and asks for the login window to be shown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorneTor;
using TorneTor.Localization;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Resources;
using Ninject;
using DesktopClient.Tray.Windows.Dialog;
using DesktopClient.Tray.Windows.Login;

namespace DesktopClient.Tray.Windows.Settings.Tabs
{
    /// <summary>
    ///     Interaction logic for LoginSettingsTab.xaml
    /// </summary>
    public partial class LoginSettingsTab : TabItem, SettingsTab
    {
        /// <summary>
        /// Set by Register. The add-login callback and RemoveLogin call Refresh on it, so Register
        /// must run before either or the call throws on null.
        /// </summary>
        private ISettingsWindow settingsWindow;

        public LoginSettingsTab()
        {
            InitializeComponent();
            LoginText.Text = String.Format(Messages.AddLoginText, Assets.Tenants);
        }

        public void Load()
        {
            UserPersistence userPersistence = AppConfig.Bindings.Get<UserPersistence>();

            // Distinct lists an email once even when several stored users share it. Items are
            // appended without clearing the list, so each call adds to whatever is already there.
            foreach (var email in userPersistence.LoadAllUsers().Select(u => u.Email).Distinct())
            {
                LoginList.Items.Add(email);
            }
        }

        public void Save()
        {

        }

        public void SetNoActiveUserView()
        {
            Visibility = Visibility.Collapsed;
        }

        public bool Validate()
        {
            return true;
        }

        private void AddLogin_Click(object sender, RoutedEventArgs e)
        {
            // Only one login window at a time: a click while one is open does nothing.
            if (LoginWindow.IsShowing()) return;

            var loginWindow = AppConfig.Bindings.Get<LoginWindow>();
            loginWindow.Title = Messages.AddLogin;
            loginWindow.Show();
            // The handler is attached after Show, which returns at once rather than waiting for
            // the window to close.
            loginWindow.OnSuccess += email =>
            {
                LoginList.Items.Add(email);

                // Result is read from the same window instance that raised the event.
                if (loginWindow.Result.DuplicateTenants.Any())
                {
                    ShowDuplicateTenantNotification(loginWindow);
                }
                settingsWindow.Refresh();
            };
        }

        private static void ShowDuplicateTenantNotification(LoginWindow loginWindow)
        {
            var tenantNames = string.Join(", ", loginWindow.Result.DuplicateTenants.Select(t => t.Name));
            var notification = new Notification();
            notification.SetTitle(String.Format(Messages.DuplicateTenantsTitle, Assets.Tenants));
            notification.SetMessage(String.Format(Messages.DuplicateTenantsMessage, Assets.Tenants, tenantNames));
            notification.Show();
        }

        private void RemoveLogin(object sender, MouseButtonEventArgs e)
        {
            var login = (sender as Image)?.Tag as string;

            // A sender that is not an Image, an Image whose Tag is not a string, or a declined
            // dialog all leave the list untouched.
            if (login == null || !RemoveLoginConfirmed(login)) return;
          
            AppConfig.Bindings.Get<Core>().Logout(login);
            LoginList.Items.Remove(login);

            // With no logins left the host window closes and the login window is requested
            // instead. The null-conditional Invoke does nothing when no handler is set.
            if (LoginList.Items.Count == 0)
            {
                Window.GetWindow(this)?.Close();
                Notifications.ShowLoginWindow?.Invoke();
            }
            else
            {
                settingsWindow.Refresh();
            }
        }

        private static bool RemoveLoginConfirmed(string login)
        {
            var dialog = new QuestionDialog();
            dialog.SetTitle(Messages.RemoveLoginTitle);
            dialog.SetMessage(string.Format(Messages.RemoveLoginMessage, login));
            dialog.SetDescription(string.Format(Messages.RemoveLoginDescription, Assets.Tenants));
            // ShowDialog yields null when no dialog result was set, and that counts as not
            // confirmed.
            return dialog.ShowDialog() ?? false;
        }

        public void Register(ISettingsWindow settingsWindow)
        {
            this.settingsWindow = settingsWindow;
        }

        public void Refresh()
        {
            
        }
    }
}
