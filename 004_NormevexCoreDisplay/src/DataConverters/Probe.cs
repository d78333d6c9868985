/*
 * Holds one probe's plotted points with its orientation angle, rotation direction and zero
 * reference. FromConfig reads the angle and direction from config entries keyed by the probe's
 * name id.
 */
using Guid = System.Guid;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Setpoint.Core.Client.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.CoreDisplay.DataConverters
{
    public class Probe
    {
        public Range<DateTime> TimeSeriesRange;
        public Interval DataRange;
        public IList<NormevexValue> Points;
        public double Angle;
        public OrientationDirection Direction;
        public double ZeroReference; 

        /// <summary>
        /// False both when Points is null and when it is empty.
        /// </summary>
        public bool HasData => Points != null && Points.Any();

        public double ClockwiseAngle
        {
            get
            {
                if (Direction == OrientationDirection.Clockwise)
                {
                    return Angle;
                }
                // Converts a counterclockwise angle to clockwise: 90 becomes 270, and 0 stays 0
                // because 360 % 360 is 0.
                return (360 - Angle) % 360; // Counterclockwise            
            }
        }

        public static Probe FromConfig(IList<NormevexValue> points, string configNameId, IObjectIndexer config, double zeroReference = 0, Range<DateTime> timeSeriesRange = null)
        {
            const string format = "PlotComponents[NameId->{0}].{1}";
            // Keys look like PlotComponents[NameId->X].Orientation. A missing angle defaults to 0
            // and a missing direction to counterclockwise.
            var angle = (float?)config[format.FormatWith(configNameId, "Orientation")] ?? 0f;
            var direction = (OrientationDirection?)config[format.FormatWith(configNameId, "Direction")] ?? OrientationDirection.Counterclockwise;
            return new Probe { Points = points, Angle = angle, Direction = direction, ZeroReference = zeroReference, TimeSeriesRange = timeSeriesRange };
        }
    }
}
