/*
 * Shifts each non-null sample in trace.NextSamples in place for display, using a center gap from
 * DataConverterHelpers. Horizontal samples also use the configured direction, and vertical samples
 * use the configured orientation angle. Frequency is renumbered from 0 along the way.
 */
using System.Linq;
using System.Collections.Generic;
using Normevex.Core;
using Normevex.Core.Extensions;

using Normevex.Core.Domain.CMS;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Interfaces;
using System;
using Normevex.Core.Domain;
using Normevex.Client.CMS.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
    public class WaveformOffsetConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // With no samples there is nothing to shift, and Frequency is left untouched.
            if (trace.NextSamples.IsNullOrEmpty())
            {
                return;
            }
            //offset the data by offset
            var isHorizontal = trace.NameId == @"X" || trace.NameId == @"Horizontal";

            // A trace named X or Horizontal is treated as horizontal; every other trace is treated
            // as vertical.
            var offsetValue = DataConverterHelpers.GetCenterGap(trace, config, isHorizontal);

            var relationshipName = isHorizontal ? @"Horizontal" : @"Vertical";
            var relationId = trace.Relationships.FirstOrDefault(rel => rel.Name == relationshipName);
            float orientation = 0;
            var orientationDirection = default(OrientationDirection);
            // Without the matching relationship, orientation stays 0 and direction keeps its
            // default value.
            if (relationId.IsNotNull())
            {
                orientation = (float)config.GetObject(@"Orientation", relationId);
                orientationDirection = (OrientationDirection)config.GetObject(@"Direction", relationId);
            }
            var counter = 0;
            foreach (var sam in trace.NextSamples.Where(s => s.IsNotNull()))
            {
                sam.Double = isHorizontal ? DataConverterHelpers.CalcHorizontalSample(offsetValue, sam.Double, orientationDirection) : DataConverterHelpers.CalcVerticalSample(offsetValue, sam.Double, orientation);
                // The counter advances only for non-null samples, so Frequency stays contiguous
                // when nulls are skipped.
                sam.Frequency = counter++;
            }
        }
    }
}
