/*
 * Walks up the visual tree: GetVisualAncestors lazily yields each parent found by GetVisualParent,
 * nearest first.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TelmeVik.View
{
    internal static class TreeHelpers
    {
        public static IEnumerable<FrameworkElement> GetVisualAncestors(this FrameworkElement node)
        {
            FrameworkElement parent = node.GetVisualParent();
            while (parent != null)
            {
                yield return parent;
                parent = parent.GetVisualParent();
            }
        }

        public static FrameworkElement GetVisualParent(this FrameworkElement node)
        {
            // A parent that is not a FrameworkElement casts to null, ending the ancestor walk
            // early.
            return VisualTreeHelper.GetParent(node) as FrameworkElement;
        }
    }
}
