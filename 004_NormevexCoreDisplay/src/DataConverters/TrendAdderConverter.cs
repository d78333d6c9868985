/*
 * Turns the time series related to a trace into display samples. Convert picks the latest unique
 * related series, takes out the speed series and the state-event series, optionally moves the
 * trace's time range, and passes the rest to PopulateTrace. PopulateTrace uses GetDataSamples to
 * build samples from the first remaining series, pairing them with speed values when a speed
 * series exists, and cleanses gaps and duplicate times along the way. It then merges the new
 * samples into NextSamples or AddSamples and can colour them by user-defined state events.
 * Subclasses override PopulateTrace to build samples in other ways.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media;
using Normevex.Client.CMS.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
    public class TrendAdderConverter : IDataConverter
    {
        /// <summary>
        /// When true, samples whose status lacks the Valid flag have their value set to 0.
        /// </summary>
        bool zero_invalid_data;
        bool setTraceTimeSeriesRange;

        public bool UseBlankSample { get; set; }
        public bool UseStateSamples { get; set; }

        /// <summary>
        /// Defaults to a no-op, so it is never null even when the constructor gets null.
        /// </summary>
        Action<DataSample> modify_sample = (ds) => { };

        public TrendAdderConverter(Action<DataSample> modify_sample = null, bool zero_invalid_data = false, bool setTraceTimeSeriesRange = true)
        {
            UseBlankSample = false;
            UseStateSamples = false;
            if (modify_sample != null)
            {
                this.modify_sample = modify_sample;
            }
            this.zero_invalid_data = zero_invalid_data;
            this.setTraceTimeSeriesRange = setTraceTimeSeriesRange;
        }

        /// <summary>
        /// Example: [A@10:00, null, B@10:01] gives A, a copy of A one tick later with status 0,
        /// then B. Leading nulls are dropped, and each further consecutive null adds another copy
        /// one tick later.
        /// </summary>
        static List<NormevexValue> Cleanse(IList<NormevexValue> inputs)
        {
            var output = new List<NormevexValue>(inputs.Count);
            NormevexValue old_value = null;

            foreach (var value in inputs)
            {
                // If its a bad value encountered, then add an incremental millisecond, and set the status code to be 0 (which means, bad status).
                // This effectively says to the UI that values are invalid until the next good sample is found at the append index.
                if (value == null && old_value != null)
                {
                    old_value = new NormevexValue(old_value.TimeValue.AddTicks(1), old_value.DataValue, 0);
                    output.Add(old_value);
                }
                // We do a duplicate check, to eradicate values that have the same time value
                else if (!(old_value == null && value == null))
                {
                    // A value no later than the previous one is dropped but still becomes the
                    // reference, so [A@10:00, B@10:00, C@10:00] keeps only A.
                    if ((old_value == null && value != null) || value.TimeValue > old_value.TimeValue)
                    {
                        output.Add(value);
                    }

                    old_value = value;
                }
            }

            return output;
        }

        /// <summary>
        /// The first series left after the speed and event series are removed drives the time range
        /// and the ClearData flag.
        /// </summary>
        public virtual void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var series = DataConverterHelpers.GetLatestUniqueSeries(DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData)).ToList();

            if (series == null || series.Count <= 0)
            {
                return;
            }

            var speed_series = DataConverterHelpers.GetSeriesWithTypeIds(series, new List<Guid>() { DataReference.HasManySpeeds, DataReference.HasSpeed, DataReference.HasSampleSpeed, DataReference.HasAssociatedSpeed });

            TimeSeriesData eventTsd = null;

            var stateRelationship = trace.Relationships.FirstOrDefault(rel => rel.TypeId == DataReference.HasManyStates);
            if (stateRelationship.IsNotNull())
            {
                // The event series must both have a many-event relationship type and be the child
                // named by the trace's HasManyStates relationship.
                eventTsd = timeSeriesData.FirstOrDefault(tsd => DataReference.IsManyEventReference(tsd.RelationshipTypeID) && tsd.Id == stateRelationship.ChildId);
            }

            if (speed_series.Count > 0)
            {
                // Only the first speed series is removed; any others stay in series and are
                // filtered below only if they are HasManySpeeds.
                series.Remove(series.FirstOrDefault(ts => ts == speed_series.First()));
            }

            if (eventTsd != null)
            {
                series.Remove(series.FirstOrDefault(ts => ts == eventTsd));
            }

            if (series.Count <= 0)
            {
                return;
            }

            {
                trace.ClearErrors();

                DateTime history_time;
                // On a clearing update the range is reset to the requested start and end. On an
                // append, only the end moves forward, and a null range stays null.
                if (setTraceTimeSeriesRange)
                {
                    history_time = series.FirstOrDefault().RequestedTimeRange.End;
                    if (series.FirstOrDefault().ClearData)
                    {
                        var live_time = series.FirstOrDefault().RequestedTimeRange.Start;
                        trace.TimeSeriesRange = new Range<DateTime>(live_time, history_time);
                    }
                    else if (trace.TimeSeriesRange.IsNotNull())
                    {
                        trace.TimeSeriesRange = new Range<DateTime>(trace.TimeSeriesRange.Start, history_time);
                    }
                }

                trace.ClearData = series.FirstOrDefault().ClearData;

                var new_series = series.Where(t => t.RelationshipTypeID != DataReference.HasManySpeeds).ToList();

                // The speed and event points are kept apart from the data series and passed
                // separately to PopulateTrace.
                var speed_points = (speed_series.Count > 0) ? speed_series.FirstOrDefault().Points : null;
                var event_points = (eventTsd.IsNotNull()) ? eventTsd.Points : new List<NormevexValue>();

                PopulateTrace(trace, new_series, speed_points, event_points, container);
            }
        }

        public virtual void PopulateTrace(Trace trace, IList<TimeSeriesData> series, IList<NormevexValue> piSpeedTracePoints, IList<NormevexValue> eventPoints, Container container)
        {
            if (series.Count == 0)
            {
                Log.AtError("Got a trace update with no data");
                return;
            }

            // Makes sure there is always a list to write into; a NextSamples list that already
            // exists takes precedence over AddSamples.
            if (trace.NextSamples == null && trace.AddSamples == null)
            {
                trace.AddSamples = new List<DataSample>();
            }

            var active_samples = trace.NextSamples == null ? trace.AddSamples : trace.NextSamples;

            // Only the first series' points are used; any other series passed in are ignored here.
            var points = series.FirstOrDefault().Points;

            var tempSamples = GetDataSamples(piSpeedTracePoints, points, modify_sample, zero_invalid_data, UseBlankSample);

            if (trace.SupportsNoData)
            {
                // A non-negative result is treated as the index from which the existing samples
                // are replaced; a negative result means the new samples are appended.
                int firstBadSample = Range.RemoveOverlappingSamples(active_samples, tempSamples, false);

                // The sample just before the replaced part, or the current last sample, is handed
                // to ConditionInvalidDataUI as the previous sample.
                DataSample prevLast = firstBadSample > 0 ? active_samples[firstBadSample - 1] : active_samples.LastOrDefault();

                List<DataSample> firstSeries = Range.ConditionInvalidDataUI(tempSamples, prevLast, trace.TimeSeriesRange.Coalesce(tsr => tsr.End), false);

                if (firstBadSample >= 0)
                {
                    ReplaceRangeAt(firstBadSample, active_samples, firstSeries);
                }
                else
                {
                    active_samples.AddRange(firstSeries);
                }
            }
            else
            {
                active_samples.AddRange(tempSamples);
            }

            UpdateSampleState(trace, eventPoints, active_samples);
        }

        /// <summary>
        /// Applies state colouring only when UseStateSamples is set. It works in place on
        /// active_samples, so it runs after the merge.
        /// </summary>
        private void UpdateSampleState(Trace trace, IList<NormevexValue> eventPoints, List<DataSample> active_samples)
        {
            if (UseStateSamples && eventPoints.Any())
            {
                // Keeps only events whose EventType attribute equals UserDefinedState, sorted by
                // time so that the state ranges are walked in order.
                List<NormevexValue> stateChangeEvents = eventPoints != null ? eventPoints.Where(ev =>
                {
                    var detail = ev.Description as CmsEventRecordView;
                    return detail.IsNotNull() && detail.Attributes.Any(att => att.Key == "EventType" && att.IntValue == (int)Normevex.Core.Domain.EventType.UserDefinedState);
                }).OrderBy(mv => mv.TimeValue).ToList() : new List<NormevexValue>();

                if (stateChangeEvents.Any())
                {
                    int startIndex = 0;
                    long previousState = 0;
                    var previousColor = string.Empty;

                    System.Windows.Media.SolidColorBrush defaultColor = null;
                    // The trace's brush is read through the UI update helper and used as the
                    // default colour for samples that have no state.
                    Core.Client.UI.Update(() => { defaultColor = trace.Brush; });

                    foreach (var stateEvent in stateChangeEvents)
                    {
                        // Item4 is used as the event time, Item1 as the state, and Item3 as its
                        // colour.
                        var currentSample = PolarCoordinateConverter.GetStateInformation(stateEvent, 0);

                        // Keeps track of the selected sample until the next state change
                        DataSample firstSample = active_samples.LastOrDefault(sample => sample.DateTime <= currentSample.Item4);
                        DataSample lastSample = active_samples.FirstOrDefault(sample => sample.DateTime >= currentSample.Item4);

                        if (firstSample.IsNotNull())
                        {
                            var endIndex = active_samples.IndexOf(firstSample);

                            // Covers the samples from startIndex up to the last sample at or
                            // before the event time; the returned index is where the next range
                            // starts.
                            startIndex = PolarCoordinateConverter.ExpandStateData(firstSample, lastSample, active_samples, defaultColor, previousState, previousColor, currentSample.Item4, startIndex, endIndex - startIndex);
                        }

                        // A zero state keeps the previous state and colour, so later samples carry
                        // on the last non-zero state.
                        previousState = (currentSample.Item1 != 0) ? currentSample.Item1 : previousState;
                        previousColor = (currentSample.Item1 != 0) ? currentSample.Item3 : previousColor;
                    }

                    // The final call, with null samples and DateTime.MinValue, colours the samples
                    // left from startIndex onward with the last state.
                    PolarCoordinateConverter.ExpandStateData(null, null, active_samples, defaultColor, previousState, previousColor, DateTime.MinValue, startIndex, active_samples.Count);
                }
            }
        }

        /// <summary>
        /// Removes everything from startIndex to the end of the list, then appends the collection,
        /// so the new samples become the tail.
        /// </summary>
        public void ReplaceRangeAt(int startIndex, IList<DataSample> existing, IEnumerable<DataSample> collection)
        {
            int i = startIndex;
            while (i < existing.Count)
            {
                existing.RemoveAt(i);
            }

            foreach (var item in collection)
            {
                existing.Add(item);
            }
        }

        /// <summary>
        /// Builds one DataSample per point. With speed points present, only times where the
        /// correlation finds both a data point and a speed point produce a sample, carrying the
        /// speed value and speed status. Otherwise every cleansed point produces a plain sample.
        /// </summary>
        public static List<DataSample> GetDataSamples(IList<NormevexValue> speed_points, IList<NormevexValue> points, Action<DataSample> modifier = null, bool zero_invalid_data = false, bool use_blank_sample = false)
        {
            var new_samples = new List<DataSample>();

            if (speed_points != null && speed_points.Count > 0 &&
                points.IsNotNull() && points.Count > 0)
            {
                points = Cleanse(points).ToList();
                speed_points = Cleanse(speed_points);

                // Each group holds the data point first and the speed point second, matching the
                // order of the TimeSearch list.
                var correlation = new TimeSeriesCorrelation(new List<TimeSearch>() { new TimeSearch(points, null, null), new TimeSearch(speed_points, null, null) });

                foreach (var matched_range in correlation)
                {
                    var point = matched_range.First();
                    var spoint = matched_range.Skip(1).First();

                    if (point != null && spoint != null)
                    {
                        var ds = DataSample.Create(point.TimeValue, point.TimeValue, point.DataValue, point.Status, spoint.DataValue, 0, 0, false, spoint.Status);

                        ds.IsBlankDot = use_blank_sample;
                        ds.Description = point.Description;

                        if (modifier != null)
                        {
                            // The modifier runs before zeroing, so zeroing has the last say over
                            // the value of an invalid sample.
                            modifier(ds);
                        }

                        ZeroOutInvalidDAta(zero_invalid_data, ds);

                        new_samples.Add(ds);
                    }
                }
            }
            else
            {
                // Without speed data, each cleansed point maps one-to-one to a sample, including
                // the status-0 copies that Cleanse inserts after gaps.
                points = Cleanse(points).ToList();

                for (int i = 0; i < points.Count; ++i)
                {
                    var ds = new DataSample(points[i].TimeValue, points[i].DataValue)
                    {
                        Description = points[i].Description,
                        Status = points[i].Status,
                        IsBlankDot = use_blank_sample
                    };
                    if (modifier != null)
                    {
                        modifier(ds);
                    }

                    ZeroOutInvalidDAta(zero_invalid_data, ds);

                    new_samples.Add(ds);
                }
            }

            return new_samples;
        }

        private static void ZeroOutInvalidDAta(bool zero_invalid_data, DataSample sample)
        {
            // Only the value is cleared; the status still marks the sample as invalid.
            if (!sample.Status.HasFlag(DataStatus.Valid) && zero_invalid_data)
            {
                sample.Double = 0;
            }
        }
    }
}
