/*
 * Builds a segment label from a DataSample and a Trace passed as the first two values: the sample
 * description, its Double value with up to two decimals, then the trace's unit display name and
 * sub-unit name. Any other input gives empty text.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Normevex.Core.Extensions; // for .Log()
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Converters
{
	public class SegmentNumberConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// Combine segment number as 'description - value - unit - sub unit'
			var segmentNumber = string.Empty;

			try
			{
				if (values.Length >= 2 && values[0] is DataSample && values[1] is Trace)
				{
					var sampleObject = (DataSample)values[0];

					var description = sampleObject.Description;
					// "0.##" drops trailing zeros, so 3.14159 gives "3.14" and 2.0 gives "2".
					var value = sampleObject.Double.ToString("0.##");

					var trace = (Trace)values[1];

					segmentNumber = $" {description}  {value} {trace.Unit.DisplayName} {trace.SubUnitName}";
				}
			}
			catch (Exception e)
			{
				e.Log("SegmentNumberConverter failed to convert");
			}

			return segmentNumber;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
			CultureInfo culture)
		{
			return null;
		}
	}
}
