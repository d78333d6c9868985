/*
 * Produces a boxed bool that is true when a bound value's text equals the converter parameter's
 * text, ignoring case, for both single and multi bindings. A null value or parameter gives false,
 * and any exception is logged with the parameter and also gives false. Neither direction writes
 * anything back to the source.
 */
namespace Normevex.Core.Client.Helpers
{
	using System;
	using System.Windows.Data;
	using System.Globalization;
    using Normevex.Core.Extensions;

    public class BoolStringCompareConverter : IValueConverter, IMultiValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
			var isCurrent = false;
			try
			{
				if (parameter.IsNotNull() && value.IsNotNull())
				{
					// Compare with ignoreCase true returns 0 on a match, e.g. parameter "Speed"
					// and value "speed" give true.
					isCurrent = (0 == string.Compare(parameter.ToString(), value.ToString(), true));
				}

			}
			catch (Exception ex)
			{
                // Swaps a null parameter for placeholder text so the log message below can call
                // ToString on it.
                parameter.IsNull().If(() => parameter = "NULL PARAMETER");

                Log.AtError("BoolStringCompareConverter: "
                    .AppendAfter(" Parameter: ")
                    .AppendAfter(parameter.ToString())
                    .AppendAfter(Environment.NewLine)
                    .AppendAfter(ex.Message));
			}
			return isCurrent;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return Binding.DoNothing;
		}

		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var isCurrent = false;
			try
			{
				// Each non-null value overwrites isCurrent, so only the last non-null value in the
				// array decides the result, e.g. {"a", "b"} with parameter "a" gives false.
				foreach (var value in values)
				{
					if (parameter.IsNotNull() && value.IsNotNull())
					{
						isCurrent = (0 == string.Compare(parameter.ToString(), value.ToString(), true));
					}
				}
			}
			catch (Exception ex)
			{
                parameter.IsNull().If(() => parameter = "NULL PARAMETER");

                Log.AtError("BoolStringCompareConverter: "
                    .AppendAfter(" Parameter: ")
                    .AppendAfter(parameter.ToString())
                    .AppendAfter(Environment.NewLine)
                    .AppendAfter(ex.Message));
            }
			return isCurrent;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
