/*
 * Picks the largest double among a multi-binding's values, skipping anything of another type such
 * as UnsetValue or an int; with none it yields 0. For example {3.0, UnsetValue, 7.5} gives 7.5,
 * and ConvertBack returns only UnsetValue.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;
using Normevex.Core.Model;

namespace Normevex.Client.CMS.Converters;

public class MaximumConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        double result = 0;
        try
        {
            if (values == null || !values.Any(d => d is double))
            {
                return result;
            }

            result = (double) values.Where(d => d is double).Max();
        }
        catch (Exception e)
        {
            e.Log("Failed to determine maximum");
        }
        return result;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        return new object[] { DependencyProperty.UnsetValue };
    }
}
