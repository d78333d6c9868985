/*
 * Shortens text from the left so that it keeps its tail and fits the length given as the
 * parameter, counting a leading "...". Null input gives empty text, and a missing parameter
 * returns the text unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters
{
	public class ReverseEllipsisConverter : IValueConverter
	{
		private const string Ellipsis = "...";

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
			{
				return string.Empty;
			}
			try
			{
				var stringToModify = value.ToString();
				if (parameter == null)
				{
					return stringToModify;
				}
				var desiredLength = System.Convert.ToInt32(parameter);
				if (desiredLength < Ellipsis.Length
					|| stringToModify.Length <= desiredLength
					|| string.IsNullOrEmpty(stringToModify))
				{
					return stringToModify;
				}
				// For "ABCDEFGHIJ" and length 6: 10 - 6 + 3 = 7, which gives "...HIJ", six
				// characters in all.
				var index = stringToModify.Length - desiredLength + Ellipsis.Length;
				return Ellipsis + stringToModify.Substring(index);
			}
			catch (Exception e)
			{
				// A parameter that does not convert to an int ends up here and yields empty text.
				e.Log($"ReverseEllipsisConverter with parameter {parameter ?? "null"} failed");
			}
			return string.Empty;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return System.Windows.Data.Binding.DoNothing;
		}
	}
}
