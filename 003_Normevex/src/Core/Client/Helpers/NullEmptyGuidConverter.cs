/*
 * Passes values through unchanged towards the target. On the way back, a null becomes Guid.Empty,
 * so a Guid source property gets a value; any other value is returned as it is.
 */
namespace Normevex.Core.Client.Helpers
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using Normevex.Core.Extensions;

    public class NullEmptyGuidConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value.IsNull())
            {
                return Guid.Empty;
            }

            return value;
        }
    }
}
