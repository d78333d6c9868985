/*
 * Grid row and column definitions that collapse to zero size while IsExpanded is false. Size,
 * minimum and maximum all pass through a coercion callback. It returns zero when collapsed and the
 * stored base value when expanded. Toggling IsExpanded re-runs all three coercions, so the size
 * set in XAML or code comes back on re-expansion.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualBasic;

namespace Normevex.Client.CMS.Controls
{
    /// <summary>
    /// RowDefinition that can toggle sizing.
    /// </summary>
    public class OptionalRow : RowDefinition
    {
        public static readonly DependencyProperty IsExpandedProperty;

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        static OptionalRow()
        {
            // IsExpanded defaults to false, so a new row starts collapsed until something expands
            // it.
            IsExpandedProperty = DependencyProperty.Register("IsExpanded", typeof(bool), typeof(OptionalRow),
                new PropertyMetadata(false,
                    OnIsExpandedChanged));

            // Overriding the metadata is what attaches CoerceHeight to all three size properties.
            // The defaults stay one star, zero and infinity.
            HeightProperty.OverrideMetadata(typeof(OptionalRow),
                new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), null, CoerceHeight));
            MinHeightProperty.OverrideMetadata(typeof(OptionalRow),
                new FrameworkPropertyMetadata(0d, null, CoerceHeight));
            MaxHeightProperty.OverrideMetadata(typeof(OptionalRow),
                new FrameworkPropertyMetadata(double.PositiveInfinity, null, CoerceHeight));
        }

        private static object CoerceHeight(DependencyObject dependencyObject, object baseValue)
        {
            var row = dependencyObject as OptionalRow;
            if (row == null || row.IsExpanded)
            {
                return baseValue;
            }

            // Height is a GridLength while MinHeight and MaxHeight are doubles, so the zero
            // returned must match the property being coerced. Forcing MaxHeight to zero as well
            // keeps a star or auto row from growing.
            return baseValue is GridLength
                ? new GridLength(0)
                : 0d;
        }

        private static void OnIsExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // CoerceValue recomputes from the unchanged base value, so collapsing never discards
            // the size that was set.
            d.CoerceValue(HeightProperty);
            d.CoerceValue(MinHeightProperty);
            d.CoerceValue(MaxHeightProperty);
        }
    }


    public class OptionalColumn : ColumnDefinition
    {
        public static readonly DependencyProperty IsExpandedProperty;

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        static OptionalColumn()
        {
            IsExpandedProperty = DependencyProperty.Register("IsExpanded", typeof(bool), typeof(OptionalColumn),
                new PropertyMetadata(false,
                    OnIsExpandedChanged));

            WidthProperty.OverrideMetadata(typeof(OptionalColumn),
                new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), null, CoerceWidth));
            MinWidthProperty.OverrideMetadata(typeof(OptionalColumn),
                new FrameworkPropertyMetadata(0d, null, CoerceWidth));
            MaxWidthProperty.OverrideMetadata(typeof(OptionalColumn),
                new FrameworkPropertyMetadata(double.PositiveInfinity, null, CoerceWidth));
        }

        /// <summary>
        /// Mirrors OptionalRow.CoerceHeight for Width, MinWidth and MaxWidth, with the same
        /// GridLength-or-double zero.
        /// </summary>
        private static object CoerceWidth(DependencyObject dependencyObject, object baseValue)
        {
            var column = dependencyObject as OptionalColumn;
            if (column == null || column.IsExpanded)
            {
                return baseValue;
            }

            return baseValue is GridLength
                ? new GridLength(0)
                : 0d;
        }

        private static void OnIsExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(WidthProperty);
            d.CoerceValue(MinWidthProperty);
            d.CoerceValue(MaxWidthProperty);

        }
    }
}
