/*
 * Checkbox column whose cells can be enabled or disabled per row: the Enable string is used as a
 * binding path on the row item, and whenever Enable or EnableFallback changes, the column rebuilds
 * both its display and editing CheckBox styles. Each rebuilt style binds IsEnabled one-way to that
 * path and binds IsChecked to the column's own Binding. The display style is based on the
 * application resource CellEnabledBoolColumnStyle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Normevex.Core.Client.Controls
{
    public class CellEnabledBoolColumn : DataGridCheckBoxColumn
    {
        public static readonly DependencyProperty EnableProperty =
            DependencyProperty.Register("Enable", typeof(string), typeof(CellEnabledBoolColumn),
                new UIPropertyMetadata(null));

        public static readonly DependencyProperty EnableFallbackProperty =
            DependencyProperty.Register("EnableFallback", typeof(bool), typeof(CellEnabledBoolColumn),
                new UIPropertyMetadata(true));

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == EnableProperty || e.Property == EnableFallbackProperty)
            {
                this.SetupStyles();
            }
        }

        /// <summary>
        ///     Gets or sets the EnableFallback property. This dependency property
        ///     indicates EnableFallback
        /// </summary>
        public bool EnableFallback
        {
            get { return (bool)GetValue(EnableFallbackProperty); }
            set { SetValue(EnableFallbackProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the Enable property. This dependency property
        ///     indicates Enable
        /// </summary>
        public string Enable
        {
            get { return (string)GetValue(EnableProperty); }
            set { SetValue(EnableProperty, value); }
        }

        /// <summary>
        /// The column's Binding is read here and not watched, so the styles keep whichever Binding
        /// the column held when Enable or EnableFallback last changed. FindResource throws if the
        /// application has no CellEnabledBoolColumnStyle.
        /// </summary>
        private void SetupStyles()
        {
            var c = this;

            var elementStyle = new Style(typeof(CheckBox), (Style)Application.Current.FindResource("CellEnabledBoolColumnStyle"));
            var editingStyle = new Style(typeof(CheckBox));

            elementStyle.Setters.Add(new Setter(UIElement.IsEnabledProperty, new Binding(c.Enable) { Mode = BindingMode.OneWay }));
            editingStyle.Setters.Add(new Setter(UIElement.IsEnabledProperty, new Binding(c.Enable) { Mode = BindingMode.OneWay }));

            elementStyle.Setters.Add(new Setter(ToggleButton.IsCheckedProperty, c.Binding));
            editingStyle.Setters.Add(new Setter(ToggleButton.IsCheckedProperty, c.Binding));

            // Both styles are new objects on each rebuild, so earlier styles are replaced rather
            // than modified.
            c.EditingElementStyle = editingStyle;
            c.ElementStyle = elementStyle;
        }
    }
}
