/*
 * Rewrites the phase samples of a multi-phase trace through PhaseRolloverConverter before they are
 * drawn. Convert runs the rollover only when the trace has a phase relationship and the incoming
 * series include a phase series. The rollover walks one sample list taken from the trace and
 * copies each phase value into the Y fields. It lets the rollover converter accept or reject each
 * sample against the previous valid one. It then rebuilds the list with null gap markers before
 * valid samples that follow invalid ones, and writes the result back to the list it came from.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.DataConverters;

namespace Normevex.Client.CMS.DataConverters
{
    public class PhaseTrendConverter : IDataConverter
    {
        private readonly PhaseRolloverConverter phaseConverter = new PhaseRolloverConverter();
        /// <summary>
        /// Relationship type ids that mark phase data; Convert checks them against both the
        /// incoming series and the trace's own relationships.
        /// </summary>
        public static readonly System.Guid[] PhaseRelationships =
        {
            DataReference.HasManyPhase,
            DataReference.HasManyPhaseValues
        };

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var currentPhaseSeries = timeSeriesData.GetSeriesWithTypeIds(PhaseRelationships).ToList();
            var isMultiPhaseTrace = trace.Relationships.Any(r => PhaseRelationships.Any(p => p == r.TypeId));
            // Both conditions are needed: a phase trace with no phase series in this update, or
            // phase series on a trace without a phase relationship, leaves the trace untouched.
            if (isMultiPhaseTrace && currentPhaseSeries.Count > 0)
            {
                PerformRollOverAlgorithm(trace);
            }
        }

        private void PerformRollOverAlgorithm(Trace trace)
        {
            // samples is the output and roller the input; previous is the last valid accepted
            // sample the rollover compares against, and wasInvalid records that the last accepted
            // sample was invalid.
            IList<DataSample> samples = new List<DataSample>();
            IList<DataSample> roller = new List<DataSample>();
            DataSample previous = null;
            var wasInvalid = false;
            var isStartingOrReset = false;

            // NextSamples wins over AddSamples, which wins over DataSamples; only the NextSamples
            // case is flagged so the result can later go back to NextSamples.
            if (trace.NextSamples != null)
            {
                roller = trace.NextSamples;
                isStartingOrReset = true;
            }
            else if (trace.AddSamples != null)
            {
                // The returned index seeds previous with the displayed sample just before it, or
                // with the last displayed sample when the index is zero or less, so added samples
                // roll over relative to what is already shown.
                var lastRollableSample = Range.RemoveOverlappingSamples(trace.DataSamples, trace.AddSamples, false);

                previous = lastRollableSample > 0 ? trace.DataSamples[lastRollableSample - 1] : trace.DataSamples.LastOrDefault();
                roller = Range.ConditionInvalidDataUI(trace.AddSamples, previous);
            }
            else if (trace.DataSamples != null)
            {
                roller = trace.DataSamples;
            }

            foreach (var sample in roller)
            {
                if (sample != null)
                {
                    // The incoming phase value sits in Double; the chain copies it into Y, RawY
                    // and RawDouble before the rollover converter sees the sample.
                    sample.RawY = sample.Y = sample.RawDouble = sample.Double;
                    if (phaseConverter.Convert(sample, previous, wasInvalid))
                    {
                        // Need to set y for rendering
                        sample.Double = sample.Y;
                        if (sample.Status.HasFlag(DataStatus.Valid))
                        {
                            // A null is added before the first valid sample after an invalid run,
                            // so the line breaks instead of joining across the gap.
                            if (wasInvalid)
                            {
                                samples.Add(null);
                            }

                            wasInvalid = false;
                            previous = sample;
                        }
                        else
                        {
                            // Clearing previous means the next sample is converted with no
                            // reference sample.
                            sample.IsBlankDot = true;
                            wasInvalid = true;
                            previous = null;
                        }

                        samples.Add(sample);
                    }
                    else
                    {
                        // A rejected sample is dropped and resets the invalid flag, so no null gap
                        // is added on its account.
                        wasInvalid = false;
                        Core.Log.AtDebug("Did not add sample");
                    }
                }
                else if (samples.Count > 0 && samples[samples.Count - 1] != null)
                {
                    samples.Add(sample);
                }
            }

            // An empty result leaves the trace lists as they were instead of overwriting them with
            // nothing. Samples taken from DataSamples are unwrapped in place and not staged again.
            if (samples.Count > 0)
            {
                if (isStartingOrReset)
                {
                    trace.NextSamples = samples.ToList();
                }
                else if (trace.AddSamples != null)
                {
                    trace.AddSamples = samples.ToList();
                }
            }
        }
    }
}
