/*
 * Shows a rounded number reduced modulo Divisor, followed by Append, which defaults to a degree
 * sign. Negative inputs are shifted into the positive range. A zero Divisor, a zero input or an
 * input equal to Divisor skips the reduction.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters;

public class RemainderConverter : IValueConverter
{
    public long Divisor { get; set; }

    public string Append { get; set; }

    public RemainderConverter()
    {
        Append = "°";
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var result = string.Empty;
        try
        {
            if (value != null)
            {
                var d = Math.Round(System.Convert.ToDouble(value));
                // With Divisor 360: 370.4 gives "10°", 360 stays "360°", 720 gives "0°", and -30
                // gives "330°".
                if (d != 0 && Divisor != 0 && d != Divisor)
                {
                    _ = Math.DivRem((long)d, Divisor, out var remainder);
                    if (d < 0)
                    {
                        remainder = Divisor + remainder;
                    }
                    result = remainder.ToString("F0") + Append;
                }
                else
                {
                    result = d.ToString("F0") + Append;
                }
            }
        }
        catch (Exception e)
        {
            e.Log("RemainderConverter failed to convert");
        }
        return result;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
