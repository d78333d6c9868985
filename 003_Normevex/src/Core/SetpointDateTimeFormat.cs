/*
 * Builds date and time format strings for display and plotting from patterns set by the
 * application. When a pattern is unset or empty, it falls back to the current thread's UI culture.
 * The setters store values in static fields shared by all callers, and the getters read them at
 * call time, so a later setter call changes every result computed after it.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Text.RegularExpressions;
using Normevex.Core.Extensions;

namespace Normevex.Core
{
	public static class SetpointDateTimeFormat
	{
		private static string appShortDatePattern;
        private static string appLongTimePattern;
		private static string appShortDatePatternDisplay;
        private static string appAmDesignator;
        private static string appPmDesignator;

        public static DateTimeFormatInfo MpsDateTimeCulture
        {
            get
            {
				// Clones the invariant format so the designator overrides never modify the shared
				// InvariantCulture object. Null or empty designators keep the invariant ones.
				var format = (DateTimeFormatInfo)CultureInfo.InvariantCulture.DateTimeFormat.Clone();
                if (appAmDesignator.IsNotNullOrEmpty())                
                {
                    format.AMDesignator = appAmDesignator;
                }
                if (appPmDesignator.IsNotNullOrEmpty())
                {
                    format.PMDesignator = appPmDesignator;
                }                
                return format;
            }
        }

        public static void SetAmPmIndicators(string amDesignator, string pmDesignator)
        {
            appAmDesignator = amDesignator;
            appPmDesignator = pmDesignator;
        }
		
		public static void SetShortDatePattern(string shortDatePattern, string shortDatePatternDisplay)
        {
            appShortDatePattern = shortDatePattern;
			appShortDatePatternDisplay = shortDatePatternDisplay;
        }

        public static void SetLongTimePattern(string longTimePattern)
        {
            appLongTimePattern = longTimePattern;
        }

		public static string ShortDatePatternDisplay()
		{
			// Unlike ShortDatePattern, an unset display pattern returns an empty string rather
			// than the culture's pattern.
			return appShortDatePatternDisplay.IsNullOrEmpty() ? "" : appShortDatePatternDisplay;
		}

        public static string ShortDatePattern()
        {
            return appShortDatePattern.IsNullOrEmpty() ? FormatInfo.ShortDatePattern : appShortDatePattern;
        }

        private static string LongTimePattern()
        {
            return appLongTimePattern.IsNullOrEmpty() ? FormatInfo.LongTimePattern : appLongTimePattern;
        }

        public static DateTimeFormatInfo FormatInfo
        {
            get { return Thread.CurrentThread.CurrentUICulture.DateTimeFormat; }
        }

        public static string PlotDateFormat
        {
            get { return ShortDatePattern() + " " + SetpointDateTimeFormat.PlotTimeFormat; }
        }

        public static string FriendlyDateFormat
        {
            get { return ShortDatePattern() + ", " + SetpointDateTimeFormat.PlotTimeFormat; }
        }

        public static string PlotTimeFormat
        {
            get
            {
                string updatedPlotTimeFormat = LongTimePattern();
                // Appends hundredths after the seconds specifier: "HH:mm:ss" becomes "HH:mm:ss.ff"
                // and "h:mm:s tt" becomes "h:mm:s.ff tt". The ":ss" alternative is tried before
                // ":s", so two-digit seconds are not split.
                updatedPlotTimeFormat = Regex.Replace(updatedPlotTimeFormat, @"(:ss|:s)", "$1.ff");
                return updatedPlotTimeFormat;
            }
        }

		public static string ShortPlotTimeFormat
		{
			get {
				// A fixed 24-hour pattern that ignores both the overrides and the culture.
				return "HH:mm:ss";
			}

		}

        public static string SecondDateFormat
        {
            get { return ShortDatePattern() + " " + LongTimePattern(); }
        }

        public static string MinuteDateFormat
        {
            // Uses the culture's short time pattern directly, so SetLongTimePattern has no effect
            // here.
            get { return ShortDatePattern() + " " + FormatInfo.ShortTimePattern; }
        }

        public static string HourDateFormat
        {
            get
            {
                string updatedShortTimeFormat = FormatInfo.ShortTimePattern;
                // Drops the minutes so that only the hour remains: "HH:mm" becomes "HH" and "h:mm
                // tt" becomes "h tt".
                updatedShortTimeFormat = Regex.Replace(updatedShortTimeFormat, @"(:mm)", @"");

                return ShortDatePattern() + " " + updatedShortTimeFormat;
            }
        }

        public static string DayDateFormat
        {
            get { return ShortDatePattern(); }
        }

        public static string VeryShortTimeFormat
        {
			// Removes the AM/PM designator when it follows a space, so "h:mm tt" becomes "h:mm"; a
			// 24-hour pattern comes back unchanged.
			get { return FormatInfo.ShortTimePattern.Replace(" tt", ""); }
        }
    }
}
