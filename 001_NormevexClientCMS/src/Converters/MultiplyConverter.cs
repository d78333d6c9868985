/*
 * Multiplies a bound number by a factor given as the parameter, e.g. value 4 with parameter "0.5"
 * gives 2.0. The parameter is parsed in the invariant culture and the value in the current one;
 * any failure is logged and yields 0.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters;

public class MultiplyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var result = 0.0;
        try
        {
            var v = System.Convert.ToDouble(value);
            var p = System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
            result = v * p;
        }
        catch (Exception e)
        {
            e.Log("Multiply failed");
        }
        return result;
    }
        
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
