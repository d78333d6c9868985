/*
 * Formats a numeric speed with one decimal and the RPM label, so 1234.56 becomes "1234.6 "
 * followed by Strings.Gen_RPM. Null, zero and values that cannot convert to double all give an
 * empty string, and failures are logged.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Normevex.Core.Extensions; // for .Log()
using Setpoint.Core; // for Strings

namespace Normevex.Client.CMS.Converters
{
	public class DisplayedSpeedConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var displaySpeed = string.Empty;

			if (value == null)
			{
				return displaySpeed;
			}

			try
			{
				var speed = System.Convert.ToDouble(value);
				displaySpeed = speed != 0 ? speed.ToString("0.0") + " " + Strings.Gen_RPM : string.Empty;
			}
			catch (Exception e)
			{
				e.Log("DisplayedSpeedConverter failed to convert");
			}

			return displaySpeed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return System.Windows.DependencyProperty.UnsetValue;
		}
	}
}
