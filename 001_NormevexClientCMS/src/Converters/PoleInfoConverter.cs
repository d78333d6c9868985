/*
 * Formats values[0] as given, a slash, then the sample count of the Trace in values[1], e.g. 3
 * with a 24-sample trace gives "3 / 24". Missing or mistyped inputs yield an empty string;
 * ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters;

public class PoleInfoConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var result = string.Empty;

        try
        {
            if (!(values != null && values.Length >= 2 && values[1] is Trace trace))
            {
                return result;
            }
            result = $"{values[0]} / {trace.DataSamples.Count}";
        }
        catch (Exception e)
        {
            e.Log($"Unable to extract pole information from '{values}'");
        }
        return result;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        return null;
    }
}
