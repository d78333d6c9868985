/*
 * Integrates a spectrum trace's samples in place. It gathers the trace's pending and added samples
 * and skips blank dots. It then picks the unit those samples are in from the trace's integrated
 * scale type, records a windowing frequency, integrates over the frequency axis and converts the
 * result to the trace's unit. Any exception on that path is logged, and Convert returns normally.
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
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.DataConverters;

namespace Normevex.Client.CMS.DataConverters
{
    public class IntegratedSpectrumConverter : IDataConverter
    {
        /// <summary>
        /// Formula = (sample rate / window size )
        /// </summary>
        public double WindowingFrequency { get; protected set; }

        private readonly FastFourierIntegrator integrator = new FastFourierIntegrator();

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            IEnumerable<DataSample> values = trace.NextSamples ?? Enumerable.Empty<DataSample>();
            IEnumerable<DataSample> addSamples = trace.AddSamples ?? Enumerable.Empty<DataSample>();

            // Do not consider samples without a dot color. These are blank dots in which we should not modify the height.
            List<DataSample> samples = values
                .Concat(addSamples)
                .Where(x => x != null && !x.IsBlankDot)
                .ToList();

            // With no usable samples nothing is computed, so WindowingFrequency keeps whatever
            // value it had before.
            if (samples.Any())
            {
                try
                {
                    // Resolved first because it throws for scale types other than displacement or
                    // velocity, which stops the work before integration starts.
                    var baseUnit = GetBaseUnitFromPreferences(trace.ScaleType);
                    CalculateWindowingFrequency(trace, samples.Count);
                    IntegrateSamples(samples, trace.XScaleType.Unit, baseUnit, trace.ScaleType.Unit);
                }
                catch (Exception e)
                {
                    e.Log("Failed to integrated spectrum");
                }
            }
        }

        public void IntegrateSamples(IList<DataSample> samples, Unit frequencyUnit, Unit samplesUnit, Unit integratedUnit)
        {
            integrator.IntegrateSamplesRaw(samples, frequencyUnit);
            integrator.ConvertSamples(samples, samplesUnit, integratedUnit);
        }

        /// <summary>
        /// Integration goes one step up the chain: displacement comes from velocity, and velocity
        /// from acceleration. The returned unit is therefore that of the quantity the samples
        /// currently hold, read from the client store's scale types.
        /// </summary>
        static Unit GetBaseUnitFromPreferences(ScaleType integratedScaleType)
        {
            if (integratedScaleType.UnitSetId == UnitSet.DisplacementSetId)
            {
                return All.AllStores[Stores.Client].Single(ScaleType.VelocityId).Unit;
            }
            if (integratedScaleType.UnitSetId == UnitSet.VelocitySetId)
            {
                return All.AllStores[Stores.Client].Single(ScaleType.AccelerationId).Unit;
            }
            throw new ArgumentException("Invalid scale type for integration");
        }

        protected static int GetSampleRate(IList<Relationship> relationships)
        {
            var relationship = relationships.FirstOrDefault(x => DataReference.IsSpectralWaveformReference(x.TypeId));

            var rateRaw = Container.Provider.ResolvePath(relationship, "Data Rate", String.Empty);

            return System.Convert.ToInt32(rateRaw);
        }

        protected virtual void CalculateWindowingFrequency(Trace trace, int spectrumBins)
        {
            double sampleRate = GetSampleRate(trace.Relationships);

            // Waveform data size, controlled by rule
            double waveformSamples = ((spectrumBins - 1) * 2.56);

            // The waveform length is rebuilt from the bin count with the 2.56 ratio between
            // samples and lines. Example: 801 bins give 800 × 2.56 = 2048 samples, so a data rate
            // of 2560 yields 2560 / 2048 = 1.25. Zero bins leave the frequency at 0.
            WindowingFrequency = 0;
            if (spectrumBins != 0)
            {
                WindowingFrequency = sampleRate / waveformSamples;
            }

            Log.AtDebug($"windowing frequency is {WindowingFrequency}, waveform has {waveformSamples} samples");
        }
    }
}
