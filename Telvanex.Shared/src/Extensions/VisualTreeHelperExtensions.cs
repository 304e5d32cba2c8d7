/*
 * WPF visual-tree search helpers: one walks up from an element to the nearest ancestor of a given
 * type, and two search down depth-first for the first descendant of a type, one of them also
 * requiring a predicate to hold.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telvanex.Shared.Extensions
{
    public static class VisualTreeHelperExtensions
    {
        /// <summary>
        /// The start element itself counts as a match; otherwise it recurses through visual parents
        /// and returns null once the root is passed without a match.
        /// </summary>
        public static T FindVisualParent<T>(this DependencyObject child) where T : DependencyObject
        {
            if (child is T parent)
            {
                return parent;
            }
            var next_parent = VisualTreeHelper.GetParent(child);
            return next_parent is not null ? (FindVisualParent<T>(next_parent)) : default;
        }

        public static T FindFirstChild<T>(this DependencyObject parent) where T : FrameworkElement
        {
            if (parent == null)
            {
                return default;
            }

            // Depth-first pre-order: each child is tested before its own subtree, and the loop
            // stops at the first hit, so an earlier sibling's whole subtree is searched before a
            // later sibling.
            var count = VisualTreeHelper.GetChildrenCount(parent);
            T foundChild = null;
            for (var i = 0; i < count && foundChild == null; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                // Only descendants are tested, never the parent passed in.
                foundChild = child as T;
                if (foundChild == null)
                {
                    foundChild = child?.FindFirstChild<T>();
                }
            }
            return foundChild;
        }

        public static T FindFirstChild<T>(this DependencyObject parent, Func<T, bool> condition) where T : FrameworkElement
        {
            if (parent == null)
            {
                return default;
            }

            var count = VisualTreeHelper.GetChildrenCount(parent);
            T foundChild = null;
            for (var i = 0; i < count && foundChild == null; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                // A child of type T that fails the condition is still searched below, so matching
                // descendants beneath it can be found.
                if (child is T t && condition(t))
                {
                    foundChild = t;
                }
                else
                {
                    foundChild = child?.FindFirstChild(condition);
                }
            }
            return foundChild;
        }
    }
}
