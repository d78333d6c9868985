/*
 * Rewrites each non-null sample of the trace in place, converting its value with the center gap
 * plus either the probe direction (horizontal trace) or the mounting orientation (vertical trace),
 * then renumbers the samples' Frequency in order.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.DataConverters
{
    /// <summary>
    /// Applies gaps (offsets) to the orbit wave form samples using the unit probe directions and mounting angles.
    /// </summary>
    public class WaveformOffsetConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            if (trace.NextSamples.IsNullOrEmpty()) return;

            // Only a trace named exactly "Horizontal" takes the horizontal path; every other name
            // is treated as vertical.
            var isHorizontal = trace.NameId == "Horizontal";
            var gap = DataConverterHelpers.GetCenterGap(trace, config, isHorizontal);

            //Get orientation value
            var relationshipName = isHorizontal ? "Horizontal" : "Vertical";
            var relationship = trace.Relationships.FirstOrDefault(rel => rel.Name == relationshipName);

            var orientation = 0.0f;
            var direction = OrientationDirection.Clockwise;

            // With no matching relationship, orientation 0 and Clockwise are used.
            if (relationship != null)
            {
                orientation = (float)config.GetObject("Orientation", relationship);
                direction = (OrientationDirection)config.GetObject("Direction", relationship);
            }

            var i = 0;

            foreach (var sample in trace.NextSamples.Where(s => s != null))
            {
                // The horizontal calculation uses only the direction, and the vertical one only
                // the orientation.
                sample.Double = isHorizontal
                    ? DataConverterHelpers.CalcHorizontalSample(gap, sample.Double, direction)
                    : DataConverterHelpers.CalcVerticalSample(gap, sample.Double, orientation);

                // Null samples are skipped before counting, so for [a, null, b] the Frequency
                // values are 0 and 1.
                sample.Frequency = i++;
            }
        }
    }
}
