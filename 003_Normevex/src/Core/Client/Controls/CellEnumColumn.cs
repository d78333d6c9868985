/*
 * A DataGrid combo-box column whose items come from a collection on each row, reached by a binding
 * path, instead of from a fixed list. The items are passed through a sort converter or a custom
 * one, and the column can be disabled per row. A change to CellItemsSource, the converter, its
 * parameter or Enable rebuilds both the display and the editing ComboBox styles through
 * OnCellItemsSourcePropertyChanged. Grouping is applied later and separately for each editor in
 * GenerateEditingElement, which routes the row's items through a CollectionViewSource grouped by
 * GroupDescription. Binding, style and grouping errors are logged and swallowed, not thrown.
 */
namespace Normevex.Core.Client.Controls
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;
    using Setpoint.Core.Client.Helpers;
    
    using static Extensions.CoreExtensions;
    using static Extensions.PreconditionExtensions;
    using static Extensions.StringExtensions;

    public class CellEnumColumn : DataGridComboBoxColumn
    {
        /// <summary>
        /// Name of the item property to group by in the editor; the default empty string turns
        /// grouping off. Changing it rebuilds nothing, because it is read each time an editor is
        /// generated.
        /// </summary>
        public static readonly DependencyProperty GroupDescriptionProperty =
            DependencyProperty.Register(
                "GroupDescription",
                typeof(string),
                typeof(CellEnumColumn),
                new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// Passed as ConverterParameter to whichever items converter is in use; a change rebuilds
        /// both styles.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceConverterParameterProperty =
            DependencyProperty.Register(
                "ItemsSourceConverterParameter",
                typeof(string),
                typeof(CellEnumColumn),
                new UIPropertyMetadata(
                    null,
                    OnCellItemsSourcePropertyChanged));

        /// <summary>
        /// Custom converter for the row's items; while null, SortAscendingConverter is used in both
        /// styles and in the grouped editor.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceConverterProperty =
            DependencyProperty.Register(
                "ItemsSourceConverter",
                typeof(IValueConverter),
                typeof(CellEnumColumn),
                new UIPropertyMetadata(
                    null,
                    OnCellItemsSourcePropertyChanged));

        /// <summary>
        /// Row-relative path of the collection to list; the same path feeds the display combo, the
        /// editing combo and the grouping view.
        /// </summary>
        public static readonly DependencyProperty CellItemsSourceProperty =
            DependencyProperty.Register(
                "CellItemsSource",
                typeof(string),
                typeof(CellEnumColumn),
                new UIPropertyMetadata(
                    null,
                    OnCellItemsSourcePropertyChanged));

        public static readonly DependencyProperty EnablePasteProperty =
            DependencyProperty.Register(
                "EnablePaste",
                typeof(bool),
                typeof(CellEnumColumn),
                new UIPropertyMetadata(true));

        /// <summary>
        /// Registered under the name Enable; a change rebuilds both styles, adding or dropping the
        /// enable setters and the grayed-out trigger.
        /// </summary>
        public static readonly DependencyProperty EnableColumnProperty =
            DependencyProperty.Register(
                "Enable",
                typeof(string),
                typeof(CellEnumColumn),
                new UIPropertyMetadata(
                    null,
                    OnCellItemsSourcePropertyChanged));

        /// <summary>
        /// Default items converter, shared by all instances and set to sort in ascending order.
        /// </summary>
        private static readonly IValueConverter SortAscendingConverter =
                new SortConverter { SortDescending = false };

        /// <summary>
        /// The metadata default is null; the constructor gives each column its own collection, so
        /// columns do not share one default list.
        /// </summary>
        public static readonly DependencyProperty GroupStyleProperty =
                DependencyProperty.Register("GroupStyle", typeof(ObservableCollection<GroupStyle>), typeof(CellEnumColumn)
                , new PropertyMetadata(null));

        /// <summary>
        /// Item1 serves as both SelectedValuePath and DisplayMemberPath, so the value written back
        /// to the row is the same member that is displayed.
        /// </summary>
        public CellEnumColumn()
        {
            SelectedValuePath = "Item1";
            DisplayMemberPath = "Item1";
            GroupStyle = new ObservableCollection<GroupStyle>();
        }

        public string GroupDescription
        {
            get => (string)GetValue(GroupDescriptionProperty);
            set => SetValue(GroupDescriptionProperty, value);
        }

        public string ItemsSourceConverterParameter
        {
            get => (string)GetValue(ItemsSourceConverterParameterProperty);
            set => SetValue(ItemsSourceConverterParameterProperty, value);
        }

        public IValueConverter ItemsSourceConverter
        {
            get => (IValueConverter)GetValue(ItemsSourceConverterProperty);
            set => SetValue(ItemsSourceConverterProperty, value);
        }

        public string CellItemsSource
        {
            get => (string)GetValue(CellItemsSourceProperty);
            set => SetValue(CellItemsSourceProperty, value);
        }

        public bool EnablePaste
        {
            get => (bool)GetValue(EnablePasteProperty);
            set => SetValue(EnablePasteProperty, value);
        }

        public string Enable
        {
            get => (string)GetValue(EnableColumnProperty);
            set => SetValue(EnableColumnProperty, value);
        }

        /// <summary>
        /// Both the display and the editing styles are rebuilt on every change, so the two stay
        /// built from the same property values.
        /// </summary>
        private static void OnCellItemsSourcePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            if (source is CellEnumColumn cellEnumColumn)
            {
                cellEnumColumn.CellTemplate(e);
                cellEnumColumn.CellEditingTemplate(e);
            }
        }

        /// <summary>
        /// Builds the non-editing ComboBox style. If anything throws, it is logged and the previous
        /// ElementStyle stays, because the assignment is the last step.
        /// </summary>
        private void CellTemplate(DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var @this = this;

                var style = new Style(typeof(ComboBox));

                // OnException handles exceptions raised while the binding updates its source.
                style.Setters.Add(
                    new Setter(ItemsControl.ItemsSourceProperty,
                        new Binding(@this.CellItemsSource)
                        {
                            Converter = @this.ItemsSourceConverter.IsNull()
                                ? SortAscendingConverter
                                : @this.ItemsSourceConverter,
                            ConverterParameter = @this.ItemsSourceConverterParameter,
                            UpdateSourceExceptionFilter = OnException
                        }));

                // The enable setters are added whenever Enable is set, whichever property caused
                // the rebuild.
                if (@this.Enable.IsNotNull())
                {
                    style.Setters.Add(new Setter(UIElement.IsEnabledProperty, new Binding(@this.Enable)));

                    // When the enable value equals false, the combo gets black text, a light gray
                    // background and 0.7 opacity on top of being disabled.
                    var trigger = new DataTrigger { Binding = new Binding(@this.Enable), Value = false };
                    trigger.Setters.Add(new Setter { Property = Control.ForegroundProperty, Value = new SolidColorBrush(Colors.Black) });
                    trigger.Setters.Add(new Setter { Property = Control.BackgroundProperty, Value = new SolidColorBrush(Colors.LightGray) });
                    trigger.Setters.Add(new Setter { Property = UIElement.OpacityProperty, Value = 0.7 });
                    style.Triggers.Add(trigger);
                }

                @this.ElementStyle = style;
            }
            catch (Exception ex)
            {
                ex.Log("Yoo");
            }
        }

        /// <summary>
        /// Builds the same style as CellTemplate as a separate instance and assigns it to
        /// EditingElementStyle, with the same logging on failure.
        /// </summary>
        private void CellEditingTemplate(DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var @this = this;

                var style = new Style(typeof(ComboBox));
                style.Setters.Add(
                    new Setter(ItemsControl.ItemsSourceProperty,
                        new Binding(@this.CellItemsSource)
                        {
                            Converter = @this.ItemsSourceConverter.IsNull()
                                ? SortAscendingConverter
                                : @this.ItemsSourceConverter,
                            ConverterParameter = @this.ItemsSourceConverterParameter,
                            UpdateSourceExceptionFilter = OnException,
                        }));

                if (@this.Enable.IsNotNull())
                {
                    style.Setters.Add(new Setter(UIElement.IsEnabledProperty, new Binding(@this.Enable)));

                    var trigger = new DataTrigger { Binding = new Binding(@this.Enable), Value = false };
                    trigger.Setters.Add(new Setter { Property = Control.ForegroundProperty, Value = new SolidColorBrush(Colors.Black) });
                    trigger.Setters.Add(new Setter { Property = Control.BackgroundProperty, Value = new SolidColorBrush(Colors.LightGray) });
                    trigger.Setters.Add(new Setter { Property = UIElement.OpacityProperty, Value = 0.7 });
                    style.Triggers.Add(trigger);
                }

                @this.EditingElementStyle = style;
            }
            catch (Exception ex)
            {
                ex.Log("Yoo");
            }
        }

        /// <summary>
        /// These group styles are copied into every editing ComboBox by SetupGroups.
        /// </summary>
        public ObservableCollection<GroupStyle> GroupStyle
        {
            get => (ObservableCollection<GroupStyle>)GetValue(GroupStyleProperty);
            set => SetValue(GroupStyleProperty, value);
        }

        /// <summary>
        /// The base creates the editor first. Only a ComboBox gets grouping, and a grouping failure
        /// is logged while the ungrouped combo is still returned, so editing keeps working.
        /// </summary>
        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            var element = base.GenerateEditingElement(cell, dataItem);
            if (!(element is ComboBox comboBox))
            {
                return element;
            }

            try
            {
                SetupGroups(comboBox);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to set combobox group styles");
            }

            return comboBox;
        }

        /// <summary>
        /// Replaces the ItemsSource that the editing style provides with a grouped view. A binding
        /// set directly on the element is a local value, which takes precedence over the style
        /// setter, so the grouped view wins.
        /// </summary>
        private void SetupGroups(ComboBox box)
        {
            if (string.IsNullOrEmpty(GroupDescription))
            {
                return;
            }

            // The same GroupStyle instances from the column are added to every generated editor.
            foreach (var groupStyle in GroupStyle)
            {
                box.GroupStyle.Add(groupStyle);
            }

            Log.AtDebug("setting up collection view source");

            var cvs = new CollectionViewSource();
            // OneTime reads the source once when the binding activates, so replacing the
            // collection object at the path later does not reach an editor that is already open.
            var binding = new Binding(CellItemsSource)
            {
                Converter = ItemsSourceConverter.IsNull()
                    ? SortAscendingConverter
                    : ItemsSourceConverter,
                ConverterParameter = ItemsSourceConverterParameter,
                UpdateSourceExceptionFilter = OnException,
                Mode = BindingMode.OneTime
            };

            // Groups each item by the named property; for example, GroupDescription "Category"
            // puts items with equal Category values under one header.
            cvs.GroupDescriptions.Add(new PropertyGroupDescription(GroupDescription));
            BindingOperations.SetBinding(cvs, CollectionViewSource.SourceProperty, binding);
            // Resources.Add throws if the key is already present on this combo; that exception is
            // caught and logged by GenerateEditingElement.
            box.Resources.Add("group_items", cvs);

            // Binds to the resource object itself; the ComboBox reads the CollectionViewSource's
            // view and so shows the grouped items.
            BindingOperations.SetBinding(box, ItemsControl.ItemsSourceProperty,
                new Binding { Source = box.FindResource("group_items") });
        }

        /// <summary>
        /// Logs the exception and returns null, which tells WPF to ignore a failed source update
        /// instead of recording a validation error.
        /// </summary>
        private static object OnException(object sender, Exception ex)
        {
            ex.Log("Cell Enum Had An Exception");
            return null;
        }
    }
}
