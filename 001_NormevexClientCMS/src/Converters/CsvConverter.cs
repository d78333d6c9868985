/*
 * Joins the multi-binding values into one comma-separated string, prefixed by the parameter when
 * one is given: parameter "A" with values 1 and 2 gives "A,1,2". Null values add empty text, and
 * an exception is logged, with the text built so far returned.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters
{
	public class CsvConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter,
			CultureInfo culture)
		{
			var result = string.Empty;

			try
			{
				// Add the parameter if it was passed
				if (parameter != null)
				{
					result = parameter.ToString();
				}

				foreach (var val in values)
				{
					if (result.IsNotNullOrEmpty())
					{
						result = result + "," + val;
					}
					else
					{
						result = result + val;
					}
				}
			}
			catch (Exception e)
			{
				e.Log("Failed to convert in CsvValueConverter");
			}

			return result;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
			CultureInfo culture)
		{
			return null;
		}
	}
}
