// Stand-in for the Fluent ribbon library: only the members this project calls. Written from its callers.
namespace Fluent
{
    using System.Windows;

    /// <summary>
    /// A ribbon button: a WPF button whose caption is Header and whose picture is Icon.
    /// </summary>
    public class Button : System.Windows.Controls.Button, IHeaderedControl, IQuickAccessItemProvider
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            "Header", typeof(object), typeof(Button), new PropertyMetadata(null, OnHeaderChanged));

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            "Icon", typeof(object), typeof(Button), new PropertyMetadata(null));

        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
            "Size", typeof(RibbonControlSize), typeof(Button), new PropertyMetadata(RibbonControlSize.Large));

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public object Icon
        {
            get { return GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public RibbonControlSize Size
        {
            get { return (RibbonControlSize)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        public virtual FrameworkElement CreateQuickAccessItem()
        {
            return new Button
            {
                Header = Header,
                Icon = Icon,
                Command = Command,
                CommandParameter = CommandParameter,
                Size = RibbonControlSize.Small,
            };
        }

        /// <summary>
        /// The header is shown as the button's content while no other content is set.
        /// </summary>
        private static void OnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = (Button)d;
            if (button.Content == null || Equals(button.Content, e.OldValue))
            {
                button.Content = e.NewValue;
            }
        }
    }

    /// <summary>
    /// A ribbon toggle button: a WPF toggle button whose caption is Header and whose picture is Icon.
    /// </summary>
    public class ToggleButton : System.Windows.Controls.Primitives.ToggleButton, IHeaderedControl, IQuickAccessItemProvider
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            "Header", typeof(object), typeof(ToggleButton), new PropertyMetadata(null, OnHeaderChanged));

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            "Icon", typeof(object), typeof(ToggleButton), new PropertyMetadata(null));

        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
            "Size", typeof(RibbonControlSize), typeof(ToggleButton), new PropertyMetadata(RibbonControlSize.Large));

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public object Icon
        {
            get { return GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public RibbonControlSize Size
        {
            get { return (RibbonControlSize)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        public virtual FrameworkElement CreateQuickAccessItem()
        {
            var copy = new ToggleButton
            {
                Header = Header,
                Icon = Icon,
                Command = Command,
                CommandParameter = CommandParameter,
                Size = RibbonControlSize.Small,
            };
            copy.SetBinding(IsCheckedProperty, new System.Windows.Data.Binding("IsChecked") { Source = this, Mode = System.Windows.Data.BindingMode.TwoWay });
            return copy;
        }

        private static void OnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = (ToggleButton)d;
            if (button.Content == null || Equals(button.Content, e.OldValue))
            {
                button.Content = e.NewValue;
            }
        }
    }

    /// <summary>
    /// A ribbon check box.
    /// </summary>
    public class CheckBox : System.Windows.Controls.CheckBox
    {
    }
}
