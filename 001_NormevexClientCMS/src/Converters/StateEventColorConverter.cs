using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Setpoint.Core.Extensions;

namespace Normevex.Client.CMS.Converters;

public class StateEventColorConverter : IValueConverter
{
    /// <summary>
    /// The default color for state event markers should be black.
    /// </summary>
    private static readonly SolidColorBrush FallbackBrush = new SolidColorBrush(Colors.Black);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var convertedValue = FallbackBrush;
        try
        {
            if (value is CmsEventRecordView eventRecord && TryConvertToBrush(eventRecord, out var foundBrush))
            {
                convertedValue = foundBrush;
            }
        }
        catch (Exception ex)
        {
            ex.Log($"Failed to convert '{value}' to color");
        }
        
        return convertedValue;
    }

    /// <summary>
    /// Uses the eventrecord attributes for retrieving a matching value converted into a SolidColorBrush.
    /// It looks for a attribute with name EventColor to retrieve the state event color.
    /// </summary>
    public static bool TryConvertToBrush(CmsEventRecordView eventRecordView, out SolidColorBrush brush)
    {
        // An eventrecord with no attribute named EventColor, or with a value that does not parse,
        // falls back to the black brush.
        var  colorAttribute = eventRecordView.Attributes.FirstOrDefault(att => att.Key == "EventColor");

        if (colorAttribute == null || !long.TryParse(colorAttribute.StringValue, out var colorValue))
        {
            brush = null;
            return false;
        }

        var color = colorValue.DecodeFromLong();
        // A transparent decoded colour is shown as light gray so the marker stays visible.
        brush = color.Equals(Colors.Transparent) ? System.Windows.Media.Brushes.LightGray : new SolidColorBrush(color);
        return true;

    }

    /// <summary>
    /// This is a no-op - you cannot convert a brush back into a double.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return DependencyProperty.UnsetValue;
    }
}
