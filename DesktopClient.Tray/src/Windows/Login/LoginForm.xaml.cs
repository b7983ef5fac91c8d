using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using DesktopClient.Tray.Windows.Tray;

namespace DesktopClient.Tray.Windows.Login
{
    public partial class LoginForm : UserControl
    {
        /// <summary>
        /// Called with e-mail and password when the user submits the form.
        /// </summary>
        public Action<string, string> AuthenticateCallback { get; set; }

        public LoginForm()
        {
            InitializeComponent();
        }

        private void SetDisabled()
        {
            IsEnabled = false;
            Effect = new BlurEffect { Radius = 20 };
        }

        private void SetEnabled()
        {
            IsEnabled = true;
            Effect = null;
        }

        private void SubmitLogin(object sender, MouseButtonEventArgs e)
        {
            Submit();
        }

        private void Submit(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Submit();
            }
        }

        /// <summary>
        /// A blank e-mail or password is ignored. Otherwise the form stays disabled until Reset or
        /// SetLoginFailed runs, or the window closes on success.
        /// </summary>
        private void Submit()
        {
            if (String.IsNullOrWhiteSpace(Email.Text) || String.IsNullOrEmpty(Password.Password))
            {
                return;
            }
            SetDisabled();
            AuthenticateCallback(Email.Text.Trim(), Password.Password);
        }

        /// <summary>
        /// Back to the empty form, keeping the e-mail.
        /// </summary>
        public void Reset()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                ErrorMessage.Text = "";
                Password.Clear();
                SetEnabled();
            }));
        }

        /// <summary>
        /// Runs on the UI thread through Dispatcher.Invoke so the authentication code can call it.
        /// </summary>
        public void SetLoginFailed(string message)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                ErrorMessage.Text = message;
                Password.Clear();
                SetEnabled();
            }));
        }

        /// <summary>
        /// Offered when the server can't be reached, so the proxy can be set.
        /// </summary>
        public void ShowSettingsButton()
        {
            Dispatcher.Invoke(new Action(() => SettingsButton.Visibility = Visibility.Visible));
        }

        private void OpenSettings(object sender, MouseButtonEventArgs e)
        {
            ContextMenuActions.ShowSettingsWindow();
        }
    }
}
