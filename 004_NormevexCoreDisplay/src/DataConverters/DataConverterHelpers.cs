/*
 * Static helpers that data converters use to turn time series into chart samples. They pick series
 * that match a trace's relationships and find a speed series, split marked waveforms into separate
 * lists, and work out speed from phase-trigger marks. They also read configuration values through
 * indexer queries and compute center gaps converted between units. The probe-pair helpers share
 * ValidatePositiveInputs, so the error text and the rotation both reject negative angles.
 * GetCenterGap depends on ConvertGap, and SeriesHasAllTraceReferences builds on
 * GetRelationedSeries.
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

namespace Normevex.CoreDisplay.DataConverters
{
    public static class DataConverterHelpers
    {
        /// <summary>
        /// Relationship names that GetCenterGap looks up to find the channel for the horizontal or
        /// vertical gap.
        /// </summary>
        public const string HorizontalChannelAsset = "Horizontal";
        public const string VerticalChannelAsset = "Vertical";

        /// <summary>
        /// ProbePair.FromProbes decides which probe comes first, and the result is true when the
        /// first argument's angle and direction are the ones it chose as Preceeding. Two identical
        /// probes therefore always give true.
        /// </summary>
        public static bool IsYChannel(double myAngle, OrientationDirection myDirection, double theOtherAngle, OrientationDirection otherDirection)
        {
            var myProbe = new Probe { Angle = myAngle, Direction = myDirection };
            var theOtherProbe = new Probe { Angle = theOtherAngle, Direction = otherDirection };
            var probePair = ProbePair.FromProbes(myProbe, theOtherProbe);

            return myAngle == probePair.Preceeding.Angle && myDirection == probePair.Preceeding.Direction;
        }

        /// <summary>
        /// Takes the first series that is the child of a DocumentFile relationship with the same
        /// order and whose relationship type is a speed reference. It returns that series' points,
        /// or null when there is no match.
        /// </summary>
        public static IList<NormevexValue> FindSpeed(Trace trace, IList<TimeSeriesData> timeSeriesCollection)
        {
            var speedRelationships = trace.Relationships.Where(r => r.RelationshipType == RelationshipTypes.DocumentFile);
            var speedSeries = timeSeriesCollection.FirstOrDefault(t => speedRelationships.Any(r => r.ChildId == t.Id && r.Order == t.RelationshipOrder) && DataReference.IsSpeedReference(t.RelationshipTypeID));
            return speedSeries.IsNotNull() ? speedSeries.Points : null;
        }

        /// <summary>
        /// Checks run in order, so a pair with a negative angle that is also not orthogonal reports
        /// only the positive-input message. An empty string means the pair is acceptable or has no
        /// probes.
        /// </summary>
        public static string PhaseShiftPlotError(ProbePair probePair)
        {
            if (!probePair.HasProbes)
            {
                return string.Empty;
            }

            var positiveInputs = ValidatePositiveInputs(probePair);
            if (!positiveInputs)
            {
                return "PostiveOrienationInputRequired".Translate();
            }

            var diffOrthogonal = probePair.IsApproximatelyOrthogonal;
            if (!diffOrthogonal)
            {
                return "NotOrthogonalProbePlacements".Translate();
            }

            return string.Empty;
        }

        /// <summary>
        /// Rotates each non-null sample's (Double, Y) point in place by the negated clockwise angle
        /// of the preceding probe, in radians. Null entries are skipped, and nothing changes when
        /// either angle is negative.
        /// </summary>
        public static void PhaseShiftPlot(List<DataSample> dataSamples, ProbePair probePair)
        {
            var positiveInputs = ValidatePositiveInputs(probePair);
            if (!positiveInputs)
            {
                return;
            }

            var angle = -probePair.Preceeding.ClockwiseAngle.ToRadians();
            foreach (var sample in dataSamples.Where(item => item.IsNotNull()))
            {
                var v = new Vector(sample.Double, sample.Y);
                var rotatedV = v.Rotate(angle);
                sample.Double = rotatedV.X;
                sample.Y = rotatedV.Y;
            }
        }

        /// <summary>
        /// Returns one list per start/end marker pair, leaving out the markers and any samples
        /// outside a pair. Example: [S,a,b,E,x,S,c,E] gives [[a,b],[c]]. Input with no start marker
        /// gives one empty list, and samples after the last end marker leave a trailing empty list,
        /// as [S,a,E,x] gives [[a],[]].
        /// </summary>
        public static IList<List<DataSample>> ParseMultipleWaveforms(IList<DataSample> samples)
        {
            var returnList = new List<List<DataSample>>();

            if (!samples.IsNotNull() || samples.Count <= 0)
            {
                return returnList;
            }

            // The queue is a copy, so the caller's list is not consumed.
            Queue<DataSample> sampleQueue = new Queue<DataSample>(samples);
            returnList.Add(new List<DataSample>());
            int returnListIndex = 0;

            while (sampleQueue.Count > 0)
            {
                DataSample currentSample = sampleQueue.Peek();
                if (currentSample != null && currentSample.IsWaveformStart)
                {
                    //pop off the waveform start
                    sampleQueue.Dequeue();

                    //add all the points to the current returnList
                    while (sampleQueue.Count > 0 && !sampleQueue.Peek().IsWaveformEnd)
                    {
                        returnList[returnListIndex].Add(sampleQueue.Dequeue());
                    }

                    //pop off the waveform end, and if there are more points
                    //add another collection
                    if (sampleQueue.Count > 0)
                    {
                        sampleQueue.Dequeue();
                    }

                    // A new list is opened only if samples remain after the end marker, so a pair
                    // ending the input does not add an empty list.
                    if (sampleQueue.Count > 0)
                    {
                        returnListIndex++;
                        returnList.Add(new List<DataSample>());
                    }
                }
                else
                {
                    sampleQueue.Dequeue();
                }
            }

            return returnList;
        }

        public static bool ValidatePositiveInputs(ProbePair probePair)
        {
            // Both angles must be zero or greater. This is the shared gate for PhaseShiftPlotError
            // and PhaseShiftPlot.
            return probePair.Preceeding.Angle >= 0 && probePair.Following.Angle >= 0;
        }

        /// <summary>
        /// Every trace relationship except HasAttribute and HasAsset needs at least one related
        /// series with the same type id. A trace with no such relationships yields true.
        /// </summary>
        public static bool SeriesHasAllTraceReferences(Trace trace, IList<TimeSeriesData> series)
        {
            var relatedSeries = GetRelationedSeries(trace, series);
           
            var foundAllReferences = true;
            foreach (var rel in trace.Relationships.Where(r => r.TypeId != DataReference.HasAttribute && r.TypeId != DataReference.HasAsset))
            {
                if (relatedSeries.FirstOrDefault(m => m.RelationshipTypeID == rel.TypeId).IsNull())
                {
                    foundAllReferences = false;
                }
            }

            return foundAllReferences;
        }

        public static IList<TimeSeriesData> GetRelationedSeries(Trace trace, IList<TimeSeriesData> series)
        {
            // Keeps input order and drops default entries. A series is kept when any trace
            // relationship matches it through IsSameId.
            return series.Where(ts => ts != default(TimeSeriesData) && trace.Relationships.Any(ts.IsSameId)).ToList();
        }

        public static TimeSeriesData GetSpecificSeries(IList<TimeSeriesData> series, Guid type, TimeSources source)
        {
            // The integer value of the TimeSources enum is compared with the series'
            // RelationshipOrder.
            return series.FirstOrDefault(ts => ts != default(TimeSeriesData) && ts.RelationshipOrder == (int)source && ts.RelationshipTypeID == type);
        }

        public static IList<TimeSeriesData> GetTypeSpecificSeries(IList<TimeSeriesData> series, Guid type)
        {
            return series.Where(ts => ts != default(TimeSeriesData) && ts.RelationshipTypeID == type).ToList();
        }

        public static IList<TimeSeriesData> GetSeriesWithTypeIds(IList<TimeSeriesData> series, IList<Guid> idList)
        {
            // A null idList makes every series fail the test, so the result is empty rather than
            // an exception.
            return series.Where(ts => ts.IsNotNull() && idList.IsNotNull() && idList.Contains(ts.RelationshipTypeID)).ToList();
        }

        public static IList<TimeSeriesData> GetSeriesWithWhereTypeIsTrue(IList<TimeSeriesData> series, Func<Guid, bool> where)
        {
            return series.Where(ts => ts.IsNotNull() && where.Invoke(ts.RelationshipTypeID)).ToList();
        }

        public static IList<TimeSeriesData> GetLatestUniqueSeries(IList<TimeSeriesData> series)
        {
            List<TimeSeriesData> uniqueSeries = new List<TimeSeriesData>();
            // For each series, this adds the last element that compares equal with ==, and
            // Distinct then removes repeated entries.
            series.Each(ts => uniqueSeries.Add(series.Last(s => s == ts)));
            return uniqueSeries.Distinct().ToList();
        }

        /// <summary>
        /// Returns speed in cycles per minute from a period in milliseconds, or 0 when samples are
        /// null, no period is found, or the period is not positive. Ticks are 100 ns, so dividing
        /// by 10000 gives milliseconds. Example: two phase triggers 20 ms apart give 1000/20 = 50
        /// Hz, which is 3000.
        /// </summary>
        public static double CalculateSpeedBasedOnPTMarks(TimeSeriesData samples)
        {
            double returnSpeed = 0;

            if (!samples.IsNotNull())
            {
                return returnSpeed;
            }

            List<NormevexValue> phaseTriggers = samples.Points.Where(s => s.IsPhaseTrigger).ToList();
            double milliseconds = 0;

            if (phaseTriggers.IsNotNull() && phaseTriggers.Count > 1)
            {
                DateTime epochDatePT2 = phaseTriggers.ElementAt(1).TimeValue;
                milliseconds = (epochDatePT2.Ticks - phaseTriggers.ElementAt(0).TimeValue.Ticks) / 10000.0;
            }
            else if (phaseTriggers.IsNotNull() && phaseTriggers.Count == 1)
            {
                // There is no second phase trigger so we will need to use 
                // the next to the last mark and the first mark to determine our max possible speed.
                List<NormevexValue> marks = samples.Points.Where(s => s.IsDataPoint() && !s.IsPhaseTrigger).ToList();
                if (marks.Count > 1)
                {
                    DateTime epochDateLast = marks.ElementAt(marks.Count - 1).TimeValue;
                    double timeBetweenMarks = (epochDateLast.Ticks - marks.ElementAt(0).TimeValue.Ticks) / 10000.0;
                    // With a single trigger, the period is the span from the first to the last
                    // non-trigger mark plus that span divided by the mark count, rounded by
                    // Convert.ToInt32. Example: 4 marks over 15 ms give 15 + 4 = 19 ms, which is
                    // about 3158.
                    milliseconds = timeBetweenMarks + Convert.ToInt32((1.0 / marks.Count) * timeBetweenMarks);
                }
            }

            if (milliseconds > 0)
            {
                double frequencyHz = 1.0 / milliseconds * 1000.0;
                returnSpeed = frequencyHz * 60.0;
            }

            return returnSpeed;
        }

        public static object TryGetAFProperty(IObjectIndexer config, string objectName, string propertyName, bool fromNameid, Guid unitId)
        {
            // Builds a query such as "PlotComponents[Name->Pump].Speed;UOM=..." and reads it from
            // config. A null result is logged but still returned to the caller.
            var fromStr = fromNameid ? "NameId" : "Name";
            var unitStr = string.Empty;

            if (unitId != Guid.Empty)
            {
                // A non-empty unitId must exist in the unit store, because Single is used to fetch
                // the unit's name.
                var unit = All.AllStores[Stores.Unit].Single<Unit>(unitId);
                unitStr = ";UOM=" + unit.Name;
            }

            var query = "PlotComponents[" + fromStr + "->" + objectName + "]." + propertyName + unitStr;
            var returnValue = config[query];

            if (returnValue == null)
            {
                Log.AtError("Failed to retrieve an AF attribute. Query: " + query);
            }
            
            return returnValue;
        }

        /// <summary>
        /// Returns 0 unless the trace has both the Cylinder relationship and the channel
        /// relationship and all three configuration values are present.
        /// </summary>
        public static double GetCenterGap(Trace trace, IObjectIndexer config, bool isHorizontal)
        {
            var centerGap = 0.0;
            var cylRel = trace.Relationships.FirstOrDefault(rel => rel.Name == "Cylinder");
            if (cylRel.IsNull())
            {
                return centerGap;
            }

            string assetName = isHorizontal ? HorizontalChannelAsset : VerticalChannelAsset;
            var channelRel = trace.Relationships.FirstOrDefault(rel => rel.Name == assetName);
            if (channelRel.IsNull())
            {
                return centerGap;
            }

            var gapProp = isHorizontal ? "HorizontalCalcCenterGap" : "VerticalCalcCenterGap";
            var gap = config.GetObject(gapProp, cylRel);
            var scaleFactor = config.GetObject("Scale Factor", channelRel);
            var scaleFactorUomId = config.GetObject("Scale Factor UOM ID", channelRel);

            if (gap.IsNotNull() && scaleFactor.IsNotNull() && scaleFactorUomId.IsNotNull())
            {
                // The gap must be a boxed float for this cast to succeed. It is then scaled by
                // 1000 over the scale factor, so a gap of 2 with a scale factor of 200 becomes 10
                // before unit conversion.
                centerGap = (double)(float)gap;
                centerGap *= (1000.0 / (float)scaleFactor);

                Guid channelScaleFactorId = (Guid)scaleFactorUomId;
                Guid traceUnitId = trace.ScaleType.UnitId;
                centerGap = ConvertGap(channelScaleFactorId, traceUnitId, centerGap);
            }

            return centerGap;
        }

        /// <summary>
        /// Identical unit ids return the gap unchanged. Otherwise the gap is multiplied by the
        /// channel gain over the trace gain, so channel gain 2 and trace gain 4 turn 10 into 5.
        /// </summary>
        public static double ConvertGap(Guid channelScaleFactorId, Guid traceUnitId, double gap)
        {
            if (traceUnitId == channelScaleFactorId)
            {
                return gap;
            }

            float traceUnitGain = All.AllStores[Stores.Unit].Single<Unit>(traceUnitId).Gain;
            float chanScaleFactorGain = All.AllStores[Stores.Unit].Single<Unit>(channelScaleFactorId).Gain;

            return gap * (chanScaleFactorGain / traceUnitGain);
        }

        /// <summary>
        /// The sign depends on direction. With gap 10 and sample 12, CounterClockwise gives -2 and
        /// any other direction gives 2.
        /// </summary>
        public static double CalcHorizontalSample(double horizontalGap, double sample, OrientationDirection orientation)
        {
            if (orientation == OrientationDirection.CounterClockwise)
            {
                return horizontalGap - sample;
            }

            return sample - horizontalGap;
        }

        public static double CalcVerticalSample(double verticalGap, double sample, double angle)
        {
            // Only an angle of exactly 0 gives sample minus gap; every other angle, even a tiny
            // one, reverses the sign.
            if (angle == 0)
            {
                return sample - verticalGap;
            }

            return verticalGap - sample;
        }

        /// <summary>
        /// Calculates an XValue to be orthogonal in nature based on the angle between the sensors
        /// </summary>
        /// <param name="angleBetweenInRad"></param>
        /// <param name="xValue"></param>
        /// <param name="yValue"></param>
        /// <returns></returns>
        public static double AdjustXValueToOrthogonalValue(double angleBetweenInRad, double xValue, double yValue)
        {
            // Removes Y's projection along the sensor angle and then divides by its sine. At π/2,
            // x comes back unchanged. At π/3 with x=2 and y=2, the result is (2-1)/0.866, about
            // 1.155. At 0 or π the sine is 0, so the division gives an infinite or NaN result.
            var assumedY = yValue * Math.Cos(angleBetweenInRad);
            var phaseAngleAdjustedX = (xValue - assumedY) / Math.Sin(angleBetweenInRad);

            return phaseAngleAdjustedX;
        }
    }
}
