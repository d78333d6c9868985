/*
 * Builds reciprocating force waveforms from raw timebase pressure series and the speed series and
 * stores the result in trace.NextSamples. Convert chooses the output by trace.NameId:
 * "InertialForce" gives the inertial load only, "GasForce" gives the gas force only, and any other
 * name adds the two sample by sample to form rod load. For rod load, FindRodReversal then marks
 * the zero crossings around each revolution's peak or trough with larger dots. Gas force comes
 * from head and crank pressures times piston areas, and inertial load comes from speed, stroke,
 * rod length and parts mass. Both place samples on a crank-angle axis that starts at the piston
 * angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain.Reports;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Guid = System.Guid;

namespace Normevex.Client.CMS.DataConverters
{
    public class RecipManufacturedWaveformConverter : IDataConverter
    {
        #region Fields

        /// <summary>
        /// Standard gravity in m/s². It is multiplied by the parts mass in kilograms to give the
        /// weight offset used for vertical frames.
        /// </summary>
        private const float GravitySi = 9.80665f;
        // Surface sample dot size.
        private const int DotSize = 9;

        #endregion

        #region Public

        /// <summary>
        /// If no series relates to the trace, the trace is left untouched. Otherwise NextSamples is
        /// replaced, and when the result is non-empty the time range is set from its first to last
        /// sample and the trace errors are cleared.
        /// </summary>
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var relevantSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData).ToList();

            if (!relevantSeries.Any())
            {
                return;
            }

            // The revolution count comes from the first recip preference. This call is outside any
            // try block, so First throws to the caller if no preference exists.
            var numRevs = All.AllStores[Stores.Preferences].All(new RecipPreference()).First().NumberOfRecipRevolutions;
            // The "Data Rate" of the raw waveform relationship is used as samples per revolution.
            // First throws if the trace has no such relationship.
            var revRateObj = config.GetObject("Data Rate", trace.Relationships.First(r => DataReference.IsRecipRawWaveformReference(r.TypeId)));
            // Sets the crank-angle step to 360 / sampleRate, so a rate of 360 gives one degree per
            // sample.
            var sampleRate = System.Convert.ToInt32(revRateObj);

            if (trace.NameId == "InertialForce")      // inertial force
            {
                trace.NextSamples = CreateInertialLoadWaveform(trace, config, relevantSeries, sampleRate, numRevs);
            }
            else
            {
                var gasForce = CreateGasForceWaveform(trace, relevantSeries, config, sampleRate, numRevs);

                if (trace.NameId == "GasForce")
                {
                    trace.NextSamples = gasForce;
                }
                else
                {
                    // The inertial curve starts at the first gas-force sample's crank angle so the
                    // two curves line up before they are added. It starts at 0 when the gas force
                    // is empty.
                    var inertialForce = CreateInertialLoadWaveform(trace, config, relevantSeries, sampleRate, numRevs,
                        gasForce.Count > 0 ? gasForce[0].TimeOffset : 0.0);

                    if (inertialForce.Any())
                    {
                        var index = 0;
                        var rodLoad = new List<DataSample>();

                        // Pairs samples by position and stops at the shorter list, so rod load has
                        // as many samples as the shorter of the two curves. Time, angle and speed
                        // are taken from the gas-force sample.
                        foreach (var sample in gasForce)
                        {
                            if (index >= inertialForce.Count) break;

                            var value = inertialForce.ElementAt(index).Double + sample.Double;
                            rodLoad.Add(new DataSample(sample.DateTime, value) { TimeOffset = sample.TimeOffset, Status = 2u, DotColor = trace.Brush, Speed = sample.Speed });
                            index++;
                        }

                        trace.NextSamples = rodLoad;
                        FindRodReversal(trace, sampleRate, numRevs);
                    }
                    else
                    {
                        // Set to null rather than to an empty list, so the final check returns
                        // without touching the time range or the errors.
                        trace.NextSamples = null;
                    }
                }
            }

            if (trace.NextSamples == null || !trace.NextSamples.Any()) return;

            trace.TimeSeriesRange = Core.Client.Helpers.Range<DateTime>.Create(
                trace.NextSamples.First().DateTime, trace.NextSamples.Last().DateTime);
            trace.ClearErrors();
        }

        #endregion



        #region Private

        // Find the revolution spikes and check for zero crossings around it
        private static void FindRodReversal(Trace trace, int sampleRate, int numRevs)
        {
            // Scans one window of sampleRate samples per revolution, for numRevs windows, and
            // marks the crossings on the trace's own samples.
            if (trace.NextSamples == null || !trace.NextSamples.Any()) return;

            try
            {
                // Revolution i covers indices i*sampleRate through (i+1)*sampleRate-1. With a rate
                // of 360, i=1 covers 360..719.
                for (var i = 0; i < numRevs; i++)
                {
                    var min = 0;
                    var max = 0;
                    var maxValue = double.MinValue;
                    var minValue = double.MaxValue;

                    var tracePastEnd = false;

                    for (var j = 0; j < sampleRate; j++)
                    {
                        var index = (i * sampleRate) + j;

                        if (trace.NextSamples.Count > index)
                        {
                            var sample = trace.NextSamples.ElementAt(index);

                            // The strict comparisons keep the first index on ties, for both the
                            // minimum and the maximum.
                            if (sample.Double < minValue)
                            {
                                min = index;
                                minValue = sample.Double;
                            }

                            if (sample.Double > maxValue)
                            {
                                max = index;
                                maxValue = sample.Double;
                            }
                        }
                        else if (!tracePastEnd)
                        {
                            // Logged at most once per revolution, the first time the window runs
                            // past the end of the samples.
                            Core.Log.AtWarning("FindRodReversal - Number Of Revs: " + numRevs + " Sample Rate: " + sampleRate + " Index: " + index + "Sample Count: " + trace.NextSamples.Count);
                            tracePastEnd = true;
                        }
                    }

                    // The trough is searched only if the search around the peak fails
                    // (short-circuit). The warning is logged only when both searches fail.
                    if (!FindZeroCrossings(max, trace.NextSamples, (i * sampleRate), ((i + 1) * sampleRate) - 1)
                        && !FindZeroCrossings(min, trace.NextSamples, (i * sampleRate), ((i + 1) * sampleRate) - 1))
                    {
                        Core.Log.AtWarning("Could not find zero crossings for rod load");
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops the remaining revolutions but keeps any dot sizes already
                // set.
                e.Log("Failed to find zero crossings");
            }
        }

        // Searches for zero crossings around the search index between the min/max index
        private static bool FindZeroCrossings(int startIndex, IList<DataSample> dataSamples, int minIndex, int maxIndex)
        {
            // A start index beyond the list means no crossing can be marked.
            if (startIndex >= dataSamples.Count) return false;

            // Zero counts as the same sign on both sides of the test, because a change needs a
            // strictly opposite value.
            var positiveStart = dataSamples.ElementAt(startIndex).Double >= 0;

            var foundStart = false;
            var foundEnd = false;

            var zeroCrossingStart = 0;
            var zeroCrossingEnd = 0;

            // Walks backward down to minIndex inclusive. The crossing start is the sample just
            // after the first one of opposite sign. For values [-2,1,3,5,2,-1] with start 3, index
            // 0 is negative, so the start is 1.
            for (var i = startIndex - 1; i >= minIndex; i--)
            {
                if ((positiveStart && dataSamples.ElementAt(i).Double < 0) || (!positiveStart && dataSamples.ElementAt(i).Double > 0))
                {
                    foundStart = true;
                    zeroCrossingStart = i + 1;
                    break;
                }
            }

            // Walks forward up to maxIndex exclusive, so the window's last sample is never tested.
            // The crossing end is the sample just before the sign change. In the example above,
            // index 5 is negative, so the end is 4.
            for (var i = startIndex + 1; i < maxIndex; i++)
            {
                if (i >= dataSamples.Count) continue;

                if ((positiveStart && dataSamples.ElementAt(i).Double < 0) || (!positiveStart && dataSamples.ElementAt(i).Double > 0))
                {
                    foundEnd = true;
                    zeroCrossingEnd = i - 1;
                    break;
                }
            }

            // If we found the zero crossings, set the sample sizes for the dots.
            if (foundStart && foundEnd && zeroCrossingStart < dataSamples.Count && zeroCrossingEnd < dataSamples.Count)
            {
                // Enlarges the two boundary samples so they draw as dots. A crossing must be found
                // on both sides before anything is marked.
                dataSamples.ElementAt(zeroCrossingStart).Size = DotSize;
                dataSamples.ElementAt(zeroCrossingEnd).Size = DotSize;

                return true;
            }

            return false;
        }
        
        private static List<DataSample> CreateGasForceWaveform(Trace trace,
                                                               IList<TimeSeriesData> relevantSeries,
                                                               IObjectIndexer config,
                                                               int sampleRate, int numRevs)
        {
            // Cylinder one reads its crank pressure from waveform A and its head pressure from
            // waveform B.
            var gasForce = CreateGasForceForCylinder(relevantSeries, config, "CylinderOne", sampleRate, numRevs,
                DataReference.HasRawTimebaseWaveformA, DataReference.HasRawTimebaseWaveformB);

            var speedSeries = DataConverterHelpers.FindSpeed(trace, relevantSeries);
            if (speedSeries != null && speedSeries.Any())
            {
                // Every sample gets the value and status of the first speed point.
                gasForce.Each(s =>
                {
                    s.Speed = speedSeries.First().DataValue;
                    s.SpeedStatus = speedSeries.First().Status;
                });
            }

            try
            {
                // A second cylinder is added only when the trace has a relationship named
                // "CylinderTwo". It uses waveforms C and D.
                if (trace.Relationships.Any(r => r.Name == "CylinderTwo"))
                {
                    var gasForce2 = CreateGasForceForCylinder(relevantSeries, config, "CylinderTwo", sampleRate, numRevs,
                        DataReference.HasRawTimebaseWaveformC, DataReference.HasRawTimebaseWaveformD);

                    // Add gasforce2 to gasforce
                    var index = 0;

                    // Adds by position. Cylinder-two samples beyond cylinder one's length are
                    // ignored, and samples past cylinder two's length keep only cylinder one's
                    // value.
                    foreach (var sample in gasForce)
                    {
                        if (sample != null && index < gasForce2.Count && gasForce2.ElementAt(index) != null)
                        {
                            sample.Double += gasForce2.ElementAt(index).Double;
                        }
                        index++;
                    }
                }
            }
            catch (Exception e)
            {
                // If the addition throws partway, the returned list can be only partly summed.
                e.Log("Failed to add in second cylinder's waveform for gas force");
            }

            return gasForce;
        }

        /// <summary>
        /// Returns an empty list when an area is not positive or when anything throws. Otherwise it
        /// returns one revolution-trimmed force waveform for the named cylinder.
        /// </summary>
        private static List<DataSample> CreateGasForceForCylinder(IList<TimeSeriesData> relevantSeries,
                                                           IObjectIndexer config,
                                                           string cylinder,
                                                           int sampleRate, int numRevs,
                                                           Guid crankGuid, Guid headGuid)
        {
            var gasForce = new List<DataSample>();

            try
            {
                // The constant pressure, in the preferred gauge pressure unit, stands in for
                // whichever pressure series is missing.
                var constPressure = (float)DataConverterHelpers.TryGetAFProperty(config, cylinder, "ConstantPressureValueProperty", false, All.AllStores[Stores.Preferences].Single(ScaleType.GaugePressureId).UnitId);
                var headDiameter = (float)DataConverterHelpers.TryGetAFProperty(config, cylinder, "HeadRodDiameterProperty", false, Unit.InchId);
                var CrankDiameter = (float)DataConverterHelpers.TryGetAFProperty(config, cylinder, "CrankRodDiameterProperty", false, Unit.InchId);
                var BoreDiameter = (float)DataConverterHelpers.TryGetAFProperty(config, cylinder, "BoreDiameterProperty", false, Unit.InchId);

                // The piston angle defaults to 0 when the property is absent.
                var pistonAngle = (float)(DataConverterHelpers.TryGetAFProperty(config, "Throw", "PistonAngle", false, Guid.Empty) ?? 0f);
                // Each area is the bore area minus one rod's area. A 10 in bore with a 2 in rod
                // gives π·25 − π·1 ≈ 75.4 in².
                var boreArea = CalculatePistonCrossArea(BoreDiameter / 2, headDiameter / 2);
                var crankArea = CalculatePistonCrossArea(BoreDiameter / 2, CrankDiameter / 2);

                if (boreArea > 0 && crankArea > 0)
                {
                    var crankSeriesWithIds = DataConverterHelpers.GetTypeSpecificSeries(relevantSeries, crankGuid);
                    var headSeriesWithIds = DataConverterHelpers.GetTypeSpecificSeries(relevantSeries, headGuid);
                    var crankTimeSeries = crankSeriesWithIds.FirstOrDefault();
                    var headTimeSeries = headSeriesWithIds.FirstOrDefault();

                    var seriesLength = 0;
                    // With a rate of 360 and 2 revolutions, at most 1080 samples are kept before
                    // trimming.
                    var maxDataSamples = sampleRate * (numRevs + 1); // use 1 extra rev, to get extra phase sample, then delete all before we reach the time that winds up the last whole revolution
                    var noCrank = false;   // if there is no crank series, only use the head pressure (ie: No CrankMinusBore)
                    var noHead = false;    // if there is no head pressure, only use the crank pressure.

                    // The loop length follows whichever series exists. When both exist it follows
                    // the crank series, and the per-index checks below skip indices the head
                    // series lacks.
                    if (crankTimeSeries == null)
                    {
                        noCrank = true;
                        seriesLength = headTimeSeries.Points.Count;
                    }
                    else if (headTimeSeries == null)
                    {
                        noHead = true;

                        seriesLength = crankTimeSeries.Points.Count;
                    }
                    else
                    {
                        seriesLength = crankTimeSeries.Points.Count;
                    }

                    var curIndex = 0;
                    var pressureGain = GetPressureGain();
                    // Inverted so that the multiplication below divides by the gain of the force
                    // display unit.
                    var forceGain = 1 / GetForceGain();
                    var deltaCrankAngle = 360.0 / sampleRate;

                    Log.AtDebug($"constant_pressure: {constPressure}, head_diameter_in: {headDiameter}, crank_diameter_in: {CrankDiameter}, bore_diameter_in: {BoreDiameter}, piston_angle: {pistonAngle}, pressure_gain: {pressureGain}, force_gain: {forceGain}");

                    for (var i = 0; i < seriesLength; i++)
                    {
                        if (gasForce.Count >= maxDataSamples) break;

                        var boreValue = 0.0;
                        var crankValue = 0.0;

                        NormevexValue timeSample = null;

                        // Get the head, crank pressure and time value
                        if (noCrank && i < headTimeSeries.Points.Count)
                        {
                            timeSample = headTimeSeries.Points[i];

                            boreValue = crankArea * constPressure;
                            crankValue = boreArea * timeSample.DataValue;
                        }
                        else if (noHead && i < crankTimeSeries.Points.Count)
                        {
                            timeSample = crankTimeSeries.Points[i];

                            crankValue = boreArea * constPressure;
                            boreValue = crankArea * timeSample.DataValue;
                        }
                        else if (i < crankTimeSeries.Points.Count && i < headTimeSeries.Points.Count)
                        {
                            // With both series, timestamps come from the head series.
                            timeSample = headTimeSeries.Points[i];

                            boreValue = crankArea * crankTimeSeries.Points[i].DataValue;
                            crankValue = boreArea * timeSample.DataValue;
                        }

                        if (timeSample != null)
                        {
                            if (timeSample.IsWaveformStart || timeSample.IsWaveformEnd || timeSample.IsPhaseTrigger)
                            {
                                // Marker points are skipped before curIndex advances, so angles
                                // count only real samples.
                                continue; // don't store 0 values for start/end, doesn't give focus/detail
                            }

                            // Computes crankArea × crank pressure minus boreArea × head pressure,
                            // converted by the pressure unit gain.
                            var dataValue = (boreValue - crankValue) * pressureGain;

                            // Samples whose angle falls before the piston angle are dropped, but
                            // they still advance curIndex. With a rate of 360 and a piston angle
                            // of 90, the 91st real sample gets offset 0.
                            var offset = (deltaCrankAngle * curIndex) - pistonAngle;
                            if (offset >= 0)
                            {
                                gasForce.Add(new DataSample(timeSample.TimeValue, dataValue * forceGain) { TimeOffset = offset, Status = 2u });
                            }

                            curIndex++;
                        }
                    }

                    // Cuts the extra revolution requested by maxDataSamples.
                    TrimTo360(gasForce, deltaCrankAngle);
                }
                else
                {
                    Log.AtWarning("Negative cross section area calculated!");
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to append cylinder pressure waveforms to gas force waveform");
            }

            return gasForce;
        }

        /// <summary>
        /// The loop condition holds while floor(last offset + step) is at least 360 and not a
        /// multiple of 360. Offsets whose next step stays below 360 are never trimmed by the loop.
        /// </summary>
        private static void TrimTo360(List<DataSample> samples, double deltaCrankAngle)
        {
            // trim off "extra" half or full revolutions at the end of the sample set
            while (samples.Count > 0
                   && (long)Math.Floor(samples.Last().TimeOffset + deltaCrankAngle) / 360 != 0
                   && (long)Math.Floor(samples.Last().TimeOffset + deltaCrankAngle) % 360 > 0)
            {
                // With a step of 1 and offsets 0..750, the loop removes 750 down to 720 and stops
                // at 719, because 719 + 1 = 720. The line below then removes 719, which leaves
                // 0..718.
                samples.RemoveAt(samples.Count - 1);
            }

            // drop the final point - should be 360, and waveform does not need dup point at 0
            if (samples.Count > 0)
                samples.RemoveAt(samples.Count - 1);
        }

        private static double GetPressureGain()
        {
            // Reads the gain of the unit currently resolved for the gauge pressure scale from the
            // config store.
            var unitId = ScaleType.Resolve(ScaleType.GaugePressureId).UnitId;
            return All.AllStores[Stores.Config].Single<Unit>(unitId).Gain;
        }

        private static double GetForceGain()
        {
            // Reads the same kind of gain for the force scale. It is used to convert newtons into
            // the force display unit.
            var unitId = ScaleType.Resolve(ScaleType.ForceId).UnitId;
            return All.AllStores[Stores.Config].Single<Unit>(unitId).Gain;
        }

        private static double CalculatePistonCrossArea(double pistonRadius, double rodRadius)
        {
            // Gives the annulus area, which is positive only when the piston radius exceeds the
            // rod radius.
            return Math.PI * pistonRadius * pistonRadius - Math.PI * rodRadius * rodRadius;
        }

        private static List<DataSample> CreateInertialLoadWaveform(Trace trace, 
                                                                   IObjectIndexer config, 
                                                                   IList<TimeSeriesData> timeSeriesData, 
                                                                   int sampleRate, int numRevs,
                                                                   double initialAngle = 0.0)
        {
            // An empty list is returned on any exception, on a missing speed series or on invalid
            // speed.
            var inertialLoadSamples = new List<DataSample>();
            var frameModifier = 0.0f;

            try 
            {
                var speedSeries = DataConverterHelpers.FindSpeed(trace, timeSeriesData);
                // Only the first series with type A or B is used as the time base.
                var timeBaseSeries = DataConverterHelpers.GetSeriesWithTypeIds(timeSeriesData, new[] { DataReference.HasRawTimebaseWaveformA, DataReference.HasRawTimebaseWaveformB });
                var pistonAngle = (float)(DataConverterHelpers.TryGetAFProperty(config, "Throw", "PistonAngle", false, Guid.Empty) ?? 0f);

                if (speedSeries != null && speedSeries.Any())
                {
                    var unitGain = All.AllStores[Stores.Config].Single(Unit.NewtonId).Gain;
                    var forceGain = GetForceGain();
                    // Converts newtons to the display force unit: the newton gain divided by the
                    // force unit gain.
                    var forceScale = unitGain / forceGain;

                    var partsMass = (float)DataConverterHelpers.TryGetAFProperty(config, "Throw", "RecipPartsMass", false, Unit.KilogramId);
                    var frameOrientation = DataConverterHelpers.TryGetAFProperty(config, "Throw", "FrameTypeProperty", false, Guid.Empty);
                    
                    // The frame type value is cast directly to the enum. Only the vertical frame
                    // adds the constant weight term.
                    if ((RecipThrowFrameType)frameOrientation == RecipThrowFrameType.RecipThrowVertical)
                    {
                        // If rod is in vertical plane, then we assume that gravity is pushing or pulling around it, 
                        // i.e. only pressure on the cap or casing end balances out the weight. 
                        // In this case, the weight of the parts adds a constant offset to the inertial curve
                        frameModifier = -GravitySi * partsMass;
                    }      

                    var stroke = 0f;
                    var connectingRodLength = 0f;

                    var strokeObj = DataConverterHelpers.TryGetAFProperty(config, "Throw", "Stroke", false, Unit.MeterId);
                    // Stroke and connecting rod length are read in meters and default to 0 when
                    // absent.
                    stroke = (float)(strokeObj ?? 0.0f);

                    var connectingRodLengthObj = DataConverterHelpers.TryGetAFProperty(config, "Throw", "ConnectingRodLength", false, Unit.MeterId);
                    connectingRodLength = (float)(connectingRodLengthObj ?? 0.0f);

                    var speedValue = speedSeries.First();
                    if (!speedValue.IsValid())
                    {
                        // Besides returning nothing, this clears the trace's current data and dot
                        // samples, so an invalid speed blanks the display.
                        trace.AppendError(Setpoint.Core.Strings.NoSpeedData + " " + trace.NameId);
                        trace.DataSamples.Clear();
                        trace.DotSamples.Clear();
                        return inertialLoadSamples;
                    }

                    var speed = speedValue.DataValue;
                    // The crank radius is half the stroke.
                    var r = (double)stroke / 2;

                    // the angular velocity = rpm * 2 * Math.PI / 60
                    var angularVelocity = 2 * Math.PI * speed / 60;
                    var dataInterval = 360.0 / sampleRate;

                    // Equation comes from Practical Machinery Management or api 618
                    // Calculate inertial load 
                    // NOTE - this calculation is based on the formula using "MethodLN_FOURTH_ORDER"
                    //    * result will need to be multiplied by the force gain
                    double partLoad = partsMass * r * angularVelocity * angularVelocity;

                    var count = 0;
                    var spin = 0;
                    var revCount = 0;
                    var adjustedI = 0;

                    // adjustedI is incremented inside the filter, and only for points that pass
                    // the null and marker checks because && short-circuits. Leading real points
                    // whose angle adjustedI·dataInterval is below the piston angle are skipped,
                    // which matches the gas-force offset.
                    foreach (var p in timeBaseSeries.First().Points.Where(p => p != null && !p.IsPhaseTrigger && !p.IsWaveformEnd && !p.IsWaveformStart && adjustedI++ * dataInterval - pistonAngle >= 0.0))
                    {
                        // After sampleRate samples a new revolution starts. The loop ends once
                        // numRevs revolutions are done, so at most numRevs·sampleRate samples are
                        // produced.
                        if (count >= sampleRate)
                        {
                            count = 0;
                            revCount++;

                            if (revCount >= numRevs)
                            {
                                break;
                            }
                        }

                        // spin is never reset, so angles keep increasing across revolutions from
                        // initialAngle. With a rate of 360 and a start of 0, two revolutions give
                        // 0..719.
                        var angle = dataInterval * spin + initialAngle;

                        // Applies m·r·ω²·(cos θ + (r/L)·cos 2θ) plus the frame weight term, with θ
                        // in degrees converted to radians.
                        var dataValue = partLoad * (Math.Cos(angle.ToRadians()) + (r / connectingRodLength * Math.Cos((2 * angle).ToRadians()))) + frameModifier;

                        // The timestamp comes from the time-base point, and the crank angle
                        // becomes the sample's offset.
                        inertialLoadSamples.Add(new DataSample(p.TimeValue, (dataValue * forceScale)) { TimeOffset = angle, Speed = speed, Status = 2u });

                        count++;
                        ++spin;
                    }
                }
                else
                {
                    Log.AtError("can not create inertial load waveform: speed series is null or empty");
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to generate IL waveform");
            }

            return inertialLoadSamples;
        }

        #endregion
    }
}
