/*
 * Maps a bound value to a Brush by resource lookup. Without UseBoolean, the value itself is the
 * resource key. With UseBoolean, a true bool selects the resource keyed by the converter
 * parameter. A null value, a false or non-bool value, or a failed lookup yields DefaultBrush,
 * which is Transparent unless set. ConvertBack is unsupported.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Data;
using Normevex.Core.Extensions;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace Normevex.Core.Client.Helpers
{
    public class BrushConverter : IValueConverter
    {
        public bool UseBoolean { get; set; }
        public Brush DefaultBrush { get; set; }

        public BrushConverter()
        {
            UseBoolean = false;
            DefaultBrush = Brushes.Transparent;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Brush result = DefaultBrush;

            if (value != null)
            {
                if (!UseBoolean)
                {
                    result = UI.TryFindResource(value) as Brush;
                }
                else if (value is Boolean && (bool)value)
                {      
                    result = UI.TryFindResource(parameter) as Brush;
                }
            }

            // The as cast turns a missing resource, or one that isn't a Brush, into null, so both
            // fall back here.
            if (result == null)
            {
                result = DefaultBrush;
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
