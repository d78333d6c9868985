/*
 * TabItem whose IsActive flag shows or hides both the tab header and its content. It also keeps
 * the parent TabControl's selection on an active tab.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Controls
{
    public class OptionalTabItem : TabItem
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register("IsActive", typeof(bool), typeof(OptionalTabItem), new UIPropertyMetadata(true, OnIsActiveChanged));

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        /// <summary>
        /// This runs only when the value actually changes. The default true set at construction
        /// neither selects the tab nor alters visibility.
        /// </summary>
        public static void OnIsActiveChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is OptionalTabItem item && e.NewValue is bool value)
            {
                var show = value ? Visibility.Visible : Visibility.Collapsed;
                item.Visibility = show;
                if (item.Content is UIElement element) 
                    element.Visibility = show;
                if (value)
                {
                    item.IsSelected = true;
                }
                else if (item.Parent is TabControl tabControl )
                {
                    // IsActive already holds false here, so the search skips this tab and picks
                    // the first other active OptionalTabItem. If there is none, the selection is
                    // cleared to null. Plain TabItems are never chosen.
                    if (tabControl.SelectedItem == item)
                    {
                        var newSelectedItem = tabControl.Items                            
                            .OfType<OptionalTabItem>().FirstOrDefault(t => t.IsActive);
                        tabControl.SelectedItem = newSelectedItem;
                    }
                }
            }
        }
    }
}
