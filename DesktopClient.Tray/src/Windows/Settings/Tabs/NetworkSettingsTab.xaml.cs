/*
 * Edits bandwidth limits and proxy settings, reading from and writing back to the SettingsResource
 * it fetches on construction. Load copies stored values into the controls and locks those whose
 * registry flags are set. Validate checks the enabled limit boxes against a minimum and toggles
 * their error labels, and Save writes the controls back only while the tab is visible. Key
 * handlers keep the limit boxes numeric and step their values up and down. The proxy radio buttons
 * and credentials checkbox show or hide the credential fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorneTor.Localization;
using TorneTor.Resource;
using TorneTor.Utils;
using log4net;
using Ninject;
using DesktopClient.Tray.Utils;

namespace DesktopClient.Tray.Windows.Settings.Tabs
{
    /// <summary>
    ///     Interaction logic for NetworkSettingsTab.xaml
    /// </summary>
    public partial class NetworkSettingsTab : TabItem, SettingsTab
    {
        private readonly ILog logger = LogManager.GetLogger(typeof(NetworkSettingsTab));

        /// <summary>
        /// Smallest limit Validate accepts and the floor the down keys clamp to. A stored limit of
        /// 0 means no limit is set.
        /// </summary>
        private const int MIN_RATE_LIMIT = 10;
        /// <summary>
        /// Amount the up and down keys add or subtract per press.
        /// </summary>
        private const int RATE_LIMIT_STEP = 10;

        private readonly SettingsResource settingsResource;

        public NetworkSettingsTab()
        {
            settingsResource = AppConfig.Bindings.Get<SettingsResource>();

            InitializeComponent();
            // Both labels state the same minimum and stay hidden or visible as Validate decides.
            DownloadErrorLabel.Content = string.Format(Messages.RateLimitValidationMessage, MIN_RATE_LIMIT);
            UploadErrorLabel.Content = string.Format(Messages.RateLimitValidationMessage, MIN_RATE_LIMIT);

            InitializeListeners();
        }

        private void InitializeListeners()
        {
            DownloadLimit.KeyDown += Limit_KeyDown;
            UploadLimit.KeyDown += Limit_KeyDown;

            DownloadLimit.LostFocus += Limit_LostFocus;
            UploadLimit.LostFocus += Limit_LostFocus;

            // The button belongs to the TestConnection control, so its click is wired here in
            // code.
            TestConnection.Button.Click += TestConnectionButton_Clicked;
            
        }

        public void Load()
        {
            LoadRateLimitSettings();
            LoadProxySettings();
        }

        /// <summary>
        /// Only enabled boxes are checked, so a limit whose checkbox is cleared passes whatever
        /// text it holds. Each box must parse as an int of at least MIN_RATE_LIMIT: "5" fails and
        /// shows its label, while "10" passes and hides it. Both boxes are checked even after the
        /// first fails, so both labels are updated on every call.
        /// </summary>
        public bool Validate()
        {
            bool result = true;

            try
            {
                if (DownloadLimit.IsEnabled)
                {
                    int downloadLimit;

                    if (Int32.TryParse(DownloadLimit.Text, out downloadLimit) && downloadLimit >= MIN_RATE_LIMIT)
                    {
                        DownloadErrorLabel.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        DownloadErrorLabel.Visibility = Visibility.Visible;
                        result = false;
                    }
                }

                if (UploadLimit.IsEnabled)
                {
                    int uploadLimit;

                    if (Int32.TryParse(UploadLimit.Text, out uploadLimit) && uploadLimit >= MIN_RATE_LIMIT)
                    {
                        UploadErrorLabel.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        UploadErrorLabel.Visibility = Visibility.Visible;
                        result = false;
                    }
                }
            }
            catch (FormatException)
            {
                result = false;
            }
            catch (OverflowException)
            {
                result = false;
            }

            return result;
        }

        public void Save()
        {
            // A collapsed or hidden tab writes nothing, leaving the stored settings as they were.
            if (Visibility == Visibility.Visible)
            {
                SaveRateLimitSettings();
                SaveProxySettings();
            }
        }

        public void SetNoActiveUserView()
        {
            // Hides only the bandwidth group and selects this tab, leaving the proxy part usable.
            bandwidthSettings.Visibility = Visibility.Collapsed;
            IsSelected = true;
        }
        private void LoadRateLimitSettings()
        {
            int downloadRateLimit = settingsResource.DownloadRateLimit;

            // A stored 0 leaves the box disabled. Any other value enables it, ticks its checkbox
            // and shows the number.
            if (downloadRateLimit != 0)
            {
                EnableDownloadLimit();
                DownloadLimitCheckBox.IsChecked = true;
                DownloadLimit.Text = string.Format("{0}", downloadRateLimit);
            }
            else
            {
                DisableDownloadLimit();
            }

            // Locking happens after the values are loaded, so a locked control still shows the
            // stored setting.
            if (AppEnvironmentUtils.IsDownloadLimitFlagSetInRegistry)
            {
                WpfUtils.AdminLockControls(DownloadLimitCheckBox, DownloadLimit);
            }

            int uploadRateLimit = settingsResource.UploadRateLimit;

            if (uploadRateLimit != 0)
            {
                EnableUploadLimit();
                UploadLimitCheckBox.IsChecked = true;
                UploadLimit.Text = string.Format("{0}", uploadRateLimit);
            }
            else
            {
                DisableUploadLimit();
            }

            if (AppEnvironmentUtils.IsUploadLimitFlagSetInRegistry)
            {
                WpfUtils.AdminLockControls(UploadLimitCheckBox, UploadLimit);
            }
        }

        private void LoadProxySettings()
        {
            if (AppEnvironmentUtils.IsUseDefaultProxyFlagSetInRegistry)
            {
                Control[] controls = { DefaultProxyButton, NoProxyButton };

                WpfUtils.AdminLockControls(controls);
            }

            // The radio buttons are set before the credentials check below, which reads
            // NoProxyButton.
            if (settingsResource.UseDefaultProxy)
            {
                DefaultProxyButton.IsChecked = true;
            }
            else
            {
                NoProxyButton.IsChecked = true;
            }

            if (AppEnvironmentUtils.IsProxyUsernameFlagSetInRegistry)
            {
                WpfUtils.AdminLockControl(ProxyUsername);
            }

            if (AppEnvironmentUtils.IsProxyPasswordFlagSetInRegistry)
            {
                WpfUtils.AdminLockControl(ProxyPassword);
            }

            var proxyUsername = settingsResource.ProxyUserName;
            var proxyPassword = settingsResource.ProxyPassword;

            // Either value being non-null ticks the checkbox, so a stored username with no
            // password still shows both fields. The fields stay collapsed when No proxy is
            // selected.
            if (proxyPassword != null || proxyUsername != null)
            {
                ProxyCredentialsCheckbox.IsChecked = true;

                ProxyUsername.Text = proxyUsername;
                ProxyPassword.Password = proxyPassword;

                ProxyCredentials.Visibility = NoProxyButton.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                ProxyCredentials.Visibility = Visibility.Collapsed;
            }
        }

        private void SaveRateLimitSettings()
        {
            if (DownloadLimitCheckBox.IsChecked == true)
            {
                // Int32.Parse throws on text that is not a whole number, so this depends on
                // Validate having passed; a checked box holding "abc" would throw here.
                settingsResource.DownloadRateLimit = Int32.Parse(DownloadLimit.Text);
            }
            else
            {
                settingsResource.DownloadRateLimit = 0;
            }

            if (UploadLimitCheckBox.IsChecked == true)
            {
                settingsResource.UploadRateLimit = Int32.Parse(UploadLimit.Text);
            }
            else
            {
                settingsResource.UploadRateLimit = 0;
            }
        }

        private void SaveProxySettings()
        {
            settingsResource.UseDefaultProxy = DefaultProxyButton.IsChecked ?? false;

            // The checkbox is visible only while the default proxy is chosen:
            // DefaultProxyButton_Checked shows it and NoProxyButton_Checked collapses it. Picking
            // No proxy, or clearing the checkbox, stores null for both username and password.
            if (ProxyCredentialsCheckbox.Visibility == Visibility.Visible)
            {
                if (ProxyCredentialsCheckbox.IsChecked ?? false)
                {
                    settingsResource.ProxyUserName = ProxyUsername.Text;
                    settingsResource.ProxyPassword = ProxyPassword.Password;
                }
                else
                {
                    settingsResource.ProxyUserName = null;
                    settingsResource.ProxyPassword = null;
                }
            }
            else
            {
                settingsResource.ProxyUserName = null;
                settingsResource.ProxyPassword = null;
            }
        }

        private void EnableDownloadLimit()
        {
            DownloadLimit.IsEnabled = true;
        }

        private void DisableDownloadLimit()
        {
            DownloadLimit.IsEnabled = false;
        }

        private void EnableUploadLimit()
        {
            UploadLimit.IsEnabled = true;
        }

        private void DisableUploadLimit()
        {
            UploadLimit.IsEnabled = false;
        }

        /// <summary>
        /// Handles every key on either limit box, so sender is always one of the two TextBoxes.
        /// Step keys are marked handled so no character reaches the text, and the caret is moved to
        /// the end after each step.
        /// </summary>
        private void Limit_KeyDown(object sender, KeyEventArgs e)
        {
            var textBox = (TextBox)sender;

            switch (e.Key)
            {
                case Key.PageUp:
                case Key.Up:
                case Key.Add:
                case Key.VolumeUp:
                case Key.OemPlus:
                    e.Handled = true;
                    try
                    {
                        // "30" becomes "40". If parsing fails, an empty box becomes "10" and other
                        // unparsable text is left as it is.
                        textBox.Text = string.Format("{0}", Int32.Parse(textBox.Text) + RATE_LIMIT_STEP);
                    }
                    catch (Exception)
                    {
                        if (textBox.Text.IsNullOrEmpty())
                        {
                            textBox.Text = string.Format("{0}", RATE_LIMIT_STEP);
                        }
                    }
                    textBox.CaretIndex = textBox.Text.Length;
                    break;

                case Key.PageDown:
                case Key.Down:
                case Key.Subtract:
                case Key.VolumeDown:
                case Key.OemMinus:
                    e.Handled = true;
                    try
                    {
                        int newValue = Int32.Parse(textBox.Text) - RATE_LIMIT_STEP;
                        // Values are clamped to the minimum: "35" becomes "25", "15" would give 5
                        // and becomes "10", and "10" stays "10". An empty box becomes "10".
                        textBox.Text = string.Format("{0}", (newValue > MIN_RATE_LIMIT) ? newValue : MIN_RATE_LIMIT);
                    }
                    catch (Exception)
                    {
                        if (textBox.Text.IsNullOrEmpty())
                        {
                            textBox.Text = string.Format("{0}", MIN_RATE_LIMIT);
                        }
                    }
                    textBox.CaretIndex = textBox.Text.Length;
                    break;

                default:
                    // Keys outside the top-row digits D0 to D9 that reach this handler are
                    // swallowed. A 0 typed into an empty box inserts the minimum instead, so the
                    // text never starts with a zero.
                    if (e.Key < Key.D0 || e.Key > Key.D9)
                    {
                        e.Handled = true;
                    }
                    else if (e.Key == Key.D0 && textBox.Text.IsNullOrEmpty())
                    {
                        textBox.Text = string.Format("{0}", MIN_RATE_LIMIT);
                        textBox.CaretIndex = textBox.Text.Length;

                        e.Handled = true;
                    }
                    break;
            }
        }

        private void Limit_LostFocus(object sender, RoutedEventArgs e)
        {
            Validate();
        }

        /// <summary>
        /// Blocks copy, cut and paste on the limit boxes, so pasted text cannot bypass the digit
        /// filter above.
        /// </summary>
        private void Limit_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Copy ||
                e.Command == ApplicationCommands.Cut ||
                e.Command == ApplicationCommands.Paste)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows the credential fields. The Unchecked handler below hides them again.
        /// </summary>
        private void ProxyPassword_Checked(object sender, RoutedEventArgs e)
        {
            ProxyCredentials.Visibility = Visibility.Visible;
        }

        private void ProxyPassword_Unchecked(object sender, RoutedEventArgs e)
        {
            ProxyCredentials.Visibility = Visibility.Collapsed;
        }

        private void NoProxyButton_Checked(object sender, RoutedEventArgs e)
        {
            ProxyCredentialsCheckbox.Visibility = Visibility.Collapsed;
            ProxyCredentials.Visibility = Visibility.Collapsed;
        }

        private void DefaultProxyButton_Checked(object sender, RoutedEventArgs e)
        {
            // Shows the checkbox again when switching back from No proxy. The fields reappear only
            // if the checkbox was left ticked.
            ProxyCredentialsCheckbox.Visibility = Visibility.Visible;
            if (ProxyCredentialsCheckbox.IsChecked == true)
            {
                ProxyCredentials.Visibility = Visibility.Visible;
            }
        }

        private void TestConnectionButton_Clicked(object sender, RoutedEventArgs e)
        {
            // Tests with the values currently in the controls, which need not be saved yet.
            TestConnection.TestConnection(
                useDefaultProxy: DefaultProxyButton.IsChecked == true,
                username: ProxyUsername.Text,
                password: ProxyPassword.Password);
        }

        private void RateLimitChecked(object sender, RoutedEventArgs e)
        {
            // Chooses the box by name prefix, so any checkbox whose name does not start with
            // "Download" acts on the upload limit.
            if ((sender as CheckBox).Name.StartsWith("Download"))
            {
                EnableDownloadLimit();
                return;
            }

            EnableUploadLimit();
        }

        private void RateLimitUnchecked(object sender, RoutedEventArgs e)
        {
            if ((sender as CheckBox).Name.StartsWith("Download"))
            {
                DisableDownloadLimit();
                return;
            }

            DisableUploadLimit();
        }

        /// <summary>
        /// This tab keeps no reference to the settings window.
        /// </summary>
        public void Register(ISettingsWindow settingsWindow)
        {

        }

        public void Refresh()
        {
            
        }
    }
}
