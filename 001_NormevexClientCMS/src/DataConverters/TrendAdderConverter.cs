/*
 * Turns trend time-series data into the DataSample list a trace displays, optionally pairing each
 * sample with a speed reading. Convert picks the trace's related series and drops the speed series
 * and state-event series from the set it plots. It updates the trace's time range and ClearData
 * flag, then passes the first remaining series, the speed points and the ordered states to
 * PopulateTrace. PopulateTrace builds samples through GetDataSamples, which cleans each point list
 * with Cleanse first. Depending on SupportsNoData, the new samples either replace the overlapping
 * tail of the trace's pending list or are appended to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core;



namespace Normevex.Client.CMS.DataConverters
{
    public class TrendAdderConverter : IDataConverter
    {
        /// <summary>
        /// When true, Convert sets trace.TimeSeriesRange from the first series' requested range.
        /// </summary>
        private readonly bool setTraceTimeSeriesRange;
        /// <summary>
        /// Copied onto every created sample's IsBlankDot.
        /// </summary>
        private readonly bool useBlankSample;



        public TrendAdderConverter(bool setTraceTimeSeriesRange = true, bool useBlankSample = false)
        {
            this.setTraceTimeSeriesRange = setTraceTimeSeriesRange;
            this.useBlankSample = useBlankSample;
        }



        /// <summary>
        /// Drops leading nulls and fills each later null with a copy of the previous point one tick
        /// later, with status 0. A point is kept only if it is strictly later than the input just
        /// before it, even when that earlier input was dropped. For example, times 1, 3, 2, 4 give
        /// 1, 3, 4: 2 is not after 3, but 4 is after 2. A value at t followed by two nulls gives t,
        /// t+1 tick and t+2 ticks.
        /// </summary>
        private static List<NormevexValue> Cleanse(IList<NormevexValue> inputs)
        {
            var returnThese = new List<NormevexValue>(inputs.Count);
            NormevexValue last = null;

            foreach (var point in inputs)
            {
                if (point == null && last != null)
                {
                    last = new NormevexValue(last.TimeValue.AddTicks(1), last.DataValue, 0u);
                    returnThese.Add(last);
                    continue;
                }

                if (last == null && point == null)
                {
                    continue;
                }

                if (last == null || point.TimeValue > last.TimeValue)
                {
                    returnThese.Add(point);
                }
                // Updated even when the point was not kept, so the next comparison is against this
                // input rather than the last kept point.
                last = point;
            }
            return returnThese;
        }






        public virtual void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var timeSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData).GetLatestUniqueSeries();
            if (timeSeries.IsNullOrEmpty())
            {
                return;
            }

            // strip off speed trace
            var speedSeries = timeSeries.GetSeriesWithTypeIds(new [] {
                    DataReference.HasManySpeeds,
                    DataReference.HasSpeed,
                    DataReference.HasSampleSpeed,
                    DataReference.HasAssociatedSpeed
            });
            IList<TimeSeriesData> eventSeries = null;
            // States come from the series whose Id matches the child of the trace's HasManyStates
            // relationship. If there is no such relationship, eventSeries stays null.
            Relationship stateRelationship = trace.Relationships.FirstOrDefault(rel => rel.TypeId == DataReference.HasManyStates);
            if (stateRelationship != null)
            {
                eventSeries = timeSeriesData.Where(tsd => DataReference.IsManyEventReference(tsd.RelationshipTypeID) && tsd.Id == stateRelationship.ChildId).ToList();
            }

            if (speedSeries.Count != 0)
            {
                // Only the first matching speed series is removed from the plotted set. Any other
                // speed series stays and is filtered later by relationship type.
                timeSeries.Remove(timeSeries.FirstOrDefault(ts => ts == speedSeries.First()));
            }

            if (eventSeries != null)
            {
                eventSeries.Each(eventTsd => timeSeries.Remove(
                    timeSeries.FirstOrDefault(ts => ts == eventTsd)));
            }

            // Nothing is left to plot once speed and event series are removed, so the trace is
            // left untouched, including its errors.
            if (timeSeries.Count <= 0)
            {
                return;
            }

            trace.ClearErrors();

            // Null when there is no speed series, which makes GetDataSamples take its speed-less
            // branch.
            var piSpeedTracePoints = speedSeries.Count > 0 ? speedSeries.FirstOrDefault()?.Points : null;

            if (setTraceTimeSeriesRange)
            {
                var upper = timeSeries.First().RequestedTimeRange.End;
                // A clearing update resets the range to the requested window. An incremental
                // update keeps the existing start and only moves the end, and does so only if a
                // range already exists.
                if (timeSeries.First().ClearData)
                {
                    var lower = timeSeries.First().RequestedTimeRange.Start;
                    trace.TimeSeriesRange = new Range<DateTime>(lower, upper);
                }
                else if (trace.TimeSeriesRange != null)
                {
                    trace.TimeSeriesRange = new Range<DateTime>(trace.TimeSeriesRange.Start, upper);
                }
            }

            // Set all of the NormevexValue points based on the incoming tsd
            trace.ClearData = timeSeries.First().ClearData;
            // HasManySpeeds series are excluded here as well, so a second speed series removed
            // earlier cannot become the plotted one.
            var series = timeSeries.Where(t => t.RelationshipTypeID != DataReference.HasManySpeeds).ToList();
            var statePoints = StateConverterHelpers.GetOrderedTraceStates(trace, eventSeries);
            PopulateTrace(trace, series, piSpeedTracePoints, statePoints);
        }



        /// <summary>
        /// Only the first series' points are turned into samples. Samples go to NextSamples when it
        /// is set, otherwise to AddSamples, which is created if both are null.
        /// </summary>
        public virtual void PopulateTrace(Trace trace, IList<TimeSeriesData> series, IList<NormevexValue> piSpeedTracePoints, IList<NormevexValue> statePoints)
        {
            if (series.Count == 0)
            {
                Log.AtError("Got a trace update with no data");
                return;
            }

            if (trace.NextSamples == null && trace.AddSamples == null)
            {
                trace.AddSamples = new List<DataSample>();
            }

            var dataSamples = trace.NextSamples ?? trace.AddSamples;
           var rawPoints = series.First().Points;
            var newSamples = GetDataSamples(
                piSpeedTracePoints,
                rawPoints,
                useBlankSample);

            if (trace.SupportsNoData)
            {
                // A non-negative start index marks where existing samples overlap the new ones.
                // Those existing samples are replaced from that index on.
                var startIndex = Range.RemoveOverlappingSamples(dataSamples, newSamples, false);
                
                // The sample just before the overlap, or the last existing sample when there is no
                // overlap, is passed on as the context that precedes the new data.
                var sample = startIndex > 0 ? 
                    dataSamples[startIndex - 1] : dataSamples.LastOrDefault();

                var collection = Range.ConditionInvalidDataUI(
                    newSamples, sample, trace.TimeSeriesRange.Coalesce(tsr => tsr.End), false);

                if (startIndex >= 0)
                {
                    ReplaceRangeAt(startIndex, dataSamples, collection);
                    return;
                }

                dataSamples.AddRange(collection);
                return;
            }        

            dataSamples.AddRange(newSamples);
        }

        /// <summary>
        /// Truncates existing from startIndex and then appends collection. If startIndex is at or
        /// past the end, this is just an append.
        /// </summary>
        private void ReplaceRangeAt(int startIndex, List<DataSample> existing, List<DataSample> collection)
        {
            if (startIndex < existing.Count)
            {
                existing.RemoveRange(startIndex, (existing.Count - startIndex));
            }
            
            existing.AddRange(collection);
        }

        /// <summary>
        /// With speed points and data points both non-empty, samples come from correlated rows.
        /// Each row's first entry supplies time, value, status and description, and its second
        /// entry supplies speed and speed status. Rows where either entry is null are dropped.
        /// Otherwise each cleansed point becomes one sample, and any speed points are ignored.
        /// </summary>
        public static List<DataSample> GetDataSamples(IList<NormevexValue> speedPoints, IList<NormevexValue> points, bool useBlankSample = false)
        {
            var returnThese = new List<DataSample>();

            if (speedPoints != null && speedPoints.Count > 0 && points != null && points.Count > 0)
            {
                points = Cleanse(points).ToList();
                speedPoints = Cleanse(speedPoints);

                // returns speed/transient pair
                var series = new TimeSeriesCorrelation(new List<TimeSearch>
                {
                    // result from correlate function (row of time/val pairs)
                    new TimeSearch(points, null, null),
                    new TimeSearch(speedPoints, null, null)
                });

                foreach (var trace in series)
                {
                    var transientSample = trace.First();
                    var speedSample = trace.Skip(1).First();
                    if (transientSample != null && speedSample != null)
                    {
                        var dataSample = DataSample.Create(transientSample.TimeValue,
                            transientSample.TimeValue, transientSample.DataValue, transientSample.Status,
                            speedSample.DataValue, 0, 0, false, speedSample.Status);

                        dataSample.IsBlankDot = useBlankSample;
                        dataSample.Description = transientSample.Description;
                        returnThese.Add(dataSample);
                    }
                }
            }
            else
            {
                points = Cleanse(points).ToList();
                for (int i = 0; i <= points.Count - 1; i++)
                {
                    //--Use value and time from the tsd
                    var dataSample = new DataSample(points[i].TimeValue, points[i].DataValue)
                    {
                        Description = points[i].Description,
                        Status = points[i].Status,
                        IsBlankDot = useBlankSample
                    };

                    returnThese.Add(dataSample);

                }
            }         

            return returnThese;
        }
    }
}
