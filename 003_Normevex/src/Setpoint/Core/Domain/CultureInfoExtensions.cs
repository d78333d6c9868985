/*
 * Maps a CultureInfo to a Languages value from the first two letters of its culture name, with en
 * as the fallback; the second method returns the same mapping.
 */
using System.Globalization;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;

namespace Setpoint.Core.Domain
{
    public static class CultureInfoExtensions
    {
        public static Languages ToLanguage(this CultureInfo cultureInfo)
        {
            var language = Languages.en;
            
            // A name such as "fr-CA" is tried as "fr"; the length check keeps Substring from
            // throwing on shorter names.
            if (cultureInfo.Name.Length >= 2 && StringExtensions.TryParseLanguage(cultureInfo.Name.Substring(0, 2), out var parsed))
            {
                language = parsed;
            }

            return language;
        }

        public static Languages ToVc8000Language(this CultureInfo cultureInfo)
        {
            return cultureInfo.ToLanguage();
        }
    }    
}
