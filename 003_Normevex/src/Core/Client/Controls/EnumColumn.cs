/*
 * A DataGrid combo-box column that lists the members of the enum type in Enum as Tuple<string,
 * int> items, showing Item1 and storing Item2. A change to Enum, NotFoundEnumValueParameter,
 * ItemsSourceParameter, CellItemsSource or TranslateEnum runs OnEnumChanged. Once Enum is set,
 * OnEnumChanged builds one ComboBox style for both display and editing and rebuilds the item list
 * through Enumeration. Enable has no change callback, so a new Enable value only takes effect at
 * the next rebuild caused by one of the other properties.
 */
namespace Normevex.Core.Client.Controls
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;
    using Normevex.Core.Client.Helpers;

    using static Extensions.CoreExtensions;
    using static Extensions.PreconditionExtensions;
    using static Extensions.StringExtensions;
    
    public class EnumColumn : DataGridComboBoxColumn
    {
        /// <summary>
        /// While this is null, OnEnumChanged returns at once and neither the style nor the items
        /// are built.
        /// </summary>
        public static readonly DependencyProperty EnumProperty =
           DependencyProperty.Register(
               "Enum",
               typeof(Type),
               typeof(EnumColumn),
               new UIPropertyMetadata(
                   null,
                   OnEnumChanged));

        /// <summary>
        /// Label for one extra item added after the enum members, with a value one above the
        /// largest member value.
        /// </summary>
        public static readonly DependencyProperty NotFoundEnumValueParameterProperty =
            DependencyProperty.Register(
                "NotFoundEnumValueParameter",
                typeof(string),
                typeof(EnumColumn),
                new UIPropertyMetadata(
                    null,
                    OnEnumChanged));

        /// <summary>
        /// Only when both this and CellItemsSource are set does the combo's FontWeight get bound to
        /// the row value, through EventConverter with this as its parameter.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceParameterProperty =
            DependencyProperty.Register(
                "ItemsSourceParameter",
                typeof(string),
                typeof(EnumColumn),
                new UIPropertyMetadata(
                    null,
                    OnEnumChanged));

        public static readonly DependencyProperty CellItemsSourceProperty =
            DependencyProperty.Register(
                "CellItemsSource",
                typeof(string),
                typeof(EnumColumn),
                new UIPropertyMetadata(
                    null,
                    OnEnumChanged));
        
        public static readonly DependencyProperty EnableProperty =
            DependencyProperty.Register(
                "Enable",
                typeof(string),
                typeof(EnumColumn),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Defaults to true; setting it to false switches to the untranslated item list.
        /// </summary>
        public static readonly DependencyProperty TranslateEnumProperty =
            DependencyProperty.Register(
                "TranslateEnum",
                typeof(bool),
                typeof(EnumColumn),
                new UIPropertyMetadata(
                    true,
                    OnEnumChanged));
        
        private static readonly IValueConverter EventConverter = new EventConverters();

        /// <summary>
        /// The items' Item1 is the shown text and Item2 is the integer written back to the row.
        /// </summary>
        public EnumColumn()
        {
            SelectedValuePath = "Item2";
            DisplayMemberPath = "Item1";
        }

        public Type Enum
        {
            get => (Type)GetValue(EnumProperty);
            set => SetValue(EnumProperty, value);
        }

        public string NotFoundEnumValueParameter
        {
            get => (string)GetValue(NotFoundEnumValueParameterProperty);
            set => SetValue(NotFoundEnumValueParameterProperty, value);
        }

        public string ItemsSourceParameter
        {
            get => (string)GetValue(ItemsSourceParameterProperty);
            set => SetValue(ItemsSourceParameterProperty, value);
        }

        public string CellItemsSource
        {
            get => (string)GetValue(CellItemsSourceProperty);
            set => SetValue(CellItemsSourceProperty, value);
        }
        
        public string Enable
        {
            get => (string)GetValue(EnableProperty);
            set => SetValue(EnableProperty, value);
        }

        public bool TranslateEnum
        {
            get => (bool)GetValue(TranslateEnumProperty);
            set => SetValue(TranslateEnumProperty, value);
        }

        private static void OnEnumChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            if (!(source is EnumColumn column)
                || column.Enum == null)
            {
                return;
            }

            var style = new Style(typeof(ComboBox));

            // Both checks must pass; with only one of the two set, FontWeight is left alone.
            if (column.CellItemsSource.IsNotNull()
                && column.ItemsSourceParameter.IsNotNull())
            {
                style.Setters.Add(
                    new Setter(Control.FontWeightProperty, 
                        new Binding(column.CellItemsSource)
                        {
                            Converter = EventConverter,
                            ConverterParameter = column.ItemsSourceParameter
                        }));
            }

            if (!string.IsNullOrEmpty(column.Enable))
            {
                style.Setters.Add(new Setter(UIElement.IsEnabledProperty, new Binding(column.Enable)));

                var trigger = new DataTrigger { Binding = new Binding(column.Enable), Value = false };
                trigger.Setters.Add(new Setter { Property = Control.ForegroundProperty, Value = new SolidColorBrush(Colors.Black) });
                trigger.Setters.Add(new Setter { Property = Control.BackgroundProperty, Value = new SolidColorBrush(Colors.LightGray) });
                trigger.Setters.Add(new Setter { Property = UIElement.OpacityProperty, Value = 0.7 });
                style.Triggers.Add(trigger);
            }
            else
            {
                style.Setters.Add(new Setter(UIElement.IsEnabledProperty, new Binding { FallbackValue = true }));
            }

            try
            {
                // A single Style instance serves both the display and the editing element, so both
                // look alike and are enabled alike.
                column.EditingElementStyle = style;
                column.ElementStyle = style;

                var tupleList = column.TranslateEnum.IsNotNull()
                    && !column.TranslateEnum
                        ? Enumeration.BuildResultUntranslated(column.Enum)
                        : Enumeration.BuildResult(column.Enum, true);

                // For example, members valued 0, 1 and 5 give the extra item the value 6. Max
                // throws on an empty list; the catch logs it and leaves ItemsSource unchanged,
                // although the styles were already assigned.
                if (column.NotFoundEnumValueParameter.IsNotNullOrEmpty())
                {
                    var max = tupleList.Max(t => t.Item2) + 1;
                    tupleList.Add(new Tuple<string, int>(
                        column.NotFoundEnumValueParameter,
                        max));
                }

                column.ItemsSource = tupleList;
            }
            catch (Exception ex)
            {
                ex.Log("Failed to update style or set items source of enum column.");
            }
        }
    }
}
