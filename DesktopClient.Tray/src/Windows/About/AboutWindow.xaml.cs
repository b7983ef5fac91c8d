/*
 * Shows the About window with the application title and version, plus a clickable notice when an
 * update is known and updating is enabled. Clicking the notice opens the update window with the
 * UpdateInfo stored by the last Show call, then hides this window. A static flag records whether
 * the window is open. Show, Hide, Close and the Closing event all set it, and IsVisible reads it,
 * so every instance sees the same value.
 */
using System;
using System.Windows;
using TorneTor.Resource;
using TorneTor.Resources;
using TorneTor.Utils;
using System.Windows.Controls;
using DesktopClient.Tray.Windows.Update;
using Ninject;
using DesktopClient.Tray.Extensions;
using TorneTor.Localization;
using TorneTor.Common.Config;
using TorneTor.Model.Update;

namespace DesktopClient.Tray.Windows.About
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window, IAboutWindow
    {
        /// <summary>
        /// Static, so shared by every AboutWindow instance rather than kept per window.
        /// </summary>
        private static bool visible = false;

        private UpdateInfo updateInfo;

        public AboutWindow()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Hidden rather than Collapsed keeps the notice's layout space reserved until
            // ShowNewVersionAvailable reveals it.
            updateAvailable.Visibility = Visibility.Hidden;
            Closing += WindowClosing;
        }

        private void WindowClosing(System.Object sender, System.ComponentModel.CancelEventArgs e)
        {
            visible = false;
        }

        public void Show(UpdateInfo update)
        {
            // Kept so the click handler can pass the same update to the update window later.
            updateInfo = update;

            visible = true;
            base.Show();

            aboutTitle.Content = GetTitle();
            aboutVersion.Content = $"{Messages.Version} {Constants.ApplicationVersion}";

            // The notice appears only when an update was passed in and both update checks in
            // IsUpdatingEnabled pass.
            if (update != null && IsUpdatingEnabled())
            {
                ShowNewVersionAvailable(update);
            }
        }

        private bool IsUpdatingEnabled()
        {
            // Updating counts as enabled only when the environment does not disable updates and
            // the user setting to check automatically is on.
            return !AppEnvironmentUtils.GetDisableUpdates() && AppConfig.Bindings.Get<SettingsResource>().AutomaticallyCheckForUpdates;
        }

        private static string GetTitle()
        {
            var title = $"{Assets.ApplicationName} {Messages.Desktop}";

            if (Constants.IsUsingDevProps)
            {
                title += " DEVELOPER";
            }

            return title;
        }

        private void ShowNewVersionAvailable(UpdateInfo update)
        {
            updateAvailable.Text = $"{Messages.NewVersionAvailable}, {Messages.Version} {update.Version}";
            updateAvailable.Visibility = Visibility.Visible;
            // The click handler is attached here, so the notice reacts to clicks only after an
            // update has been shown.
            updateAvailable.MouseUp += UpdateAvailable_MouseUp;
        }

        private void UpdateAvailable_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                AppConfig.Bindings.Get<IUpdateWindow>().Show(updateInfo);
            });
            // Calls this class's Hide, so the shared visible flag is cleared along with hiding.
            Hide();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link's absolute URI as a new process. Marking the event handled stops the
            // Hyperlink's own navigation.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Declared with new rather than override, so the flag is updated only when Hide or Close
        /// is called through an AboutWindow-typed reference.
        /// </summary>
        public new void Hide()
        {
            base.Hide();
            visible = false;
        }

        public new void Close()
        {
            visible = false;
            base.Close();
        }

        public bool IsVisible()
        {
            return visible;
        }
    }
}
