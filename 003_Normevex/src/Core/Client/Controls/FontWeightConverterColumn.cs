/*
 * Lets a data grid text column set each cell's font weight from the row's data. Three dependency
 * properties share one change callback: the binding path, the value converter and an optional
 * converter parameter. Each time any of them changes, the callback rebuilds a TextBlock style
 * whose FontWeight is bound along that path through the converter. It then installs that style as
 * the column's element style. Because every property triggers the same rebuild, they can be set in
 * any order. The style is only built once both the path and the converter are present.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Controls
{
    public class FontWeightConverterColumn : DataGridTextColumn
    {
        public static readonly DependencyProperty ItemsSourceParameterProperty = DependencyProperty.Register(
            "ItemsSourceParameter", typeof (string), typeof (FontWeightConverterColumn),
            new UIPropertyMetadata(null, OnColumnChange));

        public static readonly DependencyProperty ItemsSourceConverterProperty = DependencyProperty.Register(
            "ItemsSourceConverter", typeof (IValueConverter), typeof (FontWeightConverterColumn),
            new UIPropertyMetadata(null, OnColumnChange));

        /// <summary>
        /// Holds a binding path, relative to each row's item, used as the source of the FontWeight
        /// binding. It is not an items collection.
        /// </summary>
        public static readonly DependencyProperty CellItemsSourceProperty = DependencyProperty.Register(
            "CellItemsSource", typeof (string), typeof (FontWeightConverterColumn),
            new UIPropertyMetadata(null, OnColumnChange));

        public string ItemsSourceParameter
        {
            get { return (string) GetValue(ItemsSourceParameterProperty); }
            set { SetValue(ItemsSourceParameterProperty, value); }
        }

        public IValueConverter ItemsSourceConverter
        {
            get { return (IValueConverter) GetValue(ItemsSourceConverterProperty); }
            set { SetValue(ItemsSourceConverterProperty, value); }
        }

        public string CellItemsSource
        {
            get { return (string) GetValue(CellItemsSourceProperty); }
            set { SetValue(CellItemsSourceProperty, value); }
        }

        private static void OnColumnChange(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            FontWeightConverterColumn column = source as FontWeightConverterColumn;
            // Returns early until both the converter and the path are set. Every property change
            // lands here, so whichever of the two is assigned last is the one that first produces
            // a style.
            if (column == null || column.ItemsSourceConverter.IsNull() || column.CellItemsSource.IsNull())
            {
                return;
            }

            // A new Style is built on every change and replaces the previous element style
            // wholesale. Clearing the parameter later therefore yields a binding without a
            // ConverterParameter.
            var style = new Style(typeof (TextBlock));
            // The parameter is optional: without it the converter receives a null parameter, and
            // with it the string is passed through unchanged.
            if (column.ItemsSourceParameter.IsNull())
            {
                style.Setters.Add(new Setter(TextBlock.FontWeightProperty,
                    new Binding(column.CellItemsSource) {Converter = column.ItemsSourceConverter}));
            }
            else
            {
                style.Setters.Add(new Setter(TextBlock.FontWeightProperty,
                    new Binding(column.CellItemsSource)
                    {
                        Converter = column.ItemsSourceConverter,
                        ConverterParameter = column.ItemsSourceParameter
                    }));
            }
            // A failure while assigning the style is logged and not rethrown, so a bad converter
            // setup does not break loading the grid.
            try
            {
                column.ElementStyle = style;
            }
            catch (Exception ex)
            {
                ex.Log("Failed to set element style of font weight converter column");
            }
        }
    }
}
