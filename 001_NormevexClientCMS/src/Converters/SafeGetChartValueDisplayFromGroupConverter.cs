/*
 * Reads one ChartValueDisplay from the first CollectionViewGroup of a bound list, at the index
 * given by an int parameter, or at index 0 otherwise. A missing list, group or item, or a wrong
 * type, gives UnsetValue instead of throwing.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Converters
{
	public class SafeGetChartValueDisplayFromGroupConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var index = 0;

			// A negative or non-int parameter, such as a string, keeps index 0.
			if (parameter is int defaultIndex && defaultIndex >= 0)
			{
				index = defaultIndex;
			}

			if (value is IList list && list.Count > 0
			                        && list[0] is CollectionViewGroup group
			                        && group.ItemCount > 0
			                        && group.ItemCount >= index + 1
			                        && group.Items[index] is ChartValueDisplay chartValue)
			{
				return chartValue;
			}

			return DependencyProperty.UnsetValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return System.Windows.DependencyProperty.UnsetValue;
		}
	}
}
