/*
 * Shows a number with about three significant digits: above 100 in magnitude it rounds to an
 * integer (1234.56 → "1235"), otherwise G3 applies (3.14159 → "3.14"); values that are not numbers
 * are returned unchanged.
 */
namespace Normevex.Core.Client.Helpers
{
	using System;
	using System.Windows.Data;
	using System.Globalization;

	public class ThreeDigitsConverter : IValueConverter
	{
		public ThreeDigitsConverter()
		{

		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				var number = System.Convert.ToDouble(value);
				if (Math.Abs(number) > 100)
				{
					return string.Format("{0:F0}", number);
				}
				else
				{
					return string.Format("{0:G3}", number);
				}
			}
			catch {}
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
