/*
 * Replaces the value of every measured sample in the trace's NextSamples with one constant
 * pressure read from the configuration. Phase-trigger and waveform start/end markers, and null
 * entries, are left as they are.
 */
using System.Collections.Generic;
using System.Linq;

using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
    /// <summary>
    /// This class is for performing actions on the downloaded data samples.
    /// </summary>
    public class SampleReplacerConverter : IDataConverter
    {

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container,
            IObjectIndexer config)
        {
            // Returns early when there are no samples to replace.
            if (trace.NextSamples.IsNullOrEmpty())
            {
                return;
            }

            try
            {
                // The cylinder's constant pressure property is read in the trace's scale unit. If
                // reading it or the float cast throws, the catch logs the error and no sample is
                // changed.
                var constantPressure = (float)DataConverterHelpers.TryGetAFProperty(config, "Cylinder", "ConstantPressureValueProperty", false, trace.ScaleType.UnitId);

                var effectiveSamples = trace.NextSamples.Where(s =>
                                                s != null
                                                && !s.IsPhaseTrigger
                                                && !s.IsWaveformEnd
                                                && !s.IsWaveformStart);

                // The Where above is lazy, so the filtering happens here as Each visits each
                // sample.
                effectiveSamples.Each(ns => ns.Double = constantPressure);
            }
            catch (System.Exception ex)
            {
                ex.Log("Failed to generate constant pressure waveform");
            }
        }
    }
}
