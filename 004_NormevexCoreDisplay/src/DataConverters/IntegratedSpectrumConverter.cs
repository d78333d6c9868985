/*
 * Integrates spectrum amplitudes by dividing each sample's value by its angular frequency and
 * scaling it by a unit gain ratio. Convert picks the trace's effective new samples that are
 * neither null nor already marked as blank dots. It hands them to IntegrateSamples, which gets one
 * gain for the whole batch from GetIntegrationGain. That gain depends on GetIntegratedUnit and
 * GetBaseGain, which both throw for unsupported units. The try in IntegrateSamples catches those
 * exceptions and logs them, so no sample is changed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core;

namespace Normevex.CoreDisplay.DataConverters
{
    public class IntegratedSpectrumConverter : IDataConverter
    {
        public const double MinimumFrequencyFactory = 0;

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // Samples already flagged IsBlankDot are skipped here, and IntegrateSamples sets that
            // flag on every sample it divides, so a sample is not integrated twice across calls.
            var newSamples = trace.GetEffectiveNewSamples().Where(x => x.IsNotNull() && !x.IsBlankDot).ToList();

            if (newSamples.Any())
                IntegrateSamples(trace, newSamples);
        }

        private void IntegrateSamples(Trace trace, IEnumerable<DataSample> samples)
        {
            try
            {
                // The gain is computed inside the try, so an unsupported scale or unit throws
                // before any sample is touched and only a log entry results.
                var gain = GetIntegrationGain(trace);
                var scale = trace.XScaleType.UnitId;

                foreach (var sample in samples)
                {
                    // Zero-frequency samples and waveform start and end markers keep their values
                    // unchanged.
                    if(sample.Frequency != 0 && !sample.IsWaveformEnd && !sample.IsWaveformStart)
                    {
                        double frequency = sample.Frequency;
   
                        if (scale == Unit.CPMId)
                        {
                            // Converts cycles per minute to radians per second; for example, 600
                            // CPM gives 600 × 2π / 60 ≈ 62.83.
                            frequency = sample.Frequency * 2 * Math.PI / 60;
                        }
                        else if (scale == Unit.OrdersId)
                        {
                            // Order values at or below 0.125 are forced to zero instead of being
                            // divided by a tiny frequency.
                            if (sample.Frequency <= .125)
                            {
                                sample.Double = 0;
                                continue;
                            }
                            // Converts orders to radians per second through the sample's speed,
                            // divided by 60 as in the CPM case.
                            frequency = sample.Frequency * 2 * Math.PI * sample.Speed / 60;
                        }
                        else
                        {
                            // Any other scale is treated as plain frequency and multiplied by 2π.
                            frequency = sample.Frequency * 2 * Math.PI;
                        }
                
                        if(frequency <= 0)
                        {
                            sample.Double = 0;
                        }
                        else
                        {
                            // With a value of 10, a gain of 2 and a frequency of 62.83, the result
                            // is 20 / 62.83 ≈ 0.318.
                            sample.Double *= gain; // integrate
                            sample.Double /= frequency;
                            sample.IsBlankDot = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to integrated spectrum");
            }
        }

        private float GetIntegrationGain(Trace trace)
        {
            // The gain is the base unit's gain divided by the integrated unit's gain, and falls
            // back to 1 when the integrated gain is zero.
            var integratedUnitGain = Client.Helpers.All.AllStores[Stores.Unit].Single<Unit>(GetIntegratedUnit(trace.ScaleType.UnitId)).Gain;
            var nonIntegratedUnitGain = GetBaseGain(trace.ScaleType);
            
            if (integratedUnitGain == 0) // can't use div by zero
                return 1;

            return nonIntegratedUnitGain / integratedUnitGain;
        }

        private float GetBaseGain(ScaleType scaleType)
        {
            // Displacement traces take the velocity scale's unit gain as the base, and velocity
            // traces take the acceleration scale's unit gain.
            if (scaleType.UnitSetId == UnitSet.DisplacementSetId)
            {
                return Client.Helpers.All.AllStores[Stores.Cms].Single<ScaleType>(ScaleType.VelocityId).Unit.Gain;
            }
            else if (scaleType.UnitSetId == UnitSet.VelocitySetId)
            {
                return Client.Helpers.All.AllStores[Stores.Cms].Single<ScaleType>(ScaleType.AccelerationId).Unit.Gain;
            }
            else
            {
                throw new ArgumentException("Invalid scale type for integration");
            }
        }

        Guid GetIntegratedUnit(Guid non_integrated_unit)
        {
            // Only these four units have an integrated counterpart; any other unit throws.
            if (non_integrated_unit == Unit.MilId)
                return Unit.MilIntegratedId;
            else if (non_integrated_unit == Unit.InchPerSecondId)
                return Unit.InchPerSecondIntegratedId;
            else if (non_integrated_unit == Unit.MilliMeterPerSecondId)
                return Unit.MilliMeterPerSecondIntegratedId;
            else if (non_integrated_unit == Unit.MicrometerId)
                return Unit.MicrometerIntegratedId;
            else
            {
                throw new ArgumentException("Invalid scale type for integration");
            }
        }
    }
}
