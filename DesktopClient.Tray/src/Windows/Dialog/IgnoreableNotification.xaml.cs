/*
 * Notification variant that shows the "don't show again" checkbox and reports whether it was
 * ticked.
 */
using System.Windows;


namespace DesktopClient.Tray.Windows.Dialog
{
    public class IgnoreableNotification : Notification
    {
        public IgnoreableNotification()
        {
            this.DontShowAgainCheckbox.Visibility = Visibility.Visible;
        }

        public bool IsDontShowAgainChecked()
        {
            // An indeterminate checkbox counts as not ticked.
            if (!this.DontShowAgainCheckbox.IsChecked.HasValue)
            {
                return false;
            }

            return this.DontShowAgainCheckbox.IsChecked.Value;
        }
    }
}
