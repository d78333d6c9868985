/*
 * Maps a UnitGroup enum value to its registered Type and passes that type through
 * Enumeration.BuildResult for binding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using UnitGroup = Normevex.Core.Domain.UnitGroup;
using Normevex.Core.Extensions;
using Normevex.Core.Domain;

namespace Normevex.Core.Client.Helpers
{
    public class UnitGroupConverter : IValueConverter
    {
        /// <summary>
        /// Seven groups are registered; a UnitGroup value missing from this table makes
        /// GetUnitGroup throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<UnitGroup, Type> Lookup = new Dictionary<UnitGroup, Type>
        {
            {UnitGroup.PeakToPeak, typeof (PeakToPeak)},
            {UnitGroup.PeakAndRMS, typeof (PeakAndRMS)},
            {UnitGroup.NoSubUnits, typeof (NoSubUnits)},
            {UnitGroup.PPPeakAndRMS, typeof (PPPeakAndRMS)},
            {UnitGroup.SubUnits, typeof (SubUnits)},
            {UnitGroup.RMS, typeof (RMS)},
            {UnitGroup.Peak, typeof (Peak)}
        };

        public static Type GetUnitGroup(UnitGroup group)
        {
            return Lookup[group];
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (value is UnitGroup)
                {
                    return Enumeration.BuildResult(GetUnitGroup((UnitGroup)value), true);
                }
            }
            catch (Exception e)
            {
                // Any failure, including an unmapped group, is logged with the parameter text. The
                // original value is then returned unchanged, as it is for values that are not a
                // UnitGroup.
                var p = parameter ?? "NULL PARAMETER";
                Log.AtError("UnitGroupConverter: ".AppendAfter(" Parameter: ").AppendAfter(p.ToString()).AppendAfter(Environment.NewLine).AppendAfter(e.ToString()));
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way conversion; DoNothing leaves the source untouched.
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
