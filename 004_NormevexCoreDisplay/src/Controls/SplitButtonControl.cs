/*
 * Split button whose drop-down is built from a tree of Location objects. Assigning the Children
 * property clears DropDownItems and rebuilds it recursively. A null entry becomes a separator, and
 * every other entry becomes a MenuItem whose submenu is built from its ChildLocations. Adding to
 * or removing from the collection itself does not trigger a rebuild.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Mindscape.WpfElements;
using Normevex.Core.Domain.CMS;
using System.Windows.Controls;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.Controls
{
    public class SplitButtonControl : SplitButton
    {
        public static readonly DependencyProperty ChildrenProperty=
            DependencyProperty.Register("Children", typeof(ObservableCollection<Location>), typeof(SplitButtonControl),
            new UIPropertyMetadata(new PropertyChangedCallback(OnPropertyChanged)));

        public ObservableCollection<Location> Children
        {
            get => (ObservableCollection<Location>)GetValue(ChildrenProperty);
            set => SetValue(ChildrenProperty, value);
        }

        public static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (SplitButtonControl)d;
            // A null Children leaves the existing drop-down items in place.
            if (control.Children != null)
            {
                control.DropDownItems.Clear();
                GetDropDownItems(control.Children, control.DropDownItems);
            }
        }

        private static void GetDropDownItems(ObservableCollection<Location> children, ObservableCollection<object> dropDownItems)
        {
            foreach (var child in children)
            {
                if (child.IsNull())
                {
                    dropDownItems.Add(new Separator());
                }
                else
                {
                    var grandChildren = new ObservableCollection<object>();
                    // Recursion goes one level per nesting of ChildLocations, building each
                    // submenu before its parent item.
                    GetDropDownItems(child.ChildLocations, grandChildren);
                    dropDownItems.Add(new MenuItem()
                    {
                        Header = child.Name,
                        IsCheckable = child.Command.IsNull() ? child.IsSelected : false,
                        IsChecked = child.Command.IsNull() ? child.IsSelected : false,
                        Command = child.Command,
                        CommandParameter = child,
                        ToolTip = child.Tooltip,
                        ItemsSource = grandChildren
                    });
                }
            }
        }
    }
}
