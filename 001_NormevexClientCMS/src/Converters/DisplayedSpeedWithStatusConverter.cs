/*
 * Formats a DataSample's speed as a whole number with the RPM label, so 1499.6 gives "1500 " plus
 * Strings.Gen_RPM. A SpeedStatus of 0 shows Strings.NoData instead. Null input gives an empty
 * string; a non-DataSample fails the cast, which is logged, and also gives empty text.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions; // for .Log()
using Setpoint.Core; // for Strings

namespace Normevex.Client.CMS.Converters
{
	public class DisplayedSpeedWithStatusConverter : IValueConverter
	{
		public object Convert(object dataSample, Type targetType, object parameter, CultureInfo culture)
		{
			var displaySpeed = string.Empty;

			if (dataSample == null)
			{
				return displaySpeed;
			}

			try
			{
				var speedSample = (DataSample)dataSample;
				displaySpeed = speedSample.SpeedStatus == 0 ? Strings.NoData : speedSample.Speed.ToString("F0") + " " + Strings.Gen_RPM;
			}
			catch (Exception e)
			{
				e.Log("DisplayedSpeedWithStatusConverter failed to convert");
			}

			return displaySpeed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return System.Windows.DependencyProperty.UnsetValue;
		}
	}
}
