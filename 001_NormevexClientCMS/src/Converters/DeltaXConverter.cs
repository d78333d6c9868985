using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Normevex.Client.CMS.Converters
{
	internal class DeltaXConverter : IMultiValueConverter
	{
		/// <summary>
		/// Shared empty result returned by ConvertBack to avoid allocating.
		/// </summary>
		private readonly object[] emptyArray = Array.Empty<object>();

		/// <summary>
		/// Expects at least three values: now, marker and unit; fewer throws.
		/// </summary>
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// values[0] is the 'x-axis now value' and values[1] is the 'x-axis marker value'

			var valueNow = values[0] != null && values[0] != DependencyProperty.UnsetValue ? System.Convert.ToDouble(values[0]) : 0;
			var valueMarker = values[1] != null && values[1] != DependencyProperty.UnsetValue ? System.Convert.ToDouble(values[1]) : 0;
			var xAxisUnit = values[2] != null && values[2] != DependencyProperty.UnsetValue ? System.Convert.ToString(values[2]) : string.Empty;

			// The parameter can override the format; {0} is the delta and {1} the unit.
			var displayFormat = parameter as string ?? "Δ {0:F2} {1}";

			// take the absolute value as a delta, X cannot be less than zero
			var delta = Math.Abs(valueNow - valueMarker);

			return string.Format(displayFormat, delta, xAxisUnit);
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			return emptyArray;
		}
	}
}
