/*
 * Turns waveform samples cached on a trace into a spectrum. Convert reads the waveform channels
 * from DataSamplesMap and looks up the speed at the last waveform time. When a second channel is
 * present, it corrects one channel's phase against the other using the probe orientations. It then
 * runs the FFT with the profile's spectrum preferences and stores the result in NextSamples.
 * ComputeSamplesFFT also sets the spectrum line count, the state colour and the container's X
 * range. The waveform map is cleared after every conversion that gets past the early returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
    public class FastFourierTransformConverter : IDataConverter
    {
        #region Constants

        /// <summary>
        /// Upper limit on the spectrum lines a preference can ask for; ComputeSamplesFFT applies
        /// it.
        /// </summary>
        private const int MaximumNumberOfLines = 12800;

        #endregion Constants

        #region Data Members

        /// <summary>
        /// One calculator per converter instance, reused on every call.
        /// </summary>
        private readonly FastFourierCalculator fft = new FastFourierCalculator();

        #endregion Data Members

        #region Public Methods

        public virtual void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            List<DataSample> samples = new List<DataSample>();
            List<DataSample> secondarySamples = new List<DataSample>();

            if (trace.DataSamplesMap.TryGetValue(DataReference.HasSpectralWaveformA, out var seriesA))
            {
                samples = seriesA.ToList();
            }
            if (trace.DataSamplesMap.TryGetValue(DataReference.HasSpectralWaveformB, out var seriesB))
            {
                secondarySamples = seriesB.ToList();
            }
            // HasSpectralWaveform is read last, so when it and HasSpectralWaveformA are both
            // present it replaces A as the primary channel.
            if (trace.DataSamplesMap.TryGetValue(DataReference.HasSpectralWaveform, out IList<DataSample> samplesView))
            {
                samples = samplesView.ToList();
            }
            
            // With no primary samples nothing is computed and DataSamplesMap is not cleared.
            if (!samples.Any())
            {
                return;
            }
            // Speed and its status are taken at the time of the last waveform sample; both are 0
            // when no speed sample is found.
            double speed = FindSpeed(timeSeriesData, trace, samples.Last().DateTime, out uint speedStatus);
            
            // how to run FFH ... with what options
            bool isFullSpectrum = false;
            // full spectrums have 2 samples
            if (secondarySamples != null && secondarySamples.Any())
            {
                isFullSpectrum = true;

                // PhaseShifter should add sample data without error. If it produces an error status we cannot do
                // any legal adjustments therefore we bail
                if (TimeSeriesErrorAndStatusConverter.IsNotOK(timeSeriesData, trace))
                {
                    return;
                }
                // True means A precedes B, so B is the channel corrected against A.
                var isReversedProbeOrder = GetProbeOrder(timeSeriesData, out var probePair);
                // if orthogonal we dont need to apply shift correction
                if (probePair.HasProbes)
                {
                    if (isReversedProbeOrder)
                    {
                        AdjustWaveformValues(probePair, secondarySamples, samples);
                    }
                    else
                    {
                        AdjustWaveformValues(probePair, samples, secondarySamples);
                    }
                    // applying the phase shift doe s not guarntee ortho-normalization to the data
                    // add an error if the probes were not 90 degrees from each other
                    trace.AppendError(DataConverterHelpers.PhaseShiftPlotError(probePair));
                }
            }
            // The data rate comes from the first relationship with a spectral waveform type Id;
            // Convert.ToInt32 turns a null result into 0.
            object rateObj = Container.Provider.ResolvePath(trace.Relationships.FirstOrDefault(x => DataReference.IsSpectralWaveformReference(x.TypeId)), "Data Rate");

            trace.NextSamples = ComputeSamplesFFT(isFullSpectrum, speed, speedStatus, trace, container, samples, secondarySamples, System.Convert.ToInt32(rateObj), MaximumNumberOfLines, true);
            if (trace.NextSamples != null && trace.NextSamples.Any())
            {
                // A null entry is added after the spectrum points; the time range covers the
                // source waveform, from its first to its last sample.
                trace.NextSamples.Add(null);
                trace.TimeSeriesRange = Range<DateTime>.Create(samples.First().DateTime, samples.Last().DateTime);
            }
            // was saving 2 WaveForms permanently. This was not needed to produce the event using
            // the components above, don't drop the reference down the stack. fft.ComputeFFT
            trace.DataSamplesMap.Clear();
        }
        #endregion Public Methods

        #region FFT

        /// <summary>
        /// Compute the spectrum for the data samples.
        /// </summary>
        protected List<DataSample> ComputeSamplesFFT(bool isFullSpectrum, double speed, uint speedStatus, Trace trace, Container container, IList<DataSample> samples, IList<DataSample> secondarySamples,
            int oSampleRate, int maximumNumberOfLines, bool computeDateTime = true)
        {
            // Defaults of 200 bins and a flat window apply when the profile store has no
            // SpectrumPreference.
            int numberOfSpectrumBins = 200;
            WindowingType type = WindowingType.Flat;
            
            var spectrumPreference = ((IStoreQuery)All.AllStores[Stores.Profile]).All(new SpectrumPreference()).FirstOrDefault();
            if (spectrumPreference != null)
            {
                numberOfSpectrumBins = (int)spectrumPreference.NumberOfLines;
                // The preference is capped by the caller's limit; for example 25600 preferred
                // lines with a limit of 12800 gives 12800 bins.
                numberOfSpectrumBins = Math.Min(maximumNumberOfLines, numberOfSpectrumBins);
                type = spectrumPreference.WindowType;
            }

            // The first ordinary sample, one that is not a phase trigger or a waveform start or
            // end marker, supplies the state; if every sample is a marker, the state and colour
            // are left unchanged.
            var currentSample = samples.FirstOrDefault(s => !s.IsPhaseTrigger && !s.IsWaveformStart && !s.IsWaveformEnd);

            // Compute the spectrum
            int numSpectrumLields;
            // The calculator reports the number of spectrum lines it produced through the out
            // parameter, and that count is stored on the trace.
            var fftSamples = fft.ComputeFFT(samples, secondarySamples, isFullSpectrum,
                speed, trace.XScaleType.UnitId, oSampleRate, type,
                numberOfSpectrumBins, computeDateTime, container.ScaleType.SafeSpectrumSubUnit, out numSpectrumLields);
            // fftSamples is the entire collection, so set the value here
            foreach (var sample in fftSamples)
            {
                // Every spectrum sample gets the same speed status, the one found at the
                // waveform's end time.
                sample.SpeedStatus = speedStatus;
            }

            trace.NumberOfSpectrumLines = numSpectrumLields;
            if (currentSample != null)
            {
                // Determine the state color and indication by the state of the samples
                var defaultBrush = default(System.Windows.Media.SolidColorBrush);
                // The trace brush is read inside UI.Update and then serves as the default colour
                // when states colour the spectrum samples.
                UI.Update(() => defaultBrush = trace.Brush);

                StateConverterHelpers.UpdateStateAndColor(fftSamples, defaultBrush, currentSample.State);

                trace.TraceState = currentSample.State.Name;
                trace.StateColor = currentSample.State.Color.ToString();
            }

            // An empty result leaves the X range as it was. A full spectrum is symmetric, so the X
            // range is -max to max, otherwise 0 to max.
            if (fftSamples.Any())
            {
                var max = fftSamples.Max(t => t.Frequency);
                container.MaximumX = max;
                container.MinimumX = isFullSpectrum ? -1 * max : 0;
            }

            return fftSamples;
        }
        #endregion FFT


        /// <summary>
        /// find the related speed time series.
        /// </summary>
        /// <param name="timeSeriesData">list of time series</param>
        /// <param name="trace">cms trace</param>
        /// <param name="time">time to locate speed sample.</param>
        /// <returns>speed (float) at time present or Zero.</returns>
        protected static double FindSpeed(IList<TimeSeriesData> timeSeriesData, Trace trace, DateTime time, out uint speedStatus)
        {
            // Returns 0 speed and 0 status when the trace has no relationships, no speed series is
            // found, or no sample is found near the time.
            double speed = 0;
            speedStatus = 0;

            if (trace.Relationships == null)
                return speed;

            // find speed time series
            var timeSeries = DataConverterHelpers.FindSpeed(trace, timeSeriesData);

            if (timeSeries != null)
            {
                IFileTimeHelper helper = new MediaFileTimeIdAdapter();
                // The speed series is wrapped as a single trend with an empty Guid and compressed,
                // and the compressed trend is searched for a sample near time with 3600 passed as
                // the window.
                var trendList = new FastTrendList(new List<IFastTrend>() { FastTrendData.Create( Guid.Empty, timeSeries) });

                var compressListSpeed = new FastTrendList(trendList.Compress(helper));

                var sampleSpeed = compressListSpeed.FindSample(time, 3600);
                if (sampleSpeed != null)
                {
                    speedStatus = sampleSpeed.Status;
                    speed = sampleSpeed.DataValue;
                }
            }

            return speed;
        }

        /// <summary>
        /// Finds the parent of each waveform series' Id through the provider, then reads the
        /// Orientation and Direction attributes of each parent at server time. Without a provider
        /// or either series, it returns false with a pair built from nulls.
        /// </summary>
        private static bool GetProbeOrder(IList<TimeSeriesData> timeSeriesData, out ProbePair probePair)
        {
            var provider = Container.Provider as IProvider;

            var seriesA = DataConverterHelpers.GetSpecificSeries(timeSeriesData, DataReference.HasSpectralWaveformA);
            var seriesB = DataConverterHelpers.GetSpecificSeries(timeSeriesData, DataReference.HasSpectralWaveformB);

            if (provider == null || seriesA == null || seriesB == null)
            {
                probePair = new ProbePair(null, null);
                return false;
            } 

            // my probes
            var assetId = Guid<IAsset>.FromRaw(seriesA.Id);
            var routesaA = provider.GetParent(ref assetId);
            assetId = Guid<IAsset>.FromRaw(seriesB.Id);
            var routesaB = provider.GetParent(ref assetId);

            // my angles
            var attributeProvider = (IAttributeProvider)provider;
            // The attribute values are cast directly to float and OrientationDirection, so an
            // attribute holding another type makes the cast throw.
            var angleA = (float)attributeProvider.GetAttributeValue(ref routesaA, "Orientation", provider.GetServerTime(), null, false, null);
            var directionA = (OrientationDirection)attributeProvider.GetAttributeValue(ref routesaA, "Direction", provider.GetServerTime(), null, false, null);
            var angleB = (float)attributeProvider.GetAttributeValue(ref routesaB, "Orientation", provider.GetServerTime(), null, false, null);
            var directionB = (OrientationDirection)attributeProvider.GetAttributeValue(ref routesaB, "Direction", provider.GetServerTime(), null, false, null);

            return GetProbeOrder(out probePair, angleA, directionA, angleB, directionB);
        }

        /// <summary>
        /// ProbePair.FromProbes, given B first, decides which probe precedes; the result is true
        /// when the preceding probe has A's angle and direction.
        /// </summary>
        private static bool GetProbeOrder(out ProbePair probePair, double angleA, OrientationDirection directionA, double angleB, OrientationDirection directionB)
        {
            var probeA = new Probe
            {
                Angle = angleA,
                Direction = directionA
            };

            var probeB = new Probe
            {
                Angle = angleB,
                Direction = directionB
            };

            probePair = ProbePair.FromProbes(probeB, probeA);

            return probeA.Angle == probePair.Preceding.Angle && probeA.Direction == probePair.Preceding.Direction;
        }
        /// <summary>
        /// Rewrites the Double value of each x sample in place from the x and y values at the same
        /// index, using the angle between the probes in radians. Orthogonal pairs are left
        /// unchanged, and only indices present in both lists are processed.
        /// </summary>
        private static void AdjustWaveformValues(ProbePair probePair, List<DataSample> xSamples, List<DataSample> ySamples)
        {
            if (probePair.IsOrthogonal)
            {
                return;
            }

            var angleBetween = probePair.AngleBetween.ToRadians();
            for (int i = 0; i < ySamples.Count && i < xSamples.Count; i++)
            {
                xSamples[i].Double = DataConverterHelpers.AdjustXValueToOrthogonalValue(angleBetween, xSamples[i].Double, ySamples[i].Double);
            }
        }
    }
}
