using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.DataConverters;
using Normevex.Client.CMS.DataConverters;
using System.Windows.Media;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// Builds at most one chart cursor point from the first stored X and Y readings, with the shaft
    /// speed nearest the X timestamp attached.
    /// </summary>
    public class SingleValueConverter : TrendAdderConverter    
    {
        /// <summary>
        /// A set of <see cref="Guid"/>s representing the data relations for the X value. This will be used to
        /// locate any <see cref="TimeSeriesData"/>s from the full set that match from among this list.
        /// </summary>
        private readonly List<Guid> xDataReferenceIds;

        /// <summary>
        /// A set of <see cref="Guid"/>s representing the data relations for the Y value. This will be used to
        /// locate any <see cref="TimeSeriesData"/>s from the full set that match from among this list.
        /// </summary>
        private readonly List<Guid> yDataReferenceIds;

        /// <summary>
        /// A <see cref="TimeSources"/> that should be excluded when processing the data.
        /// This will automatically filter out any <see cref="TimeSeriesData"/>s that are from a certain source.
        /// </summary>
        private readonly TimeSources timeSourceExclusion;

        /// <summary>
        /// The converted series created from the X data.
        /// </summary>
        protected TimeSeriesData xValueSeries;

        /// <summary>
        /// The converted series created from the Y data.
        /// </summary>
        protected TimeSeriesData yValueSeries;

        /// <summary>
        /// The size of the cursor in the trends.
        /// </summary>
        protected double cursorSize;

        /// <summary>
        /// When false, readings without status bit 2 skip Modify and are shown with a zero value
        /// instead of being compensated.
        /// </summary>
        private bool show_invalid;

        /// <summary>
        /// Subclasses overwrite this in their constructors.
        /// </summary>
        protected string traceErrorMessage = "NoFilter";

        public SingleValueConverter(List<Guid> xDataReferenceIds, List<Guid> yDataReferenceIds, TimeSources timeSourceExclusion, double cursorSize = 0, bool show_invalid = false)
            : base(null, false, true)
        {
            this.xDataReferenceIds = xDataReferenceIds;
            this.yDataReferenceIds = yDataReferenceIds;
            this.timeSourceExclusion = timeSourceExclusion;
            this.cursorSize = cursorSize;
            this.show_invalid = show_invalid;
        }

        public override void PopulateTrace(Trace trace, IList<TimeSeriesData> series, IList<NormevexValue> piSpeedTracePoints, IList<NormevexValue> eventPoints, Container container)
        {
            // Uses the source of the first series not from the excluded source. If every series is
            // excluded, or there are none, the enum default is used.
            TimeSources timeSource = default(TimeSources);
            foreach (TimeSeriesData ts in series)
            {
                if (ts.RelationshipOrder != ((int)timeSourceExclusion))
                {
                    timeSource = (TimeSources)ts.RelationshipOrder;
                    break;
                }
            }

            // X and Y are both looked up with that one source so the pair comes from the same
            // origin.
            this.xValueSeries = GetXValue(series, xDataReferenceIds, timeSource);
            this.yValueSeries = GetYValue(series, yDataReferenceIds, timeSource);

            // A point needs both halves. If either is missing, the trace is left untouched, so any
            // earlier cursor stays.
            if (this.xValueSeries.IsNull() || this.yValueSeries.IsNull())
            {
                return;
            }

            // Only the first point of each series is used; any later points are ignored.
            NormevexValue xValue = this.xValueSeries.Points != null && this.xValueSeries.Points.Any() ? this.xValueSeries.Points[0] : null;
            NormevexValue yValue = this.yValueSeries.Points != null && this.yValueSeries.Points.Any() ? this.yValueSeries.Points[0] : null;

            if (xValue != null && yValue != null)
            {
                var fileTimeHelper = new MediaFileTimeIdAdapter();

                // The speed points are wrapped as a single unnamed trend so they can be compressed
                // and searched by time.
                var piSpeedFastTrend = new FastTrendList(new List<IFastTrend> { FastTrendData.Create(Guid.Empty, piSpeedTracePoints) });
                var speedTrace = new FastTrendList(piSpeedFastTrend.Compress(fileTimeHelper));

                // Finds the speed sample nearest the X timestamp, with 3600 as the search window.
                // It may return null.
                var speedAtTimeStamp = speedTrace.FindSample(xValue.TimeValue, 3600);

                // When no speed sample is found, speed and speed status fall back to 0 rather than
                // failing.
                var value = new DataSample(xValue.TimeValue, xValue.DataValue)
                {
                    Status = xValue.Status,
                    Speed = speedAtTimeStamp.IsNotNull() ? speedAtTimeStamp.DataValue : 0,
                    SpeedStatus = speedAtTimeStamp.IsNotNull() ? speedAtTimeStamp.Status : 0,
                    RawY = yValue.DataValue,
                    Y = yValue.DataValue
                };

                var showCursor = true;

                // Status bit 2 (value 2u) marks a valid reading. An invalid reading is zeroed but
                // still drawn, because showCursor stays true.
                if (!show_invalid && (value.Status & 2u) == 0u)
                {
                    value.Double = 0;
                }
                else
                {
                    // A false result from Modify hides the cursor. Overrides report the reason on
                    // the trace.
                    showCursor = Modify(trace, value, series);
                }

                if (showCursor)
                {
                    value.Size = cursorSize;
                    value.DotColor = System.Windows.Media.Brushes.Orange;
                    trace.NextSamples = new List<DataSample>() { value };
                }
                else
                {
                    // An empty list replaces the previous cursor, so a rejected point clears the
                    // display.
                    trace.NextSamples = new List<DataSample>();
                }
            }
            else
            {
                // Clears the cursor when either series has no points.
                trace.NextSamples = new List<DataSample>();
                return;
            }
        }

        /// <summary>
        /// Hook for adjusting the point in place. Returning false suppresses the cursor.
        /// </summary>
        public virtual bool Modify(Trace trace, DataSample value, IList<TimeSeriesData> series)
        {
            return true; // intentionally empty (this is here to do some extra modifing in subclasses
        }

        protected TimeSeriesData GetXValue(IList<TimeSeriesData> series, List<Guid> xReferences, TimeSources timeSourceExclusion)
        {
            return GetValue(series, xReferences, timeSourceExclusion);
        }

        protected TimeSeriesData GetYValue(IList<TimeSeriesData> series, List<Guid> yReferences, TimeSources timeSource)
        {
            return GetValue(series, yReferences, timeSource);
        }

        /// <summary>
        /// The reference order sets the priority: the first id with a matching series wins. Returns
        /// null when none match or the list is empty.
        /// </summary>
        static TimeSeriesData GetValue(IList<TimeSeriesData> series, List<Guid> xReferences, TimeSources timeSource)
        {
            TimeSeriesData theSeries = null;

            foreach (var searchType in xReferences)
            {
                var specificSeries = DataConverterHelpers.GetSpecificSeries(series, searchType, timeSource);

                if (specificSeries.IsNotNull())
                {
                    theSeries = specificSeries;
                    break;
                }
            }

            return theSeries;
        }       
    }
}
