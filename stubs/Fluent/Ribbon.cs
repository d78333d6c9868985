// Stand-in for the Fluent ribbon library: only the members this project calls. Written from its callers.
namespace Fluent
{
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Markup;

    /// <summary>
    /// A window that hosts a ribbon.
    /// </summary>
    public class RibbonWindow : Window
    {
    }

    /// <summary>
    /// The ribbon: a row of tabs (RibbonTabItem, its content) and an application menu (Menu, usually a
    /// Backstage). The tabs are shown in a RibbonTabControl, the menu in a "File" expander at their
    /// left, so the menu's controls are in the window's tree.
    /// </summary>
    [ContentProperty("Tabs")]
    public class Ribbon : ContentControl
    {
        public static readonly DependencyProperty MenuProperty = DependencyProperty.Register(
            "Menu", typeof(UIElement), typeof(Ribbon), new PropertyMetadata(null));

        private readonly ObservableCollection<RibbonTabItem> tabs = new ObservableCollection<RibbonTabItem>();

        public Ribbon()
        {
            var menu = new Expander { Header = "File" };
            menu.SetBinding(ContentControl.ContentProperty, new Binding(nameof(Menu)) { Source = this });
            DockPanel.SetDock(menu, Dock.Left);
            Content = new DockPanel { Children = { menu, new RibbonTabControl { ItemsSource = tabs } } };
        }

        public ObservableCollection<RibbonTabItem> Tabs
        {
            get { return tabs; }
        }

        public UIElement Menu
        {
            get { return (UIElement)GetValue(MenuProperty); }
            set { SetValue(MenuProperty, value); }
        }
    }

    /// <summary>
    /// The tab strip of a ribbon.
    /// </summary>
    public class RibbonTabControl : TabControl
    {
    }

    /// <summary>
    /// A ribbon tab; its content is its group boxes, laid out in a row.
    /// </summary>
    [ContentProperty("Groups")]
    public class RibbonTabItem : TabItem
    {
        private readonly ObservableCollection<RibbonGroupBox> groups = new ObservableCollection<RibbonGroupBox>();

        public RibbonTabItem()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            Content = new ItemsControl
            {
                ItemsSource = groups,
                ItemsPanel = new ItemsPanelTemplate(panel),
            };
        }

        public ObservableCollection<RibbonGroupBox> Groups
        {
            get { return groups; }
        }
    }

    /// <summary>
    /// A captioned group of controls on a ribbon tab.
    /// </summary>
    public class RibbonGroupBox : HeaderedItemsControl
    {
    }

    /// <summary>
    /// The quick access toolbar.
    /// </summary>
    public class QuickAccessToolBar : ItemsControl
    {
        /// <summary>
        /// Lays the toolbar's items out again.
        /// </summary>
        public void Refresh()
        {
            InvalidateMeasure();
        }
    }

    /// <summary>
    /// The application menu shown in place of the ribbon (File menu).
    /// </summary>
    public class Backstage : ContentControl
    {
    }

    /// <summary>
    /// The tabs and buttons of a backstage.
    /// </summary>
    public class BackstageTabControl : TabControl
    {
    }

    /// <summary>
    /// A tab of a backstage.
    /// </summary>
    public class BackstageTabItem : TabItem
    {
    }
}
