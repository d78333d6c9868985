namespace Setpoint.Core.Client.Helpers
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// Shows a cell's number from the bindings value, enabled and (for the text block) unit. A
    /// disabled cell shows nothing. The edit box form takes the count of decimals as the
    /// parameter; the text block form takes the column's format and adds the unit.
    /// </summary>
    public class NumericBoolConverterMultiValue : IMultiValueConverter
    {
        private readonly bool isBox;

        public NumericBoolConverterMultiValue(bool isBox)
        {
            this.isBox = isBox;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2 || !(values[1] is bool enabled) || !enabled)
            {
                return string.Empty;
            }

            if (isBox)
            {
                return NumberConverter.Format(values[0], parameter is int decimals ? decimals : -1, culture);
            }

            var format = parameter as string;
            var text = string.IsNullOrEmpty(format) || values[0] == null
                ? NumberConverter.Format(values[0], -1, culture)
                : format.Contains("{") ? string.Format(culture, format, values[0]) : ((IFormattable)values[0]).ToString(format, culture);
            var unit = values.Length > 2 ? values[2] as string : null;
            return string.IsNullOrEmpty(unit) ? text : text + " " + unit;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
