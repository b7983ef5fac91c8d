/*
 * WPF helpers for clearing focus, searching the visual tree and disabling controls with an
 * administrator tooltip.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorneTor.Localization;

namespace DesktopClient.Tray.Utils
{
    internal static class WpfUtils
    {
        public static void UnfocusControl(this IInputElement focusedControl)
        {
            if (focusedControl is DependencyObject obj)
            {
                // Clears logical focus in the element's focus scope as well as keyboard focus. An
                // input that is not a DependencyObject only loses keyboard focus.
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(obj), null);
            }
            Keyboard.ClearFocus();
        }

        public static T GetDescendantByType<T>(this Visual element) where T : Visual
        {
            if (element == null)
            {
                return default(T);
            }
            // The type match is exact, so subclasses of T are not returned. The search is
            // depth-first and stops at the first hit.
            if (element.GetType() == typeof(T))
            {
                return (T) (object) element;
            }
            T foundElement = default(T);

            if (element is FrameworkElement frameworkElement)
            {
                // Applying the template first creates its visual children, so controls that have
                // not been rendered yet can still be searched.
                frameworkElement.ApplyTemplate();
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                if ((foundElement = GetDescendantByType<T>(VisualTreeHelper.GetChild(element, i) as Visual)) != null)
                {
                    break;
                }
            }
            return foundElement;
        }

        public static void AdminLockControls(params Control[] _controls)
        {
            foreach (var control in _controls)
            {
                control.IsEnabled = false;
                // Tooltips are normally not shown on disabled controls, so this setting keeps the
                // explanation visible.
                ToolTipService.SetShowOnDisabled(control, true);
                control.ToolTip = Messages.SettingSetByAdministrator;
            }
        }

        public static void AdminLockControl(Control _control)
        {
            AdminLockControls(new Control[] {_control});
        }
    }
}
