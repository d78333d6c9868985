/*
 * Builds shaft centerline samples from two probe series (values A and B), plus optional speed and
 * state-event series. Convert resolves the related series, builds a ProbePair and seeds its zero
 * references from earlier samples when both are zero. It then reads the trace brush through
 * UI.Update and hands everything to ProcessNewData. That method merges the two probes' timestamps
 * and interpolates the other probe at each time. Each raw vector is shifted by the zero reference,
 * orthogonalized, optionally rotated and tagged with speed and state colour. The results replace
 * the trace's samples when any series asks to clear data, and are appended otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Client.Interfaces;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataConverters
{
    public class ShaftCenterlineConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // Pending NextSamples win; otherwise the displayed samples minus fabricated ones are
            // used, and null entries survive this filter because a null gives false for
            // IsFabricated.
            var previousSamples = trace.NextSamples ?? trace.DataSamples.Where(s => !(s?.IsFabricated ?? false)).ToList();
            
            var newTimeSeriesData = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData.ToList());

            var probePair = GetProbePair(trace, newTimeSeriesData, config);
            // Without both probes the trace is left exactly as it was.
            if (probePair is null || !probePair.HasProbes)
                return;

            //Polar variables
            var speedsTimeSeries =
                DataConverterHelpers.GetTypeSpecificSeries(newTimeSeriesData, DataReference.HasManySpeeds)
                    .FirstOrDefault();
            var speedSeries = speedsTimeSeries.IsNotNull() ? speedsTimeSeries.Points : new List<NormevexValue>();

            TimeSeriesData eventTimeSeries = null;
            // The state series is the event series whose Id equals the child of the trace's
            // HasManyStates relationship; without that relationship, the event list stays empty.
            var stateRelationship = trace.Relationships.FirstOrDefault(rel => rel.TypeId == DataReference.HasManyStates);
            if (stateRelationship.IsNotNull())
                eventTimeSeries = timeSeriesData.FirstOrDefault(tsd =>
                    DataReference.IsManyEventReference(tsd.RelationshipTypeID) && tsd.Id == stateRelationship.ChildId);
            var eventSeries = eventTimeSeries.IsNotNull() ? eventTimeSeries.Points : new List<NormevexValue>();
            
            // The last real sample becomes the starting point for state expansion, so a state
            // change at the start of new data can link to what is already shown.
            var lastDataPoint = previousSamples.LastOrDefault(s => s != null && !s.IsFabricated);

            DefaultZeroPositionWithExistingDataIfNotSet(previousSamples, probePair);
            // the trace may get changed on user interactions
            SolidColorBrush defaultColor = null; // default 
            // The delegate writes into the captured local, because the brush can change through
            // user interaction.
            UI.Update(() => defaultColor = trace.Brush, "", DispatcherPriority.Normal);
            
            var newSamples = ProcessNewData(probePair, speedSeries,
                prevSample: lastDataPoint, 
                eventSeries: eventSeries,
                defaultColor: defaultColor);

            // A single series flagged ClearData is enough to replace all samples instead of
            // appending.
            if (newTimeSeriesData.Any(s => s.ClearData))
                trace.NextSamples = newSamples;
            else
                trace.AddSamples = newSamples;
            trace.AppendError(DataConverterHelpers.PhaseShiftPlotError(probePair));
        }

        /// <summary>
        /// Seeds zero references only when both are exactly 0 and a non-null sample exists.
        /// Example: if the first sample has RawDouble 12.5 and RawY -3, Following gets 12.5 and
        /// Preceeding gets -3, so new positions are measured from that first point.
        /// </summary>
        private static void DefaultZeroPositionWithExistingDataIfNotSet(IList<DataSample> effectiveNext,
            ProbePair probePair)
        {
            if (effectiveNext.Any(e => e != null) && 
                probePair.Following.ZeroReference ==
                0 && probePair.Preceeding.ZeroReference == 0)
            {
                var e = effectiveNext.First(s => s != null);
                probePair.Following.ZeroReference = e.RawDouble;
                probePair.Preceeding.ZeroReference = e.RawY;
            }
        }

        private List<DataSample> ProcessNewData(ProbePair probePair, IList<NormevexValue> speedSeries, IList<NormevexValue> eventSeries, DataSample prevSample, SolidColorBrush defaultColor)
        {
            var list = new List<DataSample>();
            // An empty result here still reaches Convert, which then stores an empty list.
            if (!probePair.Following.HasData)
                return list;
            bool doRotation = DataConverterHelpers.ValidatePositiveInputs(probePair);
            // The clockwise angle is negated for Rotate; for example, 90 degrees gives about
            // -1.571 radians.
            var angleRadians = -probePair.Preceeding.ClockwiseAngle.ToRadians();
            var fileTimeConverter = new MediaFileTimeIdAdapter();

            var fastTrends =
                new FastTrendList(new List<IFastTrend>
                {
                    FastTrendData.Create(Guid.Empty, speedSeries)
                });

            var currentSpeeds = new FastTrendList(fastTrends.Compress(fileTimeConverter));

            var index = 0;
            var index2 = 0;
            // Keeps only events whose Description is a CmsEventRecordView with an "EventType"
            // attribute of 100, sorted by time for the state lookup.
            var orderedEventData = eventSeries == null ? new List<NormevexValue>() :
                eventSeries.Where(ev=> (ev.Description as CmsEventRecordView) is CmsEventRecordView cev && cev.Attributes.Any(att=>att.Key == "EventType" && att.IntValue == 100)).OrderBy(mv => mv.TimeValue).ToList();

            // -1 marks that no sample has been processed yet.
            var prevStatus = -1;
            var colorName = string.Empty;
            long combinedStatusCode = 0;
            int newSamplesIdx = 0;
            // Merges both probes by time and stops when either runs out. Example: probe one at t=0
            // and t=2, probe two at t=1 and t=2. At t=0 probe two has no earlier point, so that
            // sample is dropped. At t=1 probe one is interpolated between 0 and 2. At t=2 both
            // indices advance together.
            while ( index < probePair.Following.Points.Count && index2 < probePair.Preceeding.Points.Count)
            {
                NormevexValue probe1point = (NormevexValue) probePair.Following.Points[index];
                NormevexValue probe2point = (NormevexValue)probePair.Preceeding.Points[index2];
                DateTime dataTime;
                // On equal timestamps both indices advance, and the first probe is interpolated
                // exactly at that time.
                if (probe1point.TimeValue < probe2point.TimeValue)
                {
                    dataTime = probe1point.TimeValue;
                    probe2point = InterpolateOtherPoint(probePair.Preceeding.Points, probe1point);
                    ++index;
                }
                else
                {
                    dataTime = probe2point.TimeValue;
                    if (probe1point.TimeValue == probe2point.TimeValue)
                        ++index;
                    probe1point = InterpolateOtherPoint(probePair.Following.Points, probe2point);
                    ++index2;
                }
                // A null here means the other probe had no point at or before this time.
                if (probe2point != null && probe1point != null)
                {
                    var vector1 = new Vector(probe1point.DataValue, probe2point.DataValue);
                    // If neither probe has a zero reference, the pair's reference is taken from
                    // this raw vector before the subtraction below.
                    if (probePair.Following.ZeroReference == 0 && probePair.Preceeding.ZeroReference == 0)
                        probePair.ZeroReference = vector1;
                    // Speed is looked up at the first probe's time and becomes 0.0 when nothing is
                    // found.
                    var speedOrTacho = currentSpeeds.FindSample(probe1point.TimeValue, 3600);
                    double value = speedOrTacho != null ? speedOrTacho.DataValue : 0.0;
                    var vector2 = vector1 - probePair.ZeroReference;
                    vector2 = probePair.GetOrthogonalizedVector(vector2);
                    var newVector = vector2;
                    if (doRotation)
                        newVector = vector2.Rotate(angleRadians);
                    const int combinedEventIndex = 0;
                    // The two probe statuses are OR-combined, so a flag set on either probe is
                    // carried into the sample.
                    DataSample dataSample =
                        DataSample.Create(dataTime, probe1point.TimeValue,
                            newVector.X, probe1point.Status | probe2point.Status, value, combinedEventIndex, newVector.Y);
                    // The unshifted vector is kept in RawDouble/RawY, which the zero-reference
                    // seeding reads on later calls.
                    dataSample.RawDouble = vector1.X;
                    dataSample.RawY = vector1.Y;

                    var stateBeforeAppending = prevStatus;
                    var (newCombinedStatusCode, endingStatus, startingColorName, startTime) = PolarCoordinateConverter.GetSampleColorFromState(orderedEventData, dataTime, stateBeforeAppending);
                    var startingStatus = endingStatus;
                    prevStatus = endingStatus;
                    // On a state change, ExpandStateData gets the run started at newSamplesIdx.
                    // Any sample it returns is added before the current one, and newSamplesIdx
                    // then marks where the new run begins.
                    if (stateBeforeAppending != startingStatus)
                    {
                        prevSample = PolarCoordinateConverter.ExpandStateData((ds1, ds2, b) => true, 2, false, prevSample, dataSample,
                            list, defaultColor, combinedStatusCode,colorName, startTime, newSamplesIdx);
                        newSamplesIdx = list.Count;
                        if (prevSample.IsNotNull())
                            list.Add(prevSample);
                    }
                    // A zero code keeps the previous code and colour, so later samples inherit the
                    // last known state.
                    combinedStatusCode = newCombinedStatusCode != 0 ? newCombinedStatusCode : combinedStatusCode;
                    colorName = newCombinedStatusCode != 0 ? startingColorName : colorName;
                    list.Add(dataSample);
                    prevSample = dataSample;
                }
            }
            // Only the last state run, from newSamplesIdx on, gets the final code and colour here,
            // while the whole list is returned.
            var newSamples = list.Skip(newSamplesIdx).ToList();
            PolarCoordinateConverter.UpdateSamplesState(newSamples, defaultColor, combinedStatusCode,colorName);
            
            return list;
        }
        
        /// <summary>
        /// Finds the nearest points at or before and at or after the reference time and
        /// interpolates between their ticks, keeping the earlier point's status. With no later
        /// point the earlier point is returned unchanged. With no earlier point the result is null.
        /// </summary>
        private static NormevexValue InterpolateOtherPoint(IList<NormevexValue> yPointsFiltered, NormevexValue xValue)
        {
            var lastOrDefault = yPointsFiltered.LastOrDefault(mv => mv.TimeValue <= xValue.TimeValue);
            var firstOrDefault = yPointsFiltered.FirstOrDefault(mv => mv.TimeValue >= xValue.TimeValue);
            var normevexValue = lastOrDefault;
            if (lastOrDefault.IsNotNull() && firstOrDefault.IsNotNull())
                normevexValue = new NormevexValue(xValue.TimeValue,
                    PointInterpolater.Interpolate(lastOrDefault.TimeValue.Ticks,
                        lastOrDefault.DataValue, firstOrDefault.TimeValue.Ticks, firstOrDefault.DataValue,
                        xValue.TimeValue.Ticks), lastOrDefault.Status);
            return normevexValue;
        }

        private ProbePair GetProbePair(Trace trace, IList<TimeSeriesData> timeSeriesData, IObjectIndexer config)
        {
            var ySeries = DataConverterHelpers.GetTypeSpecificSeries(timeSeriesData, DataReference.HasManyValuesA);
            var ySeries2 = DataConverterHelpers.GetTypeSpecificSeries(timeSeriesData, DataReference.HasManyValuesB);
            if (ySeries.IsNullOrEmpty() || ySeries2.IsNullOrEmpty())
                return null;
            var timeSeriesDatum1 = ySeries.First();
            var timeSeriesDatum2 = ySeries2.First();
            var newEnd = timeSeriesDatum1.RequestedTimeRange.End;
            // On ClearData the trace range becomes series A's requested range; otherwise an
            // existing range keeps its start and moves its end, and a null range stays null.
            if (trace.ClearData)
                trace.TimeSeriesRange = new Range<DateTime>(timeSeriesDatum1.RequestedTimeRange.Start, newEnd);
            else if (trace.TimeSeriesRange.IsNotNull())
                trace.TimeSeriesRange = new Range<DateTime>(trace.TimeSeriesRange.Start, newEnd);
            var ampClosePoint1series = DataConverterHelpers.GetSpecificSeries(timeSeriesData,
                DataReference.HasAmplitudeA, TimeSources.DefaultPointInTime);
            var ampClosePoint2series = DataConverterHelpers.GetSpecificSeries(timeSeriesData,
                DataReference.HasAmplitudeB, TimeSources.DefaultPointInTime);
            // Each reference value is the first point of the matching amplitude series at the
            // default point in time; a missing series or point yields 0.
            var refPoint = ampClosePoint1series.IsNotNull()
                ? ampClosePoint1series.Points.FirstOrDefault()
                    .Coalesce(m => (float)m.DataValue, 0F)
                : 0;
            var refPoint2 = ampClosePoint2series.IsNotNull()
                ? ampClosePoint2series.Points.FirstOrDefault()
                    .Coalesce(m => (float)m.DataValue, 0F)
                : 0;
            // Null points are removed before each probe is built, so the merge loop never indexes
            // a null point.
            var probe2 = Probe.FromConfig(
                ySeries2.First().Points.Where(d => d != null).ToList(), "two", config, refPoint2,
                timeSeriesDatum2.RequestedTimeRange);
            var probe1 =
                Probe.FromConfig(ySeries.First().Points.Where(d => d != null).ToList(), "one", config, refPoint,
                    timeSeriesDatum1.RequestedTimeRange);
            return ProbePair.FromProbes(probe2, probe1);
        }
    }
}
