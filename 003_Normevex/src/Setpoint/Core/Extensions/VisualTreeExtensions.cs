/*
 * Search helpers for the WPF visual tree. FindVisualChildren walks downward lazily and
 * depth-first, yielding every descendant of type T. FindVisualParent walks upward one parent at a
 * time and returns the first ancestor of type T that passes an optional filter.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;

namespace Setpoint.Core.Extensions
{
    public static class VisualTreeExtensions
    {
        public const int WmExitSizeMove = 562;

        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                // Each child is yielded before its own descendants and before the next sibling,
                // and the recursion goes on beneath a match. For Grid > Border > TextBox, calling
                // this on the Grid with FrameworkElement yields Border, then TextBox.
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        public static T FindVisualParent<T>(this System.Windows.DependencyObject child,
                Func<T, bool> filter = null) where T : System.Windows.DependencyObject
        {
            if (child == null)
            {
                throw new System.ArgumentNullException(
                "child", "The element to search fo the parent can not be null.");
            }

            // The search starts at the parent, so the element passed in is never returned, and
            // reaching the root yields null.
            System.Windows.DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
            if (parent == null)
            {
                return null;
            }

            T parentAsT = parent as T;
            if (parentAsT != null)
            {
                if (filter == null || true.Equals(filter.Invoke(parentAsT)))
                {
                    return parentAsT;
                }
            }

            return FindVisualParent<T>(parent, filter);
        }
    }
}
