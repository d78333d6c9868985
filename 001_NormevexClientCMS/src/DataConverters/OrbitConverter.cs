/*
 * Turns a pair of timebase waveforms from two probes into orbit samples and stores them on the
 * trace, with x taken from the waveform-A series and y from the waveform-B series. Convert picks
 * the source series, either from the supplied time-series data or rebuilt from the trace's own
 * interleaved samples. It then gathers state annotations, chooses a speed series and hands off to
 * ProcessData. ProcessData walks the two point lists index by index, counts phase triggers to cap
 * the orbit at the preferred number of revolutions, and builds each point with
 * CalculateOrbitSample. The protected flags and virtual methods let subclasses change the probe
 * pair, revolution count, center gap and post-processing.
 */
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Extensions;
using System;

namespace Normevex.Client.CMS.DataConverters
{
    public class OrbitConverter : IDataConverter
    {
        /// <summary>
        /// Largest allowed gap between the first points of the two waveforms; if their start times
        /// differ by more than this, ProcessData clears the trace instead of pairing points.
        /// </summary>
        public const double MaximumTimeDifferenceInMilliseconds = 1.0;
        public const double PhaseTriggerGapPercentScale = 12.0;

        /// <summary>
        /// One instance, built with PhaseTriggerGapPercentScale, that ProcessData uses to insert
        /// blanks into the generated samples when UseBlankBright is set.
        /// </summary>
        private readonly BlankBrightConverter blankBright = new BlankBrightConverter(true, PhaseTriggerGapPercentScale);

        /// <summary>
        /// When set, Convert rebuilds the A and B series from the trace's own samples instead of
        /// the supplied data, unless the trace reports a compensation error.
        /// </summary>
        private readonly bool useInterleavedTrace;
        /// <summary>
        /// The constructor turns UseBlankBright and DoPhaseShift on and leaves OffsetByGap off, so
        /// by default x comes from the orthogonalized probe vector and the plot gets blanks and a
        /// phase shift; subclasses can change these flags.
        /// </summary>
        protected bool UseBlankBright;
        protected bool DoPhaseShift;
        protected bool OffsetByGap;

        public OrbitConverter(bool useInterleavedTrace = false)
        {
            this.useInterleavedTrace = useInterleavedTrace;

            UseBlankBright = true;
            DoPhaseShift = true;
        }

        /// <summary>
        ///     Method to convert a list of data to be an orbit measurement
        /// </summary>
        /// <param name="timeSeriesData">Time series data to convert to trace</param>
        /// <param name="trace">Trace to convert</param>
        /// <param name="container">Parent display container</param>
        /// <param name="config">Config indexer with options for this converter</param>
        public void Convert(IList<TimeSeriesData> timeSeriesData, Normevex.Core.Domain.CMS.Trace trace, Container container,
                            IObjectIndexer config)
        {
            // Even with interleaved traces, the averaging check and speed series below still come
            // from the supplied data through relatedSeries.
            var relevantSeries = useInterleavedTrace && !DataConverterHelpers.HasCompensationError(trace)
                                     ? GetInterleavedWaveformSeries(trace)
                                     : DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);

            // Returning here leaves NextSamples as it was; past this point it is reset, so a later
            // failure yields an empty list instead of stale samples.
            if (relevantSeries == null || !DataConverterHelpers.SeriesHasAllTraceReferences(trace, timeSeriesData))
                return;

            trace.NextSamples = new List<DataSample>();

            var probePair = GetProbePair(relevantSeries, config);

            var relatedSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);
            // A related series ordered as _4x marks averaged data, which decides below which speed
            // series is used.
            var isAveraging = relatedSeries.FirstOrDefault(series => series.RelationshipOrder == (int) TimeSources._4x) != null;

            var globalPreference = GeneralPreference.GetGlobalPreference();
            var showStateAnnotations = globalPreference.ShowDataAnnotations;

            IList<NormevexValue> traceStates = new List<NormevexValue>();
            if (showStateAnnotations)
            {
                IList<TimeSeriesData> stateSeries = null;
                var stateRelationship =
                    trace.Relationships.FirstOrDefault(rel => rel.TypeId == DataReference.HasManyStates);
                if (stateRelationship != null)
                {
                    // Only event-type series whose id matches the trace's many-states child are
                    // kept; without that relationship stateSeries stays null and is passed on as
                    // null.
                    stateSeries =
                        timeSeriesData.Where(
                            tsd => DataReference.IsManyEventReference(tsd.RelationshipTypeID) && tsd.Id == stateRelationship.ChildId)
                                      .ToList();
                }

                traceStates = StateConverterHelpers.GetOrderedTraceStates(trace, stateSeries);
            }

            // Without probe data no samples are built, but the phase-shift error for the pair is
            // still appended below.
            if (probePair.HasData)
            {
                var relationshipOrder = isAveraging ? TimeSources._4x : TimeSources.CurrentValues;
                var speedSeries = DataConverterHelpers.GetSeriesWithTypeIds(relatedSeries,
                                                                            DataReference.HasFilteredSpeed,
                                                                            DataReference.HasSpeed);
                // Filtered-speed and plain-speed series are both accepted and the first with the
                // matching order wins; if none matches, chosenSeries is null and ProcessData falls
                // back to an empty speed list.
                var chosenSeries =
                    speedSeries.FirstOrDefault(series => series.RelationshipOrder == (int) relationshipOrder);

                ProcessData(chosenSeries, traceStates, trace, config, probePair);
            }

            var error = DataConverterHelpers.PhaseShiftPlotError(probePair);
            trace.AppendError(error);
        }

        private void ProcessData(TimeSeriesData speedSeries, IList<NormevexValue> traceStates, Trace trace, IObjectIndexer config, ProbePair probePair)
        {
            // The trace's time range follows the x (Following) waveform.
            trace.TimeSeriesRange = probePair.Following.TimeSeriesRange;

            var speedTimeSeriesData = new FastTrendList(new List<IFastTrend>
            {
                FastTrendData.Create(Guid.Empty, speedSeries?.Points ?? new List<NormevexValue>())
            });

            var rawSpeedTimeSeriesData =
                new FastTrendList(speedTimeSeriesData.Compress(new MediaFileTimeIdAdapter()));

            // Every orbit point gets the speed sample found at the end of the x waveform's range;
            // with no speed data, value and status fall back to 0 further down.
            var latestSpeedSample = rawSpeedTimeSeriesData.FindSample(probePair.Following.TimeSeriesRange.End);

            var centerGap = GetCenterGap(trace, config);

            // Indexes the first point directly, so Following must hold at least one point; the
            // First calls below need the same of Preceding.
            var firstSample = probePair.Following.Points[0].TimeValue;
            var phaseTriggers = 0;
            var nextIsPhaseTrigger = false;

            int totalRevolutions = GetRevolutions();
            int orbitFrequency = 0;

            // The state lookup uses the earlier of the two waveform start times.
            var stateTimeRange = probePair.Following.Points.First().TimeValue;
            if (probePair.Preceding.Points.First().TimeValue < stateTimeRange)
                stateTimeRange = probePair.Preceding.Points.First().TimeValue;

            var oldLimits = StateConverterHelpers.GetStateInformation(traceStates, stateTimeRange);
            // A state without color is replaced by State.Empty, so the trace's color and name come
            // from the empty state.
            var oldState = oldLimits.Item1.HasNoColor ? State.Empty : oldLimits.Item1;
            trace.StateColor = oldState.Color.ToString();
            trace.TraceState = oldState.Name;

            System.Windows.Media.SolidColorBrush defaultColor = null;
            // The trace brush is read through UI.Update and later handed to UpdateStateAndColor as
            // the default color.
            Core.Client.UI.Update(() => { defaultColor = trace.Brush; });

            // Example: first points 2 ms apart exceed the 1 ms limit, so the trace is cleared and
            // no orbit is drawn.
            if (Math.Abs((probePair.Following.Points.First().TimeValue - probePair.Preceding.Points.First().TimeValue).TotalMilliseconds) >
                MaximumTimeDifferenceInMilliseconds)
            {
                trace.ClearData = true;
                trace.NextSamples = new List<DataSample>();
            }
            else
            {
                var generatedSamples = new List<DataSample>();

                // Points are paired by index, so both lists must line up sample for sample. The
                // loop also stops once phaseTriggers exceeds totalRevolutions: with 2 revolutions
                // it runs until the third trigger is counted, so the orbit covers the points
                // before that trigger.
                for (var idx = 0; idx < probePair.Following.Points.Count && idx < probePair.Preceding.Points.Count && phaseTriggers <= totalRevolutions; idx++)
                {
                    var xValue = probePair.Following.Points[idx];
                    var yValue = probePair.Preceding.Points[idx];

                    // Null points and waveform start or end markers carry no data and are skipped
                    // without clearing nextIsPhaseTrigger.
                    if (xValue == null ||
                        xValue.IsWaveformEnd ||
                        xValue.IsWaveformStart ||
                        yValue == null ||
                        yValue.IsWaveformStart ||
                        yValue.IsWaveformEnd)
                        continue;

                    // The test is signed, x time minus y time, so only an x point at least 10 ms
                    // after its y point is rejected and logged.
                    if (xValue.TimeValue - yValue.TimeValue < TimeSpan.FromMilliseconds(10))
                    {
                        // A trigger point produces no sample; it bumps the count and flags the
                        // next valid pair so that sample can be blanked.
                        if (xValue.IsPhaseTrigger || yValue.IsPhaseTrigger)
                        {
                            phaseTriggers++;
                            nextIsPhaseTrigger = true;
                            continue;
                        }

                        var dataSample = CalculateOrbitSample(probePair, centerGap, latestSpeedSample?.DataValue ?? 0,
                            latestSpeedSample?.Status ?? 0, firstSample, phaseTriggers,
                            nextIsPhaseTrigger, totalRevolutions, xValue, yValue);
                        // Frequency is simply a running index of emitted samples, starting at 0.
                        dataSample.Frequency = orbitFrequency++;

                        generatedSamples.Add(dataSample);
                    }
                    else
                    {
                        Log.AtWarning($"Orbit converter found samples more than 10 milliseconds apart: {(xValue.TimeValue-yValue.TimeValue).TotalMilliseconds}");
                    }

                    // Reached after an emitted sample or a logged mismatch, so the trigger flag
                    // applies only to the first pair after the trigger.
                    nextIsPhaseTrigger = false;
                }

                // The order matters: states and colors are applied first, then blanks are
                // inserted, then the phase shift runs on the final list.
                StateConverterHelpers.UpdateStateAndColor(generatedSamples, defaultColor, oldState);

                if (UseBlankBright)
                {
                    generatedSamples = blankBright.InsertBlanks(generatedSamples, probePair.Following.DataRange,
                        probePair.Preceding.DataRange);
                }

                if (DoPhaseShift)
                {
                    DataConverterHelpers.PhaseShiftPlot(generatedSamples, probePair);
                }

                trace.NextSamples = generatedSamples;
            }
        }

        /// <summary>
        /// Builds one orbit point from an x and a y value. With OffsetByGap, each axis is offset
        /// from the center gap using the x probe's direction and the y probe's angle. Otherwise x
        /// comes from the pair's orthogonalized vector of both values and y is the raw y value. The
        /// statuses of both points are OR-ed, and the point is marked blank only when it follows a
        /// trigger, blanking is on and the trigger count is at most revolutions.
        /// </summary>
        public DataSample CalculateOrbitSample(ProbePair probePair, in Vector center, double speed,
            uint speedStatus, DateTime first, int phaseTriggers, bool nextIsPhaseTrigger,
            int revolutions, NormevexValue xValue, NormevexValue yValue)
        {
            var x = OffsetByGap
                ? DataConverterHelpers.CalcHorizontalSample(center.X, xValue.DataValue, probePair.Following.Direction)
                : probePair.GetOrthogonalizedVector(new Vector(xValue.DataValue, yValue.DataValue)).X;

            var y = OffsetByGap
                ? DataConverterHelpers.CalcVerticalSample(center.Y, yValue.DataValue, probePair.Preceding.Angle)
                : yValue.DataValue;

            var useBlankBright = nextIsPhaseTrigger && UseBlankBright && phaseTriggers < revolutions + 1;

            var dataSample = DataSample.Create(first, xValue.TimeValue, x,
                xValue.Status | yValue.Status,
                speed, useBlankBright ? (uint) IntensityColors.Blank : 0, y, nextIsPhaseTrigger && UseBlankBright,
                0u);

            // Raw values are kept alongside the plotted x and y, and the timestamp comes from the
            // x point.
            dataSample.RawDouble = xValue.DataValue;
            dataSample.RawY = yValue.DataValue;
            dataSample.DateTime = xValue.TimeValue;
            dataSample.SpeedStatus = speedStatus;
            return dataSample;
        }

        /// <summary>
        /// Takes the first waveform-A series as x and the first waveform-B series as y; either may
        /// be null, and ProbePair.FromConfig receives them as found.
        /// </summary>
        protected virtual ProbePair GetProbePair(IList<TimeSeriesData> timeSeriesData, IObjectIndexer config)
        {
            var xSeries =
                   DataConverterHelpers.GetTypeSpecificSeries(timeSeriesData.ToList(),
                                                              DataReference.HasTimebaseWaveformA)
                               .FirstOrDefault();

            var ySeries =
                DataConverterHelpers.GetTypeSpecificSeries(timeSeriesData.ToList(),
                                                           DataReference.HasTimebaseWaveformB)
                            .FirstOrDefault();

            return ProbePair.FromConfig(xSeries, ySeries, "X Point", "Y Point", config);
        }

        protected virtual int GetRevolutions()
        {
            return GeneralPreference.GetGlobalPreference().OrbitRevolutions;
        }

        /// <summary>
        /// A zero vector by default; it only affects samples when OffsetByGap is set.
        /// </summary>
        protected virtual Vector GetCenterGap(Trace trace, IObjectIndexer config)
        {
            return new Vector(0, 0);
        }

        /// <summary>
        /// Splits the trace's effective samples into waveforms and turns each non-empty one into a
        /// series with a new random cache id. The first non-empty waveform is tagged waveform A and
        /// every later one waveform B, so with three waveforms GetProbePair picks the second as y.
        /// Each series spans its first to last sample time.
        /// </summary>
        private static IList<TimeSeriesData> GetInterleavedWaveformSeries(Normevex.Core.Domain.CMS.Trace trace)
        {
            var newList = new List<TimeSeriesData>();

            var waveforms = DataConverterHelpers.ParseMultipleWaveforms(trace.GetEffectiveSamples().ToList());
            var index = 0;

            foreach (var waveform in waveforms)
            {
                if (waveform.Count == 0)
                    continue;

                var refId = DataReference.HasTimebaseWaveformA;
                if (index != 0)
                    refId = DataReference.HasTimebaseWaveformB;

                var cacheId = new CacheId(Guid.NewGuid(), refId);
                var values = new List<NormevexValue>();
                foreach (var sample in waveform)
                {
                    values.Add(new NormevexValue(sample.DateTime, sample.Double, sample.Status, sample.IsPhaseTrigger));
                }

                var range = Range<DateTime>.Create(waveform.First().DateTime, waveform.Last().DateTime);
                var nextData = new TimeSeriesData(cacheId, range, waveform.First().DateTime) { Points = values };

                newList.Add(nextData);
                index++;
            }

            return newList;
        }
    }
}
