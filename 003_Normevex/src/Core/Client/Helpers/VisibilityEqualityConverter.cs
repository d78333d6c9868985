using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Normevex.Core.Client.Helpers
{
    /// <summary>
    /// Collapsed only when every bound value is equal, otherwise Visible.
    /// </summary>
    public class VisibilityEqualityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, 
                              Type targetType, 
                              object parameter, 
                              System.Globalization.CultureInfo culture)
        {
            // An empty values array gives Visible.
            if (values.Count() > 0)
            {
                object firstItem = values.First();
                foreach (var item in values.Skip(1))
                {
                    // Each value is compared with the one before it, which is enough because
                    // equality is expected to be transitive.
                    if (!object.Equals(firstItem, item))
                    {
                        return Visibility.Visible;
                    }
                    firstItem = item;
                }

                //if we reach this point, all the items are equal, return the visibility
                return Visibility.Collapsed;
            }

            //if we reach here, something went wrong. Default to the visible option
            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, 
                                    Type[] targetTypes, 
                                    object parameter, 
                                    System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
