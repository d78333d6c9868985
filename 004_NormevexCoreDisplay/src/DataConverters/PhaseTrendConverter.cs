/*
 * Unwraps phase values on a trace so a series that crosses 0/360 degrees plots as a continuous
 * line rather than jumping across the scale. Convert acts only when the trace carries a phase
 * relationship and the loaded series include phase data. PerformRollOverAlgorithm takes
 * NextSamples, else AddSamples trimmed against DataSamples, else DataSamples. It feeds each sample
 * to one PhaseRolloverConverter together with the last valid unwrapped sample, so every value
 * continues from the one before it. Invalid samples break that chain, and a null gap is inserted
 * before the next valid sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Client.CMS.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// This checks for Phase data references on the Trace.
    /// It then converts them using the <see cref="PhaseRolloverConverter"/>
    /// </summary>
    public class PhaseTrendConverter : IDataConverter
    {
        /// <summary>
        /// Collection of validated Phase References that can be used for 
        /// Phase Calculations.
        /// </summary>
        public static readonly List<Guid> PhaseRelationships = new List<Guid> { DataReference.HasManyPhase, DataReference.HasManyPhaseValues};

        private readonly PhaseRolloverConverter phaseConverter = new PhaseRolloverConverter();


        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, Core.Interfaces.IObjectIndexer config)
        {
            var phaseSeries = DataConverterHelpers.GetSeriesWithTypeIds(timeSeriesData, PhaseRelationships).ToList();
            // Both checks must hold: the trace must have a phase relationship, and at least one
            // loaded series must carry a phase type.
            var isPhaseData = trace.Relationships.Any(r => PhaseRelationships.Any(p => p == r.TypeId));

            if (isPhaseData && (phaseSeries.Count > 0)) //This gets called against all types of Trends but will only ever contain Phase Data. So FFT, Full Spec, Polar, Smax, Orbits.
            {
                this.PerformRollOverAlgorithm(trace);
            }
        }

        private void PerformRollOverAlgorithm(Trace trace)
        {
            IList<DataSample> returnValue = new List<DataSample>();
            IList<DataSample> samples = new List<DataSample>();

            bool previousWasInvalid = false;
            bool nextSamples = false;

            // Last valid, already unwrapped sample; its Y is the base the next difference is added
            // to. While null, Convert leaves the next sample at its raw value.
            DataSample firstSample = null;
            if (trace.NextSamples.IsNotNull())
            {
                samples = trace.NextSamples;
                nextSamples = true;
            }
            else if (trace.AddSamples.IsNotNull())
            {
                // For appended data, the existing sample just before the returned index, or the
                // last existing one, seeds the chain so new values continue from what is already
                // plotted.
                var index = Core.Client.Helpers.Range.RemoveOverlappingSamples(trace.DataSamples, trace.AddSamples, false);
                firstSample = index > 0 ? trace.DataSamples[index - 1] : trace.DataSamples.LastOrDefault();
                samples = Core.Client.Helpers.Range.ConditionInvalidDataUI(trace.AddSamples, firstSample, null, true);
            }
            else if (trace.DataSamples.IsNotNull())
            {
                samples = trace.DataSamples;
            }

            foreach (DataSample sample in samples)
            {
                if (sample.IsNotNull())
                {
                    // Copies Double into every working field; Convert compares the raw values in
                    // RawY and writes the unwrapped result into Y.
                    sample.RawY = sample.Y = sample.RawDouble = sample.Double;
                    // Example: the previous raw value is 350 and its Y is 350, and the current raw
                    // value is 10. The difference is -340, which is beyond 180 and negative, so
                    // 360 is added to give 20, and Y becomes 350 + 20 = 370.
                    var added = this.phaseConverter.Convert(sample, firstSample, previousWasInvalid);
                    if (added)
                    {
                        sample.Double = sample.Y;
                        // An invalid sample is kept but drawn as a blank dot, and it clears the
                        // chain so the next valid sample restarts from its raw value.
                        if (!sample.Status.HasFlag(DataStatus.Valid))
                        {
                            sample.IsBlankDot = true;
                            previousWasInvalid = true;
                            firstSample = null;
                        }
                        else
                        {
                            // The null splits the plotted line so it does not join across the
                            // invalid run.
                            if (previousWasInvalid)
                            {
                                returnValue.Add(null);
                            }
                            previousWasInvalid = false;
                            firstSample = sample;
                        }
                        returnValue.Add(sample);
                    }
                    else
                    {
                        previousWasInvalid = false;
                        Log.AtDebug("Did not add sample");
                    }
                }
                else if (returnValue.Count > 0 && returnValue[returnValue.Count - 1].IsNotNull())
                {
                    // A null is passed through only after a non-null entry, so runs of nulls
                    // collapse to one and leading nulls are dropped.
                    returnValue.Add(sample);
                }
            }
            // An empty result leaves the trace's lists unchanged. Samples taken from DataSamples
            // are unwrapped in place and not staged again.
            if (returnValue.Count > 0)
            {
                // The rebuilt list goes back to the same list it was read from.
                if (nextSamples)
                {
                    trace.NextSamples = returnValue.ToList();
                }
                else if (trace.AddSamples.IsNotNull())
                {
                    trace.AddSamples = returnValue.ToList();
                }
            }
        }
    }
}
