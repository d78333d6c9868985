/*
 * Builds amplitude-and-phase samples against speed for a trace from measured amplitude, phase and
 * speed series. PopulateTrace picks the measured vector and an optional reference vector, and can
 * subtract the reference from each sample through Compensate. It stores the result as NextSamples
 * when the amplitude series asks for clearing, and as AddSamples otherwise. ProcessNewData cleans
 * each series, walks them together with TimeSeriesCorrelation, and feeds each sample through the
 * shared PhaseRolloverConverter. Along the way it adds interpolated dots where phase and speed
 * both change by more than two between samples, and where the state changes. Each dot is stamped
 * with the state that was current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Setpoint.Core;
using Normevex.CoreDisplay.DataConverters;

namespace Normevex.Client.CMS.DataConverters
{
    public class PolarCoordinateConverter : TrendAdderConverter
    {
        /// <summary>
        /// One rollover converter per PolarCoordinateConverter; ProcessNewData passes its Convert
        /// method into ProcessPhaseData and ExpandStateData.
        /// </summary>
        private readonly PhaseRolloverConverter phaseConverter = new PhaseRolloverConverter();
        private const double FullCircle = 360.0;
        private const double DefaultAngle = 180.0;
        /// <summary>
        /// Compensated amplitudes below this are flagged InvalidSoftware and drawn as blank dots.
        /// </summary>
        public const double SoftwareBelowMinAmpThreshold = 0.0049999998882412910;
        private const int PhaseExpansionInterval = 1;
        /// <summary>
        /// ExpandPhaseData uses this as the minimum change, for both phase Y and speed, that allows
        /// interpolation.
        /// </summary>
        private const int SpeedExpansionThreshold = 2;

        public PolarCoordinateConverter()
            : base(true, false)
        {
        }

        // Modulus = sqrt((x - a)^2 + (y - b)^2)
        // Angle = atan((y - b)/(x - a))
        // X and Y: Measured Vibration Vector
        // a and b: Reference Vibration Vector
        // X and Y: Resultant Vector
        public override void PopulateTrace(Trace trace, IList<TimeSeriesData> series, IList<NormevexValue> speedSeries, IList<NormevexValue> statePoints)
        {
            // Each measured series prefers its AddedOldToNew time source and falls back to the
            // default lookup when that returns null.
            var measuredAmps = DataConverterHelpers.GetSpecificSeries(series, DataReference.HasManyAmplitudes, TimeSources.AddedOldToNew) ?? DataConverterHelpers.GetSpecificSeries(series, DataReference.HasManyAmplitudes);
            var measuredPhases = DataConverterHelpers.GetSpecificSeries(series, DataReference.HasManyPhase, TimeSources.AddedOldToNew) ?? DataConverterHelpers.GetSpecificSeries(series, DataReference.HasManyPhase);
            var measuredVector = new VectorTimeSeriesData(measuredAmps, measuredPhases);

            // Reference series use the Absolute time source; only their first point is read below.
            var referenceAmps = DataConverterHelpers.GetSpecificSeries(series, DataReference.HasAmplitude, TimeSources.Absolute);
            var referencePhases = DataConverterHelpers.GetSpecificSeries(series, DataReference.HasPhase, TimeSources.Absolute);
            var referenceVector = new VectorTimeSeriesData(referenceAmps, referencePhases);

            // With no reference data the modifier does nothing, so samples keep their measured
            // amplitude and phase.
            Action<DataSample> sampleModifier = d => { };
            trace.ClearErrors();

            if (referenceVector.HasVectorData)
            {
                var refAmpPoint = referenceAmps.Points[0];
                var refPhasePoint = referencePhases.Points[0];

                // A missing or non-Valid reference amplitude or phase makes Compensate leave
                // samples as measured, and the trace gets an error carrying its NameId.
                var invalidRef = refAmpPoint == null || refPhasePoint == null || !refAmpPoint.Status.HasFlag(DataStatus.Valid) ||
                                 !refPhasePoint.Status.HasFlag(DataStatus.Valid);

                // The closure captures the first reference points once and applies them to every
                // sample of this update.
                sampleModifier = d => Compensate(d, refAmpPoint, refPhasePoint, invalidRef);


                if (invalidRef)
                {
                    trace.AppendError(Setpoint.Core.Strings.NoCompensation + " " + trace.NameId);
                }
            }

            var newPolarSamples = ProcessNewData(measuredVector, speedSeries, statePoints, sampleModifier, trace);
            // ClearData on the amplitude series means the new set replaces what is shown, so it
            // goes to NextSamples instead of AddSamples.
            if (measuredAmps?.ClearData == true)
            {
                Core.Log.AtDebug("Bode adding next samples " + newPolarSamples.Count);
                trace.NextSamples = newPolarSamples;
            }
            else
            {
                if (newPolarSamples != null && newPolarSamples.Any())
                {
                    // Samples older than the last non-null displayed sample are dropped, while
                    // those at the same time stay; with the last shown sample at t=5, new samples
                    // at t=4 and t=5 leave only the one at t=5.
                    var lastPresentedSample = trace.DataSamples.LastOrDefault(x => x != null);
                    if (lastPresentedSample != null)
                    {
                        newPolarSamples =
                            newPolarSamples.Where(x => x.DateTime >= lastPresentedSample.DateTime).ToList();
                    }
                }
                trace.AddSamples = newPolarSamples;
            }
        }

        private static void Compensate(DataSample value, NormevexValue refAmp, NormevexValue refPhase, bool invalidRefData)
        {
            //Do not compensate if not enough data to do compensated
            if (invalidRefData)
            {
                return;
            }

            var polarVector = PolarVector.FromRawDataSample(value);

            var refPolarVector = new PolarVector(refAmp.DataValue, refPhase.DataValue);

            var result = polarVector - refPolarVector;

            value.RawDouble = value.Double = result.Amplitude;
            value.RawY = value.Y = result.Phase;
            value.Description = new ReferenceSample { SlowRollAmplitude = refPolarVector.Amplitude, SlowRollPhase = refPolarVector.Phase };

            // Compensation can bring the amplitude close to zero; such samples get InvalidSoftware
            // added to their status and become blank dots.
            if (value.RawDouble < SoftwareBelowMinAmpThreshold)
            {
                value.Status |= (uint)DataStatus.InvalidSoftware;
                value.IsBlankDot = true;
            }
        }

        //A dirty sample an extra sample at the time of the previous sample, in the future,
        //but with no speed or phase data - this stops the lines from being incorrect when
        //different values are sampled, broken/creating gaps is more correct at this time
        private static List<NormevexValue> Cleanse(IList<NormevexValue> inputs)
        {
            // The output has strictly increasing times. A null input after a kept sample becomes a
            // copy of that value one tick later with status 0, and a second null adds another
            // tick; leading nulls vanish. Inputs not later than the last kept or added time are
            // dropped. Example: 10s, null, 10s, 11s gives 10s, 10s plus one tick, 11s.
            var cleaned = new List<NormevexValue>(inputs.Count);
            NormevexValue previous = null;
            var previousDate = DateTime.MinValue;

            foreach (var sample in inputs)
            {
                if (sample == null)
                {
                    if (previous != null)
                    {
                        previousDate = previous.TimeValue.AddTicks(1);
                        previous = new NormevexValue(previousDate, previous.DataValue, 0);
                        cleaned.Add(previous);
                    }

                    continue;
                }

                if (sample.TimeValue <= previousDate)
                {
                    continue;
                }

                cleaned.Add(sample);
                previousDate = sample.TimeValue;
                previous = sample;
            }

            return cleaned;
        }

        private List<DataSample> ProcessNewData(VectorTimeSeriesData vectorSeries, IList<NormevexValue> speedSeries, IList<NormevexValue> traceStates, Action<DataSample> modifier, Trace trace)
        {
            var dataSamples = new List<DataSample>();
            // No vector data or no speed samples gives an empty list, which PopulateTrace still
            // stores.
            if (!vectorSeries.HasVectorData || speedSeries == null || speedSeries.Count == 0)
                return dataSamples;

            var firstPhasePoint = vectorSeries.PhaseData.Points.First(m => m != null);
            // previous is the last shown non-null sample before the first new phase point; it
            // seeds the rollover of the first new sample, and its raw phase goes to the phase
            // TimeSearch together with HandlePhaseOverflow.
            var previous = trace.DataSamples.LastOrDefault(x => x != null && x.DateTime < firstPhasePoint.TimeValue);
            var wasInvalid = false;

            // previousStateIndex is the state sequence number of the last sample, -1 before any;
            // lastStateIndex is where the current state's run starts in dataSamples; previousState
            // is the last state that had a color.
            int previousStateIndex = -1;
            int lastStateIndex = 0;
            var previousState = State.Empty;

            var phaseSample = previous != null ? new NormevexValue(previous.DateTime, previous.RawY, previous.Status) : null;

            var amplitudes = Cleanse(vectorSeries.AmplitudeData.Points);
            var phases = Cleanse(vectorSeries.PhaseData.Points);
            var speeds = Cleanse(speedSeries);

            // Each correlated entry is indexed in the order of this list: 0 amplitude, 1 phase, 2
            // speed.
            var correlation = new TimeSeriesCorrelation(new List<TimeSearch>
            {
                new TimeSearch(amplitudes), //Go back to previous sample in other series
                new TimeSearch(phases, phaseSample, HandlePhaseOverflow),
                new TimeSearch(speeds)
            } );

            foreach (var sampleData in correlation)
            {
                var ampPoint = sampleData[0];
                var phasePoint = sampleData[1];
                var speedPoint = sampleData[2];

                if (phasePoint == null || ampPoint == null || speedPoint == null)
                {
                    Core.Log.AtWarning("Yo did not find both amp and phase");
                    continue;
                }

                // Samples with a non-Valid speed are skipped without touching previous or
                // wasInvalid.
                if (!speedPoint.Status.HasFlag(DataStatus.Valid))
                {
                    continue;
                }

                var sample = DataSample.Create(ampPoint.TimeValue, ampPoint.TimeValue, ampPoint.DataValue, ampPoint.Status, speedPoint.DataValue, 0, phasePoint.DataValue, false);
                sample.RawDouble = ampPoint.DataValue;
                sample.RawY = phasePoint.DataValue;

                //Handle the CDS (CompensateData, DetermineStatus)
                //Compensate modifies the status, which is required to detemine validity of the sample
                modifier(sample);

                int oldIndex = previousStateIndex;
                // Item1 is the state at the amplitude time and Item2 is passed on as the state
                // transition time.
                var stateInformation = StateConverterHelpers.GetStateInformation(traceStates, ampPoint.TimeValue, oldIndex);
                var state = stateInformation.Item1;
                previousStateIndex = state.SequenceNumber;

                // Because previousStateIndex starts at -1, the first sample whose state number
                // differs from -1 also counts as a change. The run collected so far gets the old
                // state, and the returned dot is appended at lastStateIndex to start the new run.
                if (oldIndex != previousStateIndex)
                {
                    previous = ExpandStateData(phaseConverter.Convert, phasePoint.Status, wasInvalid, previous, sample, dataSamples, previousState, stateInformation.Item2, lastStateIndex);

                    lastStateIndex = dataSamples.Count;
                    if (previous != null)
                    {
                        dataSamples.Add(previous);
                    }
                }

                // States with no color do not replace previousState, so uncolored stretches keep
                // the last colored state.
                previousState = state.HasNoColor ? previousState : state;
                // Item1 becomes the next previous, null after an invalid or rejected sample, and
                // Item2 the invalid flag for the next sample.
                var previousLogic = ProcessPhaseData(phaseConverter.Convert, dataSamples, phasePoint.Status, previous, wasInvalid, sample);
                previous = previousLogic.Item1;
                wasInvalid = previousLogic.Item2;
            }

            //Reassign the other previous state dots
            dataSamples.Skip(lastStateIndex).Each(s => s.State = previousState);
            return dataSamples;
        }

        /// <summary>
        /// A sample the converter rejects is not added and gives (null, false). With a Valid phase
        /// status, interpolated dots are added before the sample and it comes back as the next
        /// previous with the flag cleared. With an invalid phase status the sample is added as an
        /// InvalidSoftware blank dot and the result is (null, true).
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
                ExpandPhaseData(previous, sample, dataSamples);
                result = Tuple.Create(sample, false);
            }
            else
            {
                sample.IsBlankDot = true;
                sample.Status |= (uint)DataStatus.InvalidSoftware;
                result = Tuple.Create<DataSample, bool>(null, true);
            }

            dataSamples.Add(sample);
            return result;

        }

        private static void ExpandPhaseData(DataSample previous, DataSample sample, List<DataSample> samples)
        {
            // Expansion needs two samples with amplitude above 0.01, a phase Y change of more than
            // 2, a raw phase change below 180 and a speed change of more than 2.
            if (previous == null || sample == null || previous.Double <= 0.01 || sample.Double <= 0.01
                || Math.Abs(previous.Y - sample.Y) <= SpeedExpansionThreshold || Math.Abs(previous.RawY - sample.RawY) >= DefaultAngle || Math.Abs(previous.Speed - sample.Speed) <= SpeedExpansionThreshold)
                return;

            var difference = Math.Abs(previous.Y - sample.Y);
            var increment = previous.Y < sample.Y;

            // Adds one dot per whole degree strictly between the two Y values, placed by ratio
            // along Y. Example: Y from 10 to 14.5 gives difference 4.5 and dots at 11, 12, 13, 14;
            // from 14.5 down to 10 gives 13.5, 12.5, 11.5, 10.5.
            for (var i = PhaseExpansionInterval; i < difference; i++)
            {
                var newSample = PointInterpolater.InterpolateSampleByRatio(previous, sample, previous.Y, sample.Y, (increment) ? previous.Y + i : previous.Y - i);
                samples.Add(newSample);
            }
        }

        /// <summary>
        /// Returns the sample that starts the new state's run. With no previous or current sample,
        /// or previous later than the transition, it only stamps the run since lastStateIndex with
        /// the old state and returns previous unchanged. Otherwise it interpolates a dot at the
        /// transition time and processes it like any sample, adding it and any phase dots when
        /// accepted. It stamps the old run, dot included, with the old state and returns a clone of
        /// the dot.
        /// </summary>
        public DataSample ExpandStateData(
            Func<DataSample, DataSample, bool, bool> phaseConverter,
            uint phaseStatus,
            bool wasInvalid,
            DataSample previous,
            DataSample sample,
            List<DataSample> samples,
            State previousState,
            DateTime stateTransitionTime,
            int lastStateIndex)
        {
            var previousSample = previous;

            if (previous == null || sample == null || previous.DateTime > stateTransitionTime)
            {
                samples.Skip(lastStateIndex).Each(s => s.State = previousState);
                return previousSample;
            }

            var stateDot = PointInterpolater.InterpolateBaseOnTime(previous, sample, stateTransitionTime);
            ProcessPhaseData(phaseConverter, samples, phaseStatus, previous, wasInvalid, stateDot);
            var newState = stateDot.Clone();

            //Retroactively assign the last state to the new dots
            var phasesToExpand = samples.Skip(lastStateIndex);
            phasesToExpand.Each(s => s.State = previousState);

            previousSample = newState;

            return previousSample;
        }

        /// <summary>
        /// Lifts the smaller of two phases by 360 when they are more than 180 apart, so the pair
        /// differs the short way round. Example: 350 and 10 differ by 340 and become 350 and 370,
        /// and 10 and 350 become 370 and 350.
        /// </summary>
        private static Tuple<double, double> HandlePhaseOverflow(double yValue1, double yValue2)
        {
            var differenceInPhases = yValue1 - yValue2;
            if (differenceInPhases > DefaultAngle)
            {
                yValue2 += FullCircle;
            }
            else if (differenceInPhases < -DefaultAngle)
            {
                yValue1 += FullCircle;
            }
            return Tuple.Create(yValue1, yValue2);
        }
    }
}
