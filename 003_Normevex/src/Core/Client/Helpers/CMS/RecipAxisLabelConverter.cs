/*
 * Turns a scale Guid into a translated axis label. The crank-angle scale id gives the "CrankAngle"
 * translation, and any other Guid gives "DisplacedVolume". A null value gives an empty string.
 */
namespace Normevex.Core.Client.Helpers.CMS
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
 
    public class RecipAxisLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var sRet = string.Empty;

            try
            {
                if (value.IsNotNull())
                {
                    // Unboxing throws InvalidCastException when the value is not a Guid; the catch
                    // logs it, and the label stays empty.
                    var scaleGuid = (Guid)value;
                    {
                        if (scaleGuid == ScaleType.RecipCrankAngleId)
                        {
                            sRet = "CrankAngle".Translate();
                        }
                        else
                        {
                            sRet = "DisplacedVolume".Translate();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("RecipAxisLabelConverter Failed");
            }

            return sRet;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
