/*
 * Draws a polar (amplitude and phase) trend from vibration data, turning matched amplitude, phase
 * and speed points into trace dot samples. PopulateTrace picks the main and slow-roll reference
 * vector series and builds an optional compensation step. ProcessNewData cleans each series, walks
 * time-aligned triples, and passes each sample through phase rollover handling and interpolation
 * in ProcessPhaseData. When a user-state event is crossed, a dot is interpolated at the transition
 * and earlier samples take that state's colour. The result replaces the trace's samples when the
 * amplitude series clears data, and otherwise only newer samples are appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Setpoint.Core.Domain.CMS;
using Normevex.Client.CMS.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
    public class PolarCoordinateConverter : TrendAdderConverter
    {
        /// <summary>
        /// Added to one phase of a pair when HandlePhaseOverflow sees a jump of more than half a
        /// circle.
        /// </summary>
        private const double FullCircle = 360.0;
        /// <summary>
        /// Half a circle: a bigger phase step is treated as a wrap across 0/360 rather than a real
        /// change.
        /// </summary>
        private const double DefaultAngle = 180.0;
        /// <summary>
        /// Compensated amplitudes below this are flagged BelowMinimumAmplitude and shown as blank
        /// dots.
        /// </summary>
        public const double SoftwareBelowMinAmpThreshold = 0.005f;
        private const int PhaseExpansionInterval = 1;
        private const int SpeedExpansionThreshold = 2;

        /// <summary>
        /// Its Convert decides in ProcessPhaseData whether a sample is kept; a false result drops
        /// the sample.
        /// </summary>
        private readonly PhaseRolloverConverter phaseConverter = new PhaseRolloverConverter();

        public PolarCoordinateConverter()
            : base(null, false, true)
        {
        }

        public override void PopulateTrace(Trace trace, IList<TimeSeriesData> series, IList<NormevexValue> speedSeries, IList<NormevexValue> eventPoints, Container container)
        {
            // Prefers the series from the current time source and falls back to the one with no
            // time source.
            var mainAmplitudeData = DataConverterHelpers.GetSpecificSeries(series, DataReference.HasManyAmplitudes, TimeSources.Current) ??
                DataConverterHelpers.GetSpecificSeries(series, DataReference.HasManyAmplitudes, TimeSources.None);

            var mainPhaseData = DataConverterHelpers.GetSpecificSeries(series, DataReference.HasManyPhase, TimeSources.Current) ??
                DataConverterHelpers.GetSpecificSeries(series, DataReference.HasManyPhase, TimeSources.None);

            var mainVectorData = new VectorTimeSeriesData(mainAmplitudeData, mainPhaseData);

            var refAmplitudeData = DataConverterHelpers.GetSpecificSeries(series, DataReference.HasAmplitude, TimeSources.ReferenceData);
            var refPhaseData = DataConverterHelpers.GetSpecificSeries(series, DataReference.HasPhase, TimeSources.ReferenceData);
            var refVectorData = new VectorTimeSeriesData(refAmplitudeData, refPhaseData);

            // Identity modifier, replaced below by compensation when a usable reference is found.
            Action<DataSample> mod = d => { };
            var error = string.Empty;

            if (refVectorData.HasVectorData)
            {
                // Only the first reference point is used, as a single slow-roll vector for every
                // sample.
                NormevexValue refAmpPoint = refAmplitudeData.Points[0],
                            refPhasePoint = refPhaseData.Points[0];

                // A reference that exists but is missing or invalid makes the error non-empty, so
                // the check below returns and the trace gets no data rather than uncompensated
                // data.
                if (refAmpPoint == null || refPhasePoint == null || !refAmpPoint.Status.HasFlag(DataStatus.Valid) || !refPhasePoint.Status.HasFlag(DataStatus.Valid))
                {
                    error = "NoCompensation".Translate() + " " + trace.NameId;
                }
                else
                {
                    mod = d => Compensate(d, refAmpPoint, refPhasePoint);
                }
            }

            if (!mainVectorData.HasVectorData || speedSeries.IsNull() || speedSeries.Count == 0 || !string.IsNullOrEmpty(error))
            {
                trace.AppendError(error);
                return;
            }

            var samples = ProcessNewData(mainVectorData, speedSeries, eventPoints, mod, trace);

            // A clearing series replaces the whole trace through NextSamples; otherwise samples go
            // to AddSamples.
            if (mainAmplitudeData.ClearData)
            {
                Normevex.Core.Log.AtDebug("Bode adding next samples " + samples.Count);
                trace.NextSamples = samples;
            }
            else
            {
                var latest = trace.DataSamples.LastOrDefault(x => x.DateTime.IsNotNull());

                if (latest != null && samples != null && samples.Any())
                {
                    // Drops samples not strictly newer than the last dated sample already on the
                    // trace, so an overlapping query adds no duplicates.
                    samples = samples.Where(x => x.DateTime > latest.DateTime).ToList();
                }

                trace.AddSamples = samples;
            }
        }

        /// <summary>
        /// Subtracts the slow-roll vector from the sample's vector and writes the result into both
        /// the raw and the display amplitude and phase, so later steps only see compensated values.
        /// </summary>
        private void Compensate(DataSample value, NormevexValue refAmp, NormevexValue refPhase)
        {
            var point = PolarVector.FromRawDataSample(value);
            var slowRoll = new PolarVector(refAmp.DataValue, refPhase.DataValue);
            var compensated = point - slowRoll;

            value.RawDouble = value.Double = compensated.Amplitude;
            value.RawY = value.Y = compensated.Phase;

            value.Description = new ReferenceSample
            {
                SlowRollAmplitude = slowRoll.Amplitude,
                SlowRollPhase = slowRoll.Phase
            };

            // Tests the compensated amplitude, because RawDouble was overwritten above.
            if (value.RawDouble < SoftwareBelowMinAmpThreshold)
            {
                value.Status |= (uint)DataStatus.BelowMinimumAmplitude;
                value.IsBlankDot = true;
            }
        }

        /// <summary>
        /// Example: points at times 10, 12, 11, 12, 13 give 10, 12, 13, since only strictly later
        /// times pass. A null after 13 adds a copy of the 13 value one tick later with status 0.
        /// </summary>
        private List<NormevexValue> Cleanse(IList<NormevexValue> inputs)
        {
            var refined = new List<NormevexValue>(inputs.Count);
            NormevexValue last = null;
            // Starting at MinValue means a point stamped exactly DateTime.MinValue is dropped.
            DateTime prevTime = DateTime.MinValue;

            foreach (var item in inputs)
            {
                // a null item signifies the last time that we expect to get a sample
                // in this case, we need to give the interpolator one last point so it
                // can interpolate right to the very end of the time range
                if (item == null)
                {
                    if (last != null)
                    {
                        prevTime = last.TimeValue.AddTicks(1);
                        last = new NormevexValue(prevTime, last.DataValue, 0);
                        refined.Add(last);
                    }
                }
                // some databases (historians) have been known to be dirty; they can return bad timestamps
                // one way to combat this is to select all data and then throw away everything that is out of order
                else if (item.TimeValue > prevTime)
                {
                    refined.Add(item);
                    prevTime = item.TimeValue;
                    last = item;
                }
            }

            return refined;
        }

        /// <summary>
        /// Returns the new samples in time order, including interpolated phase steps and state
        /// transition dots, each coloured by the user state in force at its time.
        /// </summary>
        private List<DataSample> ProcessNewData(VectorTimeSeriesData vectorSeries, IList<NormevexValue> speedSeries, IList<NormevexValue> eventSeries, Action<DataSample> modifier, Trace trace)
        {
            var firstPhasePoint = vectorSeries.PhaseData.Points.First();
            // Continues from the last displayed sample at or before the new data, so phase
            // expansion and rollover carry on across query boundaries.
            DataSample previous = trace.DataSamples.LastOrDefault(x => x != null && x.DateTime <= firstPhasePoint.TimeValue);
            // Keeps event records whose EventType attribute equals 100, sorted by time, because
            // GetSampleColorFromState only walks forward from the last index it found.
            List<NormevexValue> orderedUserStateSeries = eventSeries != null ? eventSeries.Where(ev =>
            {
                CmsEventRecordView record = ev.Description as CmsEventRecordView;
                return record.IsNotNull() && record.Attributes.Any(att => att.Key == "EventType" && att.IntValue == 100);
            }).OrderBy(mv => mv.TimeValue).ToList() : new List<NormevexValue>();
            var wasInvalid = false;
            int lastUserStateIndex = -1;
            int offset = 0;
            long previousColor = 0;
            string previousState = string.Empty;
            SolidColorBrush defaultColor = null;
            // The trace brush is read through UI.Update, like the other brush work in this class.
            UI.Update(() => defaultColor = trace.Brush);
            // Seeds the phase search with the previous sample's raw phase so HandlePhaseOverflow
            // can compare against it.
            NormevexValue previousPhasePoint = (previous != null) ? new NormevexValue(previous.DateTime, previous.RawY, previous.Status) : null;
            List<DataSample> samples = new List<DataSample>();
            var ampCleaned = Cleanse(vectorSeries.AmplitudeData.Points);
            var phaseCleaned = Cleanse(vectorSeries.PhaseData.Points);
            var speedCleaned = Cleanse(speedSeries);
            // The index order amp, phase, speed is the order points[0..2] is read in below.
            var correlator = new TimeSeriesCorrelation(
                new List<TimeSearch>
                {
                        new TimeSearch(ampCleaned, null),
                        new TimeSearch(phaseCleaned, previousPhasePoint, HandlePhaseOverflow),
                        new TimeSearch(speedCleaned, null)
                });

            foreach (var points in correlator)
            {
                var ampPoint = points[0];
                var phasePoint = points[1];
                var speedPoint = points[2];

                if (phasePoint == null || ampPoint == null || speedPoint == null)
                {
                    Core.Log.AtWarning("Yo did not find both amp and phase");
                    continue;
                }

                // Samples with invalid speed are skipped entirely, since speed is the sample's
                // X-axis value.
                if (!speedPoint.Status.HasFlag(DataStatus.Valid))
                {
                    continue;
                }

                var sample = DataSample.Create(ampPoint.TimeValue, ampPoint.TimeValue, ampPoint.DataValue, ampPoint.Status, speedPoint.DataValue, 0, phasePoint.DataValue, false);
                sample.RawDouble = ampPoint.DataValue;
                sample.RawY = phasePoint.DataValue;

                // Applies slow-roll compensation, if any, before phase processing sees the values.
                modifier(sample);

                int stateIndex = lastUserStateIndex;
                var userStateInfo = GetSampleColorFromState(orderedUserStateSeries, ampPoint.TimeValue, stateIndex);
                lastUserStateIndex = userStateInfo.Item2;

                // A changed index means a state transition lies between the previous sample and
                // this one.
                if (stateIndex != lastUserStateIndex)
                {
                    // Called before previousColor and previousState are updated below, so samples
                    // up to the transition get the old state's colour.
                    previous = ExpandStateData(phaseConverter.Convert, phasePoint.Status, wasInvalid, previous, sample,
                                      samples, defaultColor, previousColor, previousState, userStateInfo.Item4, offset);

                    // Set after the transition dot is added and before its clone, so the clone
                    // starts the new state's run.
                    offset = samples.Count();
                    if (previous.IsNotNull())
                    {
                        samples.Add(previous);
                    }
                }

                previousColor = userStateInfo.Item1 != 0 ? userStateInfo.Item1 : previousColor;
                previousState = userStateInfo.Item1 != 0 ? userStateInfo.Item3 : previousState;

                var dataSample = ProcessPhaseData(phaseConverter.Convert, samples, phasePoint.Status, previous, wasInvalid, sample);
                previous = dataSample.Item1;
                wasInvalid = dataSample.Item2;
            }

            // Colours the final run, from the last transition to the end, with the last state
            // found.
            UpdateSamplesState(samples.Skip(offset).ToList(), defaultColor, previousColor, previousState);
            return samples;
        }

        /// <summary>
        /// Returns the sample to use as the next previous and whether it was invalid. Both are
        /// null/false when the converter rejects the sample, which breaks phase continuity for the
        /// next sample.
        /// </summary>
        protected static Tuple<DataSample, bool> ProcessPhaseData(Func<DataSample, DataSample, bool, bool> phaseConverter, List<DataSample> dataSamples, uint phaseStatus, DataSample previous, bool wasInvalid, DataSample sample)
        {
            var result = Tuple.Create<DataSample, bool>(null, false);

            if (!phaseConverter(sample, previous, wasInvalid))
            {
                Core.Log.AtDebug("Did not add sample");
                return result;
            }

            if (phaseStatus.HasFlag(DataStatus.Valid))
            {
                // Interpolated steps are added before the sample itself, keeping the list in phase
                // order.
                ExpandPhaseData(previous, sample, dataSamples);
                result = Tuple.Create<DataSample, bool>(sample, false);
            }
            else
            {
                // An invalid phase still adds the sample, but as a blank dot, and returns null
                // with true so the next sample does not interpolate from it.
                sample.IsBlankDot = true;
                sample.Status |= (uint)DataStatus.BelowMinimumAmplitude;
                result = Tuple.Create<DataSample, bool>(null, true);
            }

            dataSamples.Add(sample);
            return result;
        }

        /// <summary>
        /// Example: states at times 5, 10 and 20, index -1, timestamp 12. The index advances past 5
        /// and 10 and stops at 20, giving index 1 and the state at 10. If no later state was
        /// passed, the unchanged index comes back with colour 0.
        /// </summary>
        public static Tuple<long, int, string, DateTime> GetSampleColorFromState(List<NormevexValue> orderedUserStates, DateTime timestamp, int lastUserStateIndex = -1)
        {
            var result = Tuple.Create<long, int, string, DateTime>(0, lastUserStateIndex, string.Empty, DateTime.Now);
            int index = lastUserStateIndex;
            for (; (index + 1) < orderedUserStates.Count; index++)
            {
                var stateTransitionTime = orderedUserStates[index + 1].TimeValue;
                if (stateTransitionTime.ToUniversalTime() <= timestamp.ToUniversalTime())
                {
                    continue;
                }

                break;
            }

            if (index != lastUserStateIndex && index < orderedUserStates.Count)
            {
                if (orderedUserStates[index].TimeValue.ToUniversalTime() <= timestamp.ToUniversalTime())
                {
                    result = GetStateInformation(orderedUserStates[index], index);
                }
            }

            return result;
        }

        /// <summary>
        /// Item1 is the EventColor value (0 if absent), Item2 the index, Item3 the event name and
        /// Item4 the state's time. Convert.ToInt64 throws FormatException on a non-numeric string.
        /// </summary>
        public static Tuple<long, int, string, DateTime> GetStateInformation(NormevexValue userState, int stateIndex = -1)
        {
            var result = Tuple.Create<long, int, string, DateTime>(0, stateIndex, string.Empty, DateTime.Now);
            CmsEventRecordView description = userState.Description as CmsEventRecordView;
            if (description != null)
            {
                var colorAtt = description.Attributes.FirstOrDefault(att => att.Key == "EventColor");
                if (colorAtt.IsNotNull())
                {
                    long color = System.Convert.ToInt64(colorAtt.StringValue);
                    result = Tuple.Create(color, stateIndex, description.Event.Name, userState.TimeValue);
                }
            }

            return result;
        }

        /// <summary>
        /// A colour of 0 means the trace's default brush. All samples share one brush and its
        /// string form, and each State is rebuilt keeping its SequenceNumber.
        /// </summary>
        public static void UpdateSamplesState(IList<DataSample> samples, SolidColorBrush defaultColor, long color, string state)
        {
            UI.Update(() =>
            {
                SolidColorBrush sampleColor = defaultColor;
                if (color != 0)
                {
                    // Splits the packed colour into its four bytes, highest byte first.
                    var a = System.Convert.ToByte((color & 4278190080L) >> 24);
                    var red = System.Convert.ToByte((color & 16711680L) >> 16);
                    var green = System.Convert.ToByte((color & 65280L) >> 8);
                    var blue = System.Convert.ToByte(color & 255L);
                    sampleColor = new SolidColorBrush(new Color { A = a, R = blue, G = green, B = red });
                }

                String dataDotColor = sampleColor.ToString();
                foreach (var sample in samples)
                {
                    sample.DotColor = sampleColor;
                    sample.DataDotColor = dataDotColor;
                    sample.State = new State(sample.State.SequenceNumber, state, color);
                }
            });
        }

        /// <summary>
        /// Unlike the overload above, this keeps each sample's existing State colour and changes
        /// only the state name and dot brush.
        /// </summary>
        public static void UpdateSamplesState(IList<DataSample> samples, SolidColorBrush sampleColor, string state)
        {
            UI.Update(() =>
            {
                String dataDotColor = sampleColor.ToString();
                foreach (var sample in samples)
                {
                    sample.DotColor = sampleColor;
                    sample.DataDotColor = dataDotColor;
                    sample.State = new State(sample.State.SequenceNumber, state, sample.State.Color);
                }
            });
        }

        /// <summary>
        /// Adds a sample at each whole degree between the two phases. It does this only when both
        /// amplitudes exceed 0.01, the phase moves more than 2, the raw phase moves less than 180
        /// and speed changes by more than 2. Example: Y from 10 to 14.5 adds points at 11, 12, 13
        /// and 14.
        /// </summary>
        private static void ExpandPhaseData(DataSample previous, DataSample sample, List<DataSample> samples)
        {
            if (previous == null ||
                sample == null ||
                previous.Double <= 0.01 ||
                sample.Double <= 0.01 ||
                Math.Abs(previous.Y - sample.Y) <= 2 ||
                Math.Abs(previous.RawY - sample.RawY) >= DefaultAngle ||
                Math.Abs(previous.Speed - sample.Speed) <= SpeedExpansionThreshold)
            {
                return;
            }

            var expansion = Math.Abs(previous.Y - sample.Y);
            var increasing = previous.Y < sample.Y;

            for (var index = 1; index < expansion; index++) //expansion of 1 means no expansion
            {
                var interpolatedSample = PointInterpolater.InterpolateSampleByRatio(previous, sample, previous.Y, sample.Y, increasing ? previous.Y + index : previous.Y - index);
                samples.Add(interpolatedSample);
            }
        }

        /// <summary>
        /// Example: lastStateIndex 3 and count 4 insert the dot at 7 and its clone at 8. Count
        /// becomes 5, indices 3 to 7 are painted (the dot but not the clone), and 9 is returned.
        /// </summary>
        public static int ExpandStateData(DataSample previous, DataSample sample, List<DataSample> samples, SolidColorBrush defaultColor, long previousColor, string previousState, DateTime stateTransitionTime, int lastStateIndex, int count)
        {
            int newIndex = lastStateIndex + count;
            if (previous != null && sample != null)
            {
                var interpolatedSample = PointInterpolater.InterpolateBaseOnTime(previous, sample, stateTransitionTime);
                var clockSample = interpolatedSample.Clone();
                samples.Insert(lastStateIndex + count, interpolatedSample);
                samples.Insert(lastStateIndex + count + 1, clockSample);
                count++;
                newIndex += 2;
            }

            var newSamples = samples.Skip(lastStateIndex).Take(count);
            UpdateSamplesState(newSamples.ToList(), defaultColor, previousColor, previousState);
            return newIndex;
        }

        public static DataSample ExpandStateData(Func<DataSample, DataSample, bool, bool> phaseConverter, uint phaseStatus, bool wasInvalid, DataSample previous, DataSample sample,
                                                        List<DataSample> samples, SolidColorBrush defaultColor, long previousColor, string previousState, DateTime stateTransitionTime, int lastStateIndex)
        {
            DataSample lastSample = previous;
            // With no pair to interpolate, or a transition before the previous sample, only the
            // colouring is done and the previous sample is returned unchanged.
            if (previous == null || sample == null || previous.DateTime > stateTransitionTime)
            {
                UpdateSamplesState(samples.Skip(lastStateIndex).ToList(), defaultColor, previousColor, previousState);
                return lastSample;
            }

            var interpolatedSample = PointInterpolater.InterpolateBaseOnTime(previous, sample, stateTransitionTime);
            // The dot goes through the same rollover and expansion rules as a real sample. Its
            // result is ignored, because the returned clone becomes the next previous.
            ProcessPhaseData(phaseConverter, samples, phaseStatus, previous, wasInvalid, interpolatedSample);

            var clockSample = interpolatedSample.Clone();
            var newSamples = samples.Skip(lastStateIndex);
            UpdateSamplesState(newSamples.ToList(), defaultColor, previousColor, previousState);

            // The clone is not in samples here; the caller adds it as the first member of the next
            // state's run.
            lastSample = clockSample;
            return lastSample;
        }

        /// <summary>
        /// As above for samples that carry their state: adds the dot at the transition time and
        /// gives the previous state to every sample from lastStateIndex on; returns a copy of the
        /// dot to start the next state's run.
        /// </summary>
        public DataSample ExpandStateData(Func<DataSample, DataSample, bool, bool> phaseConverter, uint phaseStatus, bool wasInvalid, DataSample previous, DataSample sample,
                                          List<DataSample> samples, State previousState, DateTime stateTransitionTime, int lastStateIndex)
        {
            // The same early-out as the static overload, but it assigns the given State directly
            // instead of rebuilding colour and brush.
            if (previous == null || sample == null || previous.DateTime > stateTransitionTime)
            {
                samples.Skip(lastStateIndex).Each(s => s.State = previousState);
                return previous;
            }

            var stateDot = PointInterpolater.InterpolateBaseOnTime(previous, sample, stateTransitionTime);
            ProcessPhaseData(phaseConverter, samples, phaseStatus, previous, wasInvalid, stateDot);
            var nextSample = stateDot.Clone();
            samples.Skip(lastStateIndex).Each(s => s.State = previousState);
            return nextSample;
        }

        /// <summary>
        /// Example: 350 and 10 differ by 340, so the second becomes 370. The pair 10 and 350 gives
        /// 370 and 350. Differences within ±180 return unchanged.
        /// </summary>
        private static Tuple<double, double> HandlePhaseOverflow(double yValue1, double yValue2)
        {
            var diff = yValue1 - yValue2;

            if (diff > DefaultAngle)
            {
                yValue2 += FullCircle;
            }
            else if (diff < -180)
            {
                yValue1 += FullCircle;
            }

            return Tuple.Create(yValue1, yValue2);
        }
    }
}
