/*
 * Unit-of-measure symbols that MultiDigitsConverter matches to pick how many decimals a value
 * shows.
 */
namespace Normevex.Core.Domain.CMS
{
    public partial class Location
    {
        #region UOM types

        public const string FahrenheitUnit = "°F";

        public const string CelsiusUnit = "°C";

        public const string DegreeUnit = "°";

        public const string Rpm = "RPM";

        public const string rpm = "rpm";

        #endregion
    }
}
