namespace Setpoint.Core.Client.Helpers
{
    using System.Globalization;
    using System.Windows.Controls;
    using Normevex.Core.Client;

    /// <summary>
    /// Accepts only text that reads as a number in the current culture.
    /// </summary>
    public class NumericValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            return double.TryParse(value as string, NumberStyles.Float, cultureInfo, out _)
                ? ValidationResult.ValidResult
                : new ValidationResult(false, StringTable.Get("NumericValidationRule"));
        }
    }
}
