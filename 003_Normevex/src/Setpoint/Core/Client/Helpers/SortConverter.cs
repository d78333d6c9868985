namespace Setpoint.Core.Client.Helpers
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Data;

    /// <summary>
    /// Sorts a list of choices for display: items that expose Item1 (such as tuples) are ordered
    /// by it, other items by themselves. Anything that is not a list passes through unchanged.
    /// </summary>
    public class SortConverter : IValueConverter
    {
        public bool SortDescending { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is IEnumerable items) || value is string)
            {
                return value;
            }

            Func<object, object> key = item => item?.GetType().GetProperty("Item1")?.GetValue(item) ?? item;
            var list = items.Cast<object>();
            return (SortDescending
                ? list.OrderByDescending(key, Comparer<object>.Default)
                : list.OrderBy(key, Comparer<object>.Default)).ToList();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
