/*
 * Second-factor entry form. A non-blank code, submitted by click or Return, disables and blurs the
 * form and goes to AuthenticateCallback. The owner reports a rejection through SetLoginFailed,
 * which clears the code and re-enables the form. Cancel clears both fields before calling
 * CancelCallback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace DesktopClient.Tray.Windows.Login
{
    public partial class TotpForm : UserControl
    {
        public Action<string> AuthenticateCallback { get; set; }
        public Action CancelCallback { get; set; }

        public TotpForm()
        {
            InitializeComponent();
        }

        private void SetDisabled()
        {
            IsEnabled = false;
            // Disabling plus blur marks the form busy while a code is checked, which blocks repeat
            // submits.
            Effect = new BlurEffect { Radius = 20 };
        }

        public void SetEnabled()
        {
            IsEnabled = true;
            Effect = null;
        }

        public string getTotpValue()
        {
            return Totp.Text;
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

        private void Submit()
        {
            // Blank or whitespace-only input is ignored, and the form stays enabled.
            if (String.IsNullOrWhiteSpace(Totp.Text))
            {
                return;
            }
            SetDisabled();
            // AuthenticateCallback must be set here; the form stays disabled until SetLoginFailed
            // or SetEnabled runs.
            AuthenticateCallback(Totp.Text);
        }

        internal void SetLoginFailed(string message)
        {
            // Marshalled through the Dispatcher, so a failure can be reported from any thread.
            Dispatcher.Invoke(new Action(() =>
            {
                ErrorMessage.Text = message;
                Totp.Text = "";
                SetEnabled();
            }));
        }

        private void Cancel(object sender, MouseButtonEventArgs e)
        {
            Totp.Text = "";
            ErrorMessage.Text = "";
            // The owner's cancel handler runs after the fields are cleared.
            CancelCallback?.Invoke();
        }
    }
}
