/*
 * Overwrites the value of each ordinary next sample of a trace with one constant pressure taken
 * from configuration, leaving waveform start, end and phase trigger markers unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Client.CMS.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// Replaces the values of the trace's waveform samples with a constant pressure value
    /// </summary>
    public class SampleReplacerConverter : IDataConverter
    {
        public SampleReplacerConverter()
        {
        }

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // With no next samples nothing is done, and the property is not looked up.
            if (trace.NextSamples.IsNotNull() && trace.NextSamples.Any())
            {
                try
                {
                    // The constant is read from the Cylinder ConstantPressureValueProperty in the
                    // trace's scale unit before any sample is touched. A failure in the lookup or
                    // the cast is therefore logged and leaves every sample as it was.
                    float constant_pressure = (float)DataConverterHelpers.TryGetAFProperty(config,
                                                                                           "Cylinder",
                                                                                           "ConstantPressureValueProperty",
                                                                                           false,
                                                                                           trace.ScaleType.UnitId);

                    trace.NextSamples
                        .Where(s => s.IsNotNull() && s.IsPhaseTrigger == false && s.IsWaveformEnd == false && s.IsWaveformStart == false)
                        .Each(ns =>
                        {
                            ns.Double = constant_pressure;
                        });
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to generate constant pressure waveform");
                }
            }
        }
    }
}
