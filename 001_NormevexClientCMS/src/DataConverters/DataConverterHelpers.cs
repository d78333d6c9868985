using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core;
using Normevex.CoreDisplay.DataConverters;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Setpoint.Core;

namespace Normevex.Client.CMS.DataConverters
{
    public static class DataConverterHelpers
    {
        ///<summary>
        /// The recommended value of used on probe channels in a WT trace.
        /// Note that there are other set-ups where 'Horizontal' and 'Vertical' channel names are not used.
        ///</summary>
        public const string HorizontalChannelAsset = "Horizontal";
        public const string VerticalChannelAsset = "Vertical";

        /// <summary>
        /// Returns the points of the first series that is both linked by a Speed relationship
        /// (matching child id and order) and typed as a speed reference; null when no series
        /// qualifies.
        /// </summary>
        public static IList<NormevexValue> FindSpeed(Trace trace, IList<TimeSeriesData> timeSeriesCollection)
        {
            var speedRelationships = trace.Relationships.Where(r => r.RelationshipType == RelationshipTypes.Speed);

            var timeSeriesData = timeSeriesCollection.FirstOrDefault(t =>
                speedRelationships.Any(r => r.ChildId == t.Id && r.Order == t.RelationshipOrder) && DataReference.IsSpeedReference(t.RelationshipTypeID));
            return timeSeriesData?.Points;
        }

        /* this method uses positive angle and direction
         * However there is no need for negative resolution here since the two probes are always orthogonal (up to a negation)
         * We only need the positive angles to be able to rotate correctly to lie on the straight axis
         */

        public static string PhaseShiftPlotError(ProbePair probePair)
        {
            if (!probePair.HasProbes)
            {
                return string.Empty;
            }
            var positive = ValidatePositiveInputs(probePair);
            if (!positive)
            {
                return Strings.PostiveOrienationInputRequired;
            }
            var orthogonal = probePair.IsApproximatelyOrthogonal;
            if (!orthogonal)
            {
                return Strings.NotOrthogonalProbePlacements;
            }
            return string.Empty;
        }

        /// <summary>
        /// Both probe angles must be zero or more; a negative angle on either probe fails.
        /// </summary>
        public static bool ValidatePositiveInputs(ProbePair probePair)
        {
            return probePair.Preceding.Angle >= 0 && probePair.Following.Angle >= 0;
        }

        /// <summary>
        /// Phase shift a plot of phenomenon x against another plot of phenomenon y.
        /// This is used to be able to analyze and display data on a straight axes system instead of the clock face system.
        /// </summary>
        /// <param name="dataSamples"></param>
        /// <param name="probePair"></param>
        public static void PhaseShiftPlot(List<DataSample> dataSamples, ProbePair probePair)
        {
            // Validation
            var positive = ValidatePositiveInputs(probePair);
            if (!positive)
            {
                return;
            }

            // This rotation is to get probe placement in standard cartesian system. So it is dependent on trace probe angles, not channel angles
            var radians = -probePair.Preceding.ClockwiseAngle.ToRadians();

            // Rotate all samples
            foreach (var sample in dataSamples.Where(item => item != null))
            {
                var probes = new Vector(sample.Double, sample.Y);
                var rotated = probes.Rotate(radians);
                sample.Double = rotated.X;
                sample.Y = rotated.Y;
            }
        }

        /// <summary>
        /// Splits a flat sample stream into the runs found between start and end markers; null
        /// samples and samples outside a marked run are dropped. Null or empty input gives an empty
        /// list.
        /// </summary>
        public static IList<List<DataSample>> ParseMultipleWaveforms(IList<DataSample> samples)
        {
            var waveforms = new List<List<DataSample>>();

            if (samples != null && samples.Count > 0)
            {
                var alldata = new Queue<DataSample>(samples);

                // At least one list always exists once input is present, so a stream with no start
                // marker yields one empty waveform.
                waveforms.Add(new List<DataSample>());

                var currentWave = 0;

                while (alldata.Count > 0)
                {
                    var peek = alldata.Peek();
                    if (peek != null && peek.IsWaveformStart)
                    {
                        alldata.Dequeue();
                        // A run with no end marker takes the rest of the stream.
                        while (alldata.Count > 0 && (alldata.Peek() == null || !alldata.Peek().IsWaveformEnd))
                        {
                            var sample = alldata.Dequeue();
                            if (sample != null)
                            {
                                waveforms[currentWave].Add(sample);
                            }
                        }
                        if (alldata.Count > 0)
                        {
                            alldata.Dequeue();
                        }

                        // A new empty list is only opened while samples remain, so the trailing
                        // list is dropped when the stream ends on an end marker but kept, empty,
                        // when trailing unmarked samples follow.
                        if (alldata.Count > 0)
                        {
                            currentWave++;
                            waveforms.Add(new List<DataSample>());
                        }
                    }
                    else
                    {
                        alldata.Dequeue();
                    }
                }
            }

            return waveforms;
        }

        /// <summary>
        /// Validates if the the series has all required references contained by a given trace
        /// </summary>
        /// <param name="trace"> Trace to validate against</param>
        /// <param name="series">Series to validate</param>
        /// <returns> True if the trace has all references, false otherwise</returns>
        public static bool SeriesHasAllTraceReferences(Trace trace, IList<TimeSeriesData> series)
        {
            var relatedSeries = GetRelationedSeries(trace, series);

            var valid = true;

            // Every remaining relationship type must be carried by at least one related series;
            // the loop does not stop early, so the result is false if any type is missing.
            foreach (
                // Attributes, asset relationships, and data are loaded differently, hence straight up to ignore validating certain relationships that are not data
                var rel in trace.Relationships.Where(r => r.TypeId != DataReference.HasAttribute && r.TypeId != DataReference.HasAsset))
            {
                var match = relatedSeries.FirstOrDefault(m => m.RelationshipTypeID == rel.TypeId);
                if (match == null)
                {
                    valid = false;
                }
            }

            return valid;

        }

        /// <summary>
        /// Fetches all the series that are related to the trace
        /// </summary>
        public static IList<TimeSeriesData> GetRelationedSeries(Trace trace, IList<TimeSeriesData> series)
        {
            // Keeps the non-null series whose id matches any relationship of the trace, in input
            // order.
            return series.Where(ts => ts != null && trace.Relationships.Any(ts.IsSameId)).ToList();
        }

        public static IList<TimeSeriesData> GetTypeSpecificSeries(IList<TimeSeriesData> series, Guid type)
        {
            return series.Where(ts => ts != null && ts.RelationshipTypeID == type).ToList();
        }

        public static IList<TimeSeriesData> GetSeriesWithTypeIds(this IList<TimeSeriesData> series, params Guid[] idList)
        {
            return series.GetSeriesWithTypeIds((IEnumerable<Guid>)idList);
        }

        public static IList<TimeSeriesData> GetSeriesWithTypeIds(this IList<TimeSeriesData> series, IEnumerable<Guid> idList)
        {
            return series.Where(ts => ts != null && idList != null && idList.Contains(ts.RelationshipTypeID)).ToList();
        }

        public static IList<TimeSeriesData> GetSeriesWithWhereTypeIsTrue(this IList<TimeSeriesData> series, Func<Guid, bool> where)
        {
            return series.Where(ts => ts != null && where(ts.RelationshipTypeID)).ToList();
        }

        public static bool IsReferenceDataActivated(TimeSources timeSource)
        {
            return ReferenceDataService.FindReferenceData(timeSource) != null;
        }

        public static bool HasCompensationError(Trace trace)
        {
            return trace.TraceError.Contains(Strings.NoCompensation);
        }
        
        /// <summary>
        /// Builds a pair from the two probes and reports whether this probe is the one ordered as
        /// Preceding; equal angle and direction on both probes also return true.
        /// </summary>
        public static bool IsYChannel(double myAngle, OrientationDirection myDirection, double theOtherAngle, OrientationDirection otherDirection)
        {
            var me = new Probe{Angle = myAngle, Direction = myDirection};
            var it = new Probe{Angle = theOtherAngle, Direction = otherDirection};
            var pair = ProbePair.FromProbes(me, it);
            return myAngle == pair.Preceding.Angle && myDirection == pair.Preceding.Direction;
        }

        /// <summary>
        /// Find the specified series based on its relationship type and time source.
        /// </summary>
        public static TimeSeriesData GetSpecificSeries(this IList<TimeSeriesData> series, Guid type, TimeSources source = TimeSources.None)
        {
            // The time source is matched by its integer value against RelationshipOrder; null when
            // nothing matches.
            return
                series.FirstOrDefault(ts => ts != null && ts.RelationshipOrder == (int)source && ts.RelationshipTypeID == type);
        }

        public static IList<TimeSeriesData> GetLatestUniqueSeries(IList<TimeSeriesData> series)
        {
            var uniqueSeries = new List<TimeSeriesData>();

            // Last finds the final element equal to each item, so the result keeps one entry per
            // distinct value in first-seen order.
            series.Each(ts => uniqueSeries.Add(series.Last(s => s == ts)));

            return uniqueSeries.Distinct().ToList();
        }

        /// <summary>
        /// Returns rotations per minute from the gap between the first two phase triggers, e.g. 20
        /// ms apart gives 1000 / 20 * 60 = 3000. With one trigger the span of the data points is
        /// used instead; null input, no trigger or a zero span gives 0.
        /// </summary>
        public static double CalculateSpeedBasedOnPTMarks(TimeSeriesData samples)
        {
            var speed = 0.0;
            if (samples == null)
            {
                return speed;
            }

            var NumberOfPhaseTriggers = samples.Points.Where(s => s.IsPhaseTrigger).ToList();
            var msElapsed = 0.0;

            if (NumberOfPhaseTriggers.Count > 1)
            {
                // DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds.
                msElapsed = ((NumberOfPhaseTriggers.ElementAt(1).TimeValue.Ticks - NumberOfPhaseTriggers.ElementAt(0).TimeValue.Ticks) / 10000.0);
            }
            else if (NumberOfPhaseTriggers.Count == 1)
            {
                var dataSamples = samples.Points.Where(s => s.IsDataPoint() && !s.IsPhaseTrigger).ToList();

                if (dataSamples.Count > 1)
                {
                    var delta = ((dataSamples.ElementAt(dataSamples.Count - 1).TimeValue.Ticks - dataSamples.ElementAt(0).TimeValue.Ticks) / 10000.0);

                    //One sample is not measured and added to traces, so some compensation needs to be done to calculate delta correctly
                    msElapsed = delta + Convert.ToInt32(1.0 / dataSamples.Count * delta);
                }
            }

            if (msElapsed > 0)
            {
                var x = 1 / msElapsed * 1000;
                speed = x * 60;
            }

            return speed;
        }

        /// <summary>
        /// Builds a query of the form PlotComponents[Name-&gt;obj].prop, with ";UOM=" and the unit
        /// name appended when a unit id is given; a null result is logged and still returned.
        /// </summary>
        public static object TryGetAFProperty(IObjectIndexer config, string objectName, string propertyName, bool fromNameId = false, Guid unitId = new Guid())
        {
            var afVariableName = fromNameId ? "NameId" : "Name";
            var unit = string.Empty;
            if (unitId != Guid.Empty)
            {
                unit = ";UOM=" + Normevex.Core.Client.Helpers.All.AllStores[Stores.Units].Single<Unit>(unitId).Name;
            }
            var query = "PlotComponents[" + afVariableName + "->" + objectName + "]." + propertyName + unit;
            var propVal = config[query];

            if (propVal == null)
            {
                Log.AtError("Failed to retrieve an AF attribute. Query: " + query);
            }

            return propVal;
        }

        /// <summary>
        /// Rescales a gap from the channel unit to the trace unit by the ratio of unit gains; equal
        /// ids skip the lookups.
        /// </summary>
        private static double ConvertGap(Guid channelScaleFactorId, Guid traceUnitId, double gap)
        {
            if (traceUnitId == channelScaleFactorId)
            {
                return gap;
            }
            var traceUnitGain = Normevex.Core.Client.Helpers.All.AllStores[Stores.Units].Single<Unit>(traceUnitId).Gain;
            var channelUnitGain = Normevex.Core.Client.Helpers.All.AllStores[Stores.Units].Single<Unit>(channelScaleFactorId).Gain;
            return gap * (channelUnitGain / traceUnitGain);
        }

        public static double CalcHorizontalSample(double horizontalGap, double sample, OrientationDirection orientation)
        {
            if (orientation != OrientationDirection.Clockwise)
            {
                return sample - horizontalGap;
            }
            return horizontalGap - sample;
        }

        /// <summary>
        /// Any non-zero angle subtracts the sample from the gap; only an angle of exactly zero
        /// keeps the sample sign.
        /// </summary>
        public static double CalcVerticalSample(double verticalGap, double sample, double angle)
        {
           // The sign of sample is swapped if angle is zero
            if (angle != 0)
            {
                return verticalGap - sample;
            }
            return sample - verticalGap;
        }

        /// <summary>
        /// Solves for the orthogonal component of x when the x axis is skewed by the given angle;
        /// an angle of zero or pi divides by zero and gives infinity or NaN.
        /// </summary>
        public static double AdjustXValueToOrthogonalValue(double angleBetweenInRad, double xValue, double yValue)
        {
            var horComp = yValue * Math.Cos(angleBetweenInRad);
            var vertComp = (xValue - horComp) / Math.Sin(angleBetweenInRad);
            return vertComp;
        }


        /// <summary>
        /// Returns 0 unless the trace has a Cylinder and the matching Horizontal or Vertical
        /// channel relationship and all three config values exist.
        /// </summary>
        public static double GetCenterGap(Trace trace, IObjectIndexer config, bool isHorizontal)
        {
            // Retrieve the appropriate values, convert them, put them in the DataSample
            var center = 0.0;

            // fetch the cylinder guid
            var cylinderRelationship = trace.Relationships.FirstOrDefault(rel => rel.Name == "Cylinder");
            if (cylinderRelationship == null)
            {
                return center;
            }
            var assetName = isHorizontal ? HorizontalChannelAsset : VerticalChannelAsset;
            var channel = trace.Relationships.FirstOrDefault(rel => rel.Name == assetName);
            if (channel == null)
            {
                return center;
            }
            var calcCenterGapVariable = isHorizontal ? "HorizontalCalcCenterGap" : "VerticalCalcCenterGap";
            var centerGap = config.GetObject(calcCenterGapVariable, cylinderRelationship);
            var centerGapScaleFactor = config.GetObject("Scale Factor", channel);
            var centerGapScaleFactorUnit = config.GetObject("Scale Factor UOM ID", channel);

            if (centerGap != null && centerGapScaleFactor != null && centerGapScaleFactorUnit != null)
            {
                center = (float)centerGap;
                // The gap is multiplied by 1000 and divided by the scale factor before unit
                // conversion; a zero scale factor gives infinity.
                center *= 1000 / (float)centerGapScaleFactor;
                var convMethodUnitId = (Guid)centerGapScaleFactorUnit;
                var traceUnitId = trace.ScaleType.UnitId;
                center = ConvertGap(convMethodUnitId, traceUnitId, center);
            }
            return center;
        }
      }
}
