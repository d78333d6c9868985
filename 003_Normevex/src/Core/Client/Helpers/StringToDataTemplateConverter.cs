/*
 * Looks up a DataTemplate by key, searching from the element in the first value with the key in
 * the second. FindResource starts at that element and climbs the usual WPF resource chain.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class StringToDataTemplateConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            DataTemplate result = null;
            try
            {
                // Fewer than two values, a key with no resource, or a resource that is not a
                // DataTemplate all end in a null result.
                if (values[0] != null && values[1] != null)
                {
                    var ownerElement = values[0] as FrameworkElement;
                    if (ownerElement != null && !values[1].ToString().IsNullOrEmpty())
                    {
                        result = ownerElement.FindResource(values[1]) as DataTemplate;
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("StringToDataTemplateConverter failed to convert");
            }
            return result;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
