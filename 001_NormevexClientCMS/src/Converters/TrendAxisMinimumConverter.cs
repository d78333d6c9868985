/*
 * Computes a trend axis minimum from the data minimum, the data maximum and a pin flag. When
 * pinned, it returns the data minimum; otherwise the minimum is lowered by 1% of the range, so 10
 * and 110 give a range of 100 and a result of 9. Other inputs give UnsetValue.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Normevex.Client.CMS.Converters
{
	public class  TrendAxisMinimumConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if (values != null && values.Length == 3 && values[0] is double dataMin && values[1] is double dataMax && values[2] is bool pinMinToZero)
			{
				var delta = dataMax - dataMin;
				var valueWithMargin = dataMin - 0.01 * delta;

				return pinMinToZero ? dataMin : valueWithMargin;
			}
			
			return DependencyProperty.UnsetValue;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			return null;
		}
	}
}
