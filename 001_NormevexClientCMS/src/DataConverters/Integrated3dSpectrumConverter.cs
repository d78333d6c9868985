/*
 * Computes the windowing frequency as sample rate divided by waveform samples. The sample count is
 * the configured Data Length, or 2048 by default, capped at the preferred line count times 2.56,
 * with lines capped at 3200.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
    public class Integrated3dSpectrumConverter : IntegratedSpectrumConverter
    {
        protected override void CalculateWindowingFrequency(Trace trace, int spectrumBins)
        {
            var sampleRate = GetSampleRate(trace.Relationships);
            double waveFormLength = GetConfiguredNumberOfSamples(trace.Relationships);
            var waveFormSamples = waveFormLength;

            var spectrumPreference = All.AllStores[Stores.Profile].All(new SpectrumPreference()).FirstOrDefault();
            if (spectrumPreference != null)
            {
                // Example: 1600 preferred lines against a length of 8192 gives min(8192, 4096) =
                // 4096 samples, and a rate of 25600 then gives 6.25.
                var nLines = System.Math.Min(3200, (int)spectrumPreference.NumberOfLines);
                waveFormSamples = System.Math.Min(waveFormLength, nLines * 2.56);
            }

            WindowingFrequency = sampleRate / waveFormSamples;

            Log.AtDebug($"windowing frequency is {WindowingFrequency}, waveform has {waveFormSamples} samples");
        }

        private static int GetConfiguredNumberOfSamples(IList<Relationship> relationships)
        {
            // 2048 is used when Data Length converts to 0, which includes a null result.
            var numberOfSamples = 2048;
            var dataLength = Container.Provider.ResolvePath(relationships.FirstOrDefault(x => DataReference.IsSpectralWaveformReference(x.TypeId)), "Data Length");

            var storedLength = System.Convert.ToInt32(dataLength);
            if (storedLength != 0)
            {
                numberOfSamples = storedLength;
            }

            return numberOfSamples;
        }
    }
}
