/*
 * Finds which items of a ListBox are on screen. It maps each generated item container into the
 * list box's coordinates and tests the container's corners.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.Tray.Extensions
{
    public static class ListBoxExtensions
    {
        public static IEnumerable<object> GetVisibleItems(this ListBox listBox)
        {
            foreach (var item in listBox.Items)
            {
                // Items without a realized container, such as ones virtualization has not
                // generated, get null here and are skipped.
                var container = (ListBoxItem) listBox.ItemContainerGenerator.ContainerFromItem(item);
                if (container != null && IsItemVisible(container, listBox))
                {
                    yield return item;
                }
            }
        }

        private static bool IsItemVisible(FrameworkElement element, FrameworkElement container)
        {
            if (!element.IsVisible)
            {
                return false;
            }

            var bounds = element.TransformToAncestor(container).TransformBounds(new Rect(0.0, 0.0, element.ActualWidth, element.ActualHeight));
            var rect = new Rect(0.0, 0.0, container.ActualWidth, container.ActualHeight);
            // An item counts as visible when either corner lies inside. For example, a 30-high
            // item at y -10 has its bottom-right corner at y 20, which is inside a 100-high list
            // box.
            return rect.Contains(bounds.TopLeft) || rect.Contains(bounds.BottomRight);
        }
    }
}
