/*
 * Turns one or two time waveforms held on a trace into an amplitude spectrum and stores it back on
 * the trace for display. Convert gathers the waveform samples, looks up speed and data rate, and
 * corrects a non-orthogonal probe pair. It then calls ComputeSamplesFFT, which reads the spectrum
 * preference, runs ComputeFFT and updates state colors and the container's x range. ComputeFFT
 * windows the data, runs the Exocortex forward transform and scales each line. One waveform gives
 * a one-sided spectrum; a second waveform in the imaginary part gives a two-sided full spectrum.
 * Process runs the same transform on raw waveform data without a trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Exocortex.DSP;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Setpoint.Core.Service;
using Normevex.Client.CMS.DataConverters;

namespace Normevex.CoreDisplay.DataConverters 
{
    public class FastFourierTransformConverter 
        : CoreDisplay.Interfaces.IDataConverter, IFastFourier
    {
        /// <summary>
        /// Upper bound on spectrum lines for Convert; ComputeSamplesFFT cuts a larger NumberOfLines
        /// preference down to it.
        /// </summary>
        const int MaximumNumberOfLines = 12800;

        #region Implementation

        /// <summary>
        /// Fills trace.NextSamples with the spectrum and clears trace.DataSamplesMap at the end.
        /// The two early returns leave both NextSamples and the map untouched.
        /// </summary>
        public virtual void Convert(
            IList<TimeSeriesData> timeSeriesData,
            Trace trace,
            Container container,
            IObjectIndexer config)
        {
            var xSamples = new List<DataSample>();
            var ySamples = new List<DataSample>();
            if (trace.DataSamplesMap.ContainsKey(DataReference.HasSpectralWaveformA))
            {
                xSamples = trace.DataSamplesMap[DataReference.HasSpectralWaveformA].ToList();
            }
            if (trace.DataSamplesMap.ContainsKey(DataReference.HasSpectralWaveformB))
            {
                ySamples = trace.DataSamplesMap[DataReference.HasSpectralWaveformB].ToList();
            }
            // A single spectral waveform reference takes over the x list even when an A waveform
            // was also found.
            if (trace.DataSamplesMap.ContainsKey(DataReference.HasSpectralWaveform))
            {
                xSamples = trace.DataSamplesMap[DataReference.HasSpectralWaveform].ToList();
            }

            // With no primary samples there is nothing to transform, so the trace keeps its
            // previous NextSamples.
            if (!xSamples.Any())
            {
                return;
            }

            // Speed is looked up at the timestamp of the last primary sample and is attached to
            // every output line.
            var speed = FindSpeed(timeSeriesData, trace, xSamples.Last().DateTime);

            var hasTwoWaveforms = false;
            // A non-empty second waveform selects the full spectrum; a status that is not OK then
            // stops the conversion before any probe work.
            if (ySamples.IsNotNull() && ySamples.Any())
            {
                hasTwoWaveforms = true;
                if (TimeSeriesErrorAndStatusConverter.IsNotOK(timeSeriesData, trace))
                {
                    return;
                }

                ProbePair probePair;
                // True when waveform A's probe precedes. The following probe's waveform is passed
                // first and corrected using the preceding one, as the orbit corrects its X probe.
                var ySamplesIsPreceeding = GetProbeOrder(timeSeriesData, out probePair);

                // Without probe data both waveforms are transformed exactly as read.
                if (probePair.HasProbes)
                {
                    if (ySamplesIsPreceeding)
                    {
                        // swap for computing
                        AdjustWaveformValues(probePair, ySamples, xSamples);
                    }
                    else
                    {
                        AdjustWaveformValues(probePair, xSamples, ySamples);
                    }
                    // Whenever probes were found, the pair is passed to PhaseShiftPlotError for
                    // the trace's error text, including an orthogonal pair whose values
                    // AdjustWaveformValues leaves unchanged.
                    trace.AppendError(DataConverterHelpers.PhaseShiftPlotError(probePair));
                }
            }

            // The data rate is read from the first spectral waveform relationship under the path
            // Data Rate. It is converted to an int and becomes the sample rate that spaces the
            // spectrum lines.
            var dataRate = Container.Provider.ResolvePath(
                 trace.Relationships.FirstOrDefault(x => DataReference.IsSpectralWaveformReference(x.TypeId)),
                 "Data Rate",
                 "");

            trace.NextSamples = ComputeSamplesFFT(
                hasTwoWaveforms,
                speed,
                trace,
                container,
                xSamples,
                ySamples,
                System.Convert.ToInt32(dataRate),
                MaximumNumberOfLines,
                true);

            // The trailing null marks the end of this spectrum in NextSamples. The time range
            // spans the primary waveform from its first to its last sample.
            if (trace.NextSamples.IsNotNull() && trace.NextSamples.Any())
            {
                trace.NextSamples.Add(null); // serves as seperator
                trace.TimeSeriesRange = Range<DateTime>.Create(xSamples.First().DateTime, xSamples.Last().DateTime);
            }

            trace.DataSamplesMap.Clear();
        }

        /// <summary>
        /// Wraps ComputeFFT with the stored spectrum preference, the trace's state coloring and the
        /// container's x range. When no preference is stored it uses 200 lines and no window.
        /// </summary>
        protected List<DataSample> ComputeSamplesFFT(
            bool is_full_spec, 
            double speed,
            Trace trace,
            Container container,
            IList<DataSample> samples,
            IList<DataSample> secondary_samples,
            int oSampleRate, 
            int maximumNumberOfLines,
            bool computeDateTime= true)
        {
            var lines = 200;
            var window_type = WindowingType.None;

            var pref = All.AllStores[Stores.Default].All(new SpectrumPreference()).FirstOrDefault();

            if (pref != null)
            {
                // The preference may ask for more lines than allowed. The cap keeps it at
                // maximumNumberOfLines, and ComputeFFT may lower it further to what the sample
                // count supports.
                lines = (int)pref.NumberOfLines;
                lines = Math.Min(maximumNumberOfLines, lines);
                window_type = pref.WindowType;
            }

            SolidColorBrush defaultColor = null;
            // The trace brush is read inside UI.Update and kept as the fallback for a state sample
            // whose dot color is transparent.
            UI.Update(() =>
            {
                defaultColor = trace.Brush;
            });

            // The first sample that is not a phase trigger or waveform marker supplies the state
            // name and color applied to the result lines.
            var stateSample = samples.FirstOrDefault(s => !s.IsPhaseTrigger && !s.IsWaveformStart && !s.IsWaveformEnd);

            var numberOfLines = 0;
            var result = ComputeFFT(
                samples,
                secondary_samples,
                is_full_spec, 
                speed,
                trace.XScaleType.UnitId,
                oSampleRate,
                window_type,
                lines,
                computeDateTime,
                container.ScaleType.SafeSpectrumSubUnit, 
                out numberOfLines);

            // The trace records the line count ComputeFFT actually used, which can be below the
            // requested lines.
            trace.NumberOfSpectrumLines = numberOfLines;

            if (stateSample.IsNotNull())
            {
                if (stateSample.DotColor.Equals(Brushes.Transparent))
                {
                    stateSample.DotColor = defaultColor;
                }

                PolarCoordinateConverter.UpdateSamplesState(result, (SolidColorBrush)stateSample.DotColor, stateSample.State.Name);
                trace.TraceState = stateSample.State.Name;
                trace.StateColor = stateSample.DataDotColor;
            }

            // An empty result (a failed FFT or no real samples) leaves the x range as it was.
            if (result.Any())
            {
                container.MaximumX = result.Max(t => t.Frequency);
                // A full spectrum is drawn symmetric about zero: with a highest frequency of 500
                // the range becomes -500 to 500. A one-sided spectrum starts at 0.
                container.MinimumX = is_full_spec 
                    ? (-1.0) * container.MaximumX 
                    : 0;
            }

            return result;
        }

        /// <summary>
        /// Returns spectrum lines sorted by Frequency, or an empty list when no usable samples
        /// remain or the transform fails. Unsynchronized full-spectrum inputs throw instead.
        /// numberOfLines stays 0 until line sizing is reached.
        /// </summary>
        private List<DataSample> ComputeFFT(
            IList<DataSample> samples,
            IList<DataSample> secondarySamples,
            bool isFullSpectrum,
            double speed,
            Guid xUnit,
            double sampleRate,
            WindowingType windowType,
            int desiredLines,
            bool computeDateTime,
            SubUnits subUnits,
            out int numberOfLines)
        {
            numberOfLines = 0;
            // Phase triggers and waveform start and end markers are removed so that only measured
            // values enter the transform.
            samples = samples.Where(s => !s.IsPhaseTrigger && !s.IsWaveformStart && !s.IsWaveformEnd).ToList();
            if (isFullSpectrum)
            {
                secondarySamples = secondarySamples.Where(s => !s.IsPhaseTrigger && !s.IsWaveformStart && !s.IsWaveformEnd).ToList();
            }

            var resultList = new List<DataSample>();

            if (samples.IsNullOrEmpty()) return resultList;

            if (isFullSpectrum)
            {
                // Check to see if the waveforms are synchronized - helps with bad DAQ timestamping bug
                // When FSpec when through DownSampler and subsequently removed some samples and 
                // padded with some new ones, it would be nice to verify that the waveforms are still synchronized
                // We have no indication that they are and null values from one dimension of the array
                // still yield values in Exocortex computation.  To catch it early, we check the timestamps
                // of the first sample.  If they are not the same, we raise an exception as that means our data
                // has been messed with.
                var timeDelta = samples.First().DateTime - secondarySamples.First().DateTime;
                if (Math.Abs(timeDelta.TotalMilliseconds) > TimeSpan.FromMilliseconds(1).TotalMilliseconds)
                {
                    throw new ArgumentException("FFT: waveforms not synchronized");
                }
            }

            try
            {
                var n = samples.Count;

                if (!IsPowerOfTwo((ulong)samples.Count))
                {
                    // n becomes the largest power of two not above the sample count. For example,
                    // 3000 samples give n = 2048, and the remaining 952 samples are not used.
                    n = NextSmallerPowerOfTwo((ulong)samples.Count);
                }

                // With n = 2048 this allows 800 lines. Asking for 400 of them gives linesToUse 400
                // and lineFraction 0.5.
                var possibleLines = (int)(n/2.56);
                var linesToUse = Math.Min(desiredLines, possibleLines);

                numberOfLines = linesToUse;
                var lineFraction = linesToUse/(double)possibleLines;

                // The buffer shrinks to the fraction of n that the chosen lines need. In the
                // example 2048 * 0.5 gives a 1024-point transform, so lines are sampleRate / 1024
                // apart (2.5 per line at a rate of 2560), and fftCorrectionFactor is 2.
                var upScaleFactor = (int)(n*lineFraction);
                var sampleHalfRange = sampleRate/upScaleFactor;
                
                var fftComplexData = new ComplexF[upScaleFactor];
                var window = GetGenericWindow(windowType, upScaleFactor);
                var windowScale = GetFFTWindowScale(windowType);

                var fftCorrectionFactor = (1d / lineFraction);
                // With a CPM x unit, both frequency axes are multiplied by 60 further down.
                var speedIncludesConversion = xUnit == Unit.CPMId;

                var index = 0;

                if (n > samples.Count)
                {
                    Log.AtWarning("Short waveform. Missing samples. Sample count = " + samples.Count);
                }

                // Only the first upScaleFactor samples are windowed into the buffer, although the
                // loop walks up to n. The secondary waveform fills the imaginary part; a missing
                // or shorter secondary leaves it zero.
                while (index < n && index < samples.Count)
                {
                    var sample = samples[index];

                    if (index < upScaleFactor)
                    {
                        var sampleWindow = window[index];
                        fftComplexData[index].Re = (float)sample.Double * sampleWindow;
                        if ((secondarySamples != null) && (index < secondarySamples.Count))
                        {
                            fftComplexData[index].Im = (float)secondarySamples[index].Double * sampleWindow;
                        }
                        else
                        {
                            fftComplexData[index].Im = 0.0f;
                        }
                    }

                    index++;
                }

                // Any buffer slots past the copied samples are set to zero.
                for (var i = index; i < upScaleFactor; i++)
                {
                    fftComplexData[i].Re = 0;
                    fftComplexData[i].Im = 0.0f;
                }

                // A failed transform is retried once. A second failure is wrapped and caught by
                // the outer handler, which logs it and returns an empty list.
                try
                {
                    Fourier.FFT(fftComplexData, FourierDirection.Forward);
                }
                catch (Exception)
                {
                    Log.AtError("FFT Failed first time, trying again");
                    try
                    {
                        Fourier.FFT(fftComplexData, FourierDirection.Forward);    
                    }
                    catch (Exception fftException)
                    {
                        throw new InvalidOperationException("FFT failed twice", fftException);
                    }
                }

                // When computeDateTime is set, this fixed base date gives each line a distinct,
                // ordered timestamp. Line i sits i + 1 milliseconds after it, and its negative
                // twin sits the same distance before.
                var date = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Local);

                for (var i = 0; i <= linesToUse; i++)
                {
                    var amplitude = 0D;
                    var negativeAmplitude = 0D;

                    var negativeIndex = upScaleFactor - i;

                    if (i != 0 && i != linesToUse + 1)
                    {
                        // In a full spectrum, bin i holds the forward component and bin
                        // upScaleFactor - i holds the reverse one. Halving each part and applying
                        // 0.5 * 2 gives half the magnitude the single-waveform branch produces
                        // from the same bin.
                        if (isFullSpectrum)
                        {
                            // amplitude
                            var im = fftComplexData[i].Im / 2f;
                            var re = fftComplexData[i].Re / 2f;

                            var m1 = im * im;
                            var m2 = re * re;

                            // negativeAmplitude
                            var nIm = fftComplexData[negativeIndex].Im / 2f;
                            var nRe = fftComplexData[negativeIndex].Re / 2f;

                            var m1n = nIm * nIm;
                            var m2n = nRe * nRe;


                            amplitude = 0.5f * Math.Sqrt(m1 + m2) * 2 / (n / 2);
                            negativeAmplitude = 0.5f * Math.Sqrt(m1n + m2n) * 2 / (n / 2);

                        }
                        else
                        {
                            amplitude = Math.Sqrt(fftComplexData[i].Im * fftComplexData[i].Im + fftComplexData[i].Re * fftComplexData[i].Re) / (n / 2);
                            negativeAmplitude = Math.Sqrt(fftComplexData[negativeIndex].Im * fftComplexData[negativeIndex].Im + fftComplexData[negativeIndex].Re * fftComplexData[negativeIndex].Re) / (n / 2);
                        }
                    }

                    // handle odd case where we have excessive lines
                    if (linesToUse < possibleLines)
                    {
                        // Dividing by n / 2 instead of by half the shortened buffer length leaves
                        // the result too small by lineFraction. Multiplying by 1 / lineFraction (2
                        // in the 400-of-800 example) restores it.
                        amplitude *= fftCorrectionFactor;
                        negativeAmplitude *= fftCorrectionFactor;
                    }

                    // start with index 1 and multiply amplitude by 2
                    if (i != 0) amplitude *= 2;
                    // Positive lines after 0 and every negative line are doubled, and both are
                    // multiplied by the window's scale.
                    negativeAmplitude *= 2 * windowScale;
                    amplitude *= windowScale;

                    var xPoint = i * sampleHalfRange;
                    var negativeXPoint = -1 * i * sampleHalfRange;

                    if (speedIncludesConversion)
                    {
                        xPoint *= 60;
                        negativeXPoint *= 60;
                    }

                    if (computeDateTime)
                    {
                        resultList.Add(new DataSample(date.Add(new TimeSpan(10000 * (i + 1))), amplitude)
                        {
                            Frequency = xPoint,
                            Speed = speed,
                            Status = (uint)DataStatus.Valid
                        });
                        if (isFullSpectrum && i != 0)
                        {
                            resultList.Add(new DataSample(date.Subtract(new TimeSpan(10000 * (i + 1))), negativeAmplitude)
                            {
                                Frequency = negativeXPoint,
                                Speed = speed,
                                Status = (uint)DataStatus.Valid
                            });
                        }
                    }
                    else
                    {
                        // Without computeDateTime every line takes the first sample's time, as
                        // Process requests.
                        resultList.Add(new DataSample(samples.First().DateTime, amplitude)
                        {
                            Frequency = xPoint,
                            Speed = speed,
                            Status = (uint)DataStatus.Valid
                        });
                        if (isFullSpectrum && i != 0)
                        {
                            resultList.Add(new DataSample(samples.First().DateTime, negativeAmplitude)
                            {
                                Frequency = negativeXPoint,
                                Speed = speed,
                                Status = (uint)DataStatus.Valid
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to run FFT, clearing samples");
                resultList = new List<DataSample>();
            }

            // Sub units rescale the finished amplitudes: Peak halves each value, and RMS halves it
            // and then multiplies by 0.707. Any other sub unit leaves the values unchanged.
            if (subUnits == SubUnits.Peak)
            {
                foreach (var ds in resultList)
                {
                    ds.Double = ds.Double / 2f;
                }
            }
            else if (subUnits == SubUnits.RMS)
            {
                foreach (var ds in resultList)
                {
                    ds.Double = (ds.Double / 2f) * .707;
                }
            }

            // Sorting by Frequency puts the negative half of a full spectrum first, from most
            // negative up to the positive lines.
            return resultList.OrderBy(s => s.Frequency).ToList();
        }

        /// <summary>
        /// Returns 0 when the trace has no relationships or no matching speed sample is found.
        /// Otherwise it returns the DataValue that FindSample gives from the compressed speed
        /// trend.
        /// </summary>
        protected double FindSpeed(IList<TimeSeriesData> timeSeriesData, Trace trace, DateTime time)
        {
            var speed = 0.0;

            if (trace.Relationships == null)
            {
                return speed;
            }

            var speedValues = DataConverterHelpers.FindSpeed(trace, timeSeriesData);
            if (speedValues != null)
            {
                var ft = new Normevex.Core.DataTranslator.MediaFileTimeIdAdapter();

                var fastTrends = new Normevex.Core.DataTranslator.FastTrendList(new List<IFastTrend>
                {
                    FastTrendData.Create(Guid.Empty, speedValues)
                });

                // The speed values are wrapped as one fast trend with an empty id and compressed
                // before the lookup.
                var compressed = new Normevex.Core.DataTranslator.FastTrendList(fastTrends.Compress(ft));

                var speedSample = compressed.FindSample(time, 3600);

                if (speedSample.IsNotNull())
                {
                    speed = speedSample.DataValue;
                }
            }

            return speed;
        }

        private bool IsPowerOfTwo(ulong x)
        {
            // Clearing the lowest set bit leaves 0 only for powers of two (and for 0 itself), so
            // 2048 passes and 3000 does not.
            return (x & (x - 1)) == 0;
        }

        private int NextSmallerPowerOfTwo(ulong n)
        {
            // The floor of the base-2 logarithm picks the power below: 3000 gives 11, so the
            // result is 2048.
            var power = Math.Floor(Math.Log(n, 2));
            return (int)Math.Pow(2, power);
        }

        /// <summary>
        /// Builds the window as a sum of cosine terms, where coefficient k multiplies cos(2πki /
        /// (windowSize - 1)). A Hanning window therefore runs from 0 at both ends to 1 in the
        /// middle, and None gives all ones.
        /// </summary>
        public float[] GetGenericWindow(WindowingType windowType, int windowSize)
        {
            var window = new float[windowSize];
            var coefficients = new List<double>();
            
            switch (windowType)
            {
                case WindowingType.Hanning:
                    coefficients.Add(0.5);
                    coefficients.Add(-0.5);
                    break;
                case WindowingType.Hamming:
                    coefficients.Add(.54);
                    coefficients.Add(-.46);
                    break;
                case WindowingType.BlackmanHarris:
                    coefficients.Add(.42659);
                    coefficients.Add(-.49656);
                    coefficients.Add(.076849);
                    break;
                case WindowingType.None:
                default:
                    coefficients.Add(1);
                    break;
            }

            for (var i = 0; i < windowSize; i++)
            {
                var n = 0;
                foreach (var coefficient in coefficients)
                {
                    var c = coefficient;
                    window[i] += (float)(c * Math.Cos((n * Math.PI * i) / (windowSize - 1)));
                    n += 2;
                }
            }

            return window;
        }
        
        /// <summary>
        /// Each scale is the reciprocal of the window's first coefficient, the window's average
        /// gain. A Hanning window's 0.5 gives 2, which undoes the amplitude lost to windowing.
        /// </summary>
        private double GetFFTWindowScale(WindowingType windowType)
        {
            var windowScale = 1.0;
            
            switch (windowType)
            {
                case WindowingType.Hanning:
                    windowScale = 2;
                    break;
                case WindowingType.Hamming:
                    windowScale = 1 / .54;
                    break;
                case WindowingType.BlackmanHarris:
                    windowScale = 1 / .42659;
                    break;
                default:
                    windowScale = 1;
                    break;
            }
            return windowScale;
        }

        /// <summary>
        /// Looks up the A and B series, finds each one's parent probe and reads its Orientation and
        /// Direction attributes at server time. If the provider or either series is missing, it
        /// returns false with a pair built from two nulls.
        /// </summary>
        private bool GetProbeOrder(IList<TimeSeriesData> timeSeriesData, out ProbePair probePair)
        {
            var provider = Container.Provider as IProvider;

            var xSeries = DataConverterHelpers.GetSpecificSeries(timeSeriesData, DataReference.HasSpectralWaveformA);
            var ySeries = DataConverterHelpers.GetSpecificSeries(timeSeriesData, DataReference.HasSpectralWaveformB);

            if (provider.IsNull() || xSeries.IsNull() || ySeries.IsNull())
            {
                probePair = new ProbePair(null, null);
                return false;
            }

            var xProbeId = provider.GetParent(Normevex.Core.Model.Guid<Normevex.Core.Interfaces.IAsset>.FromRaw(xSeries.Id));
            var yProbeId = provider.GetParent(Normevex.Core.Model.Guid<Normevex.Core.Interfaces.IAsset>.FromRaw(ySeries.Id));

            var attributes = (IAttributeProvider)provider;

            var xAngle = (float)attributes.GetAttributeValue(xProbeId, "Orientation", provider.GetServerTime(), null, false, null);
            var xDirection = (OrientationDirection)attributes.GetAttributeValue(xProbeId, "Direction", provider.GetServerTime(), null, false, null);

            var yAngle = (float)attributes.GetAttributeValue(yProbeId, "Orientation", provider.GetServerTime(), null, false, null);
            var yDirection = (OrientationDirection)attributes.GetAttributeValue(yProbeId, "Direction", provider.GetServerTime(), null, false, null);

            return GetProbeOrder(out probePair, xAngle, xDirection, yAngle, yDirection);
        }

        /// <summary>
        /// The pair is built with B's probe given first. The result is true only when A's angle and
        /// direction both match the pair's Preceding probe.
        /// </summary>
        private static bool GetProbeOrder(out ProbePair probePair,
            double angleA, OrientationDirection directionA,
            double angleB, OrientationDirection directionB)
        {
            var xProbe = new Probe{Angle = angleA, Direction = directionA};
            var yProbe = new Probe{Angle = angleB, Direction = directionB};
            probePair = ProbePair.FromProbes(yProbe, xProbe);
            return xProbe.Angle == probePair.Preceding.Angle && xProbe.Direction == probePair.Preceding.Direction;
        }

        /// <summary>
        /// Rewrites each value of the first list through AdjustXValueToOrthogonalValue, using the
        /// matching value of the second and the angle between the probes in radians. Only indexes
        /// present in both lists change.
        /// </summary>
        private void AdjustWaveformValues(
            ProbePair probePair,
            List<DataSample> xSamples,
            List<DataSample> ySamples)
        {
            // Orthogonal pairs need no correction, so both lists stay unchanged.
            if (probePair.IsOrthogonal)
            {
                return;
            }

            var radians = probePair.AngleBetween.ToRadians();
            for (var i = 0; i < ySamples.Count && i < xSamples.Count; i++)
            {
                xSamples[i].Double = DataConverterHelpers.AdjustXValueToOrthogonalValue(radians, xSamples[i].Double, ySamples[i].Double);
            }
        }

        /// <summary>
        /// Transforms raw waveform data without a trace. An empty waveform list gives an empty
        /// result; otherwise a fixed speed of 3600 and the primary waveform's DataRate are passed
        /// to ComputeFFT.
        /// </summary>
        public IList<DataSample> Process(
            List<WaveformData> waveform,
            List<Tuple<float, OrientationDirection>> info,
            int lines,
            WindowingType windowingType,
            SubUnits subUnits,
            Guid xUnit)
        {
            if (waveform.Count == 0)
            {
                return new List<DataSample>();
            }

            var xSamples = waveform.First();
            WaveformData ySamples = null;

            // Probe order is applied only when there are exactly two waveforms and two orientation
            // entries, and the pair then gives a full spectrum. Otherwise the first waveform is
            // transformed alone.
            if (info.Count == 2 && waveform.Count == 2)
            {
                ProbePair probePair;
            
               var swapped = GetProbeOrder(
                    out probePair,
                    info[0].Item1,
                    info[0].Item2,
                    info[1].Item1,
                    info[1].Item2);

                // A true result keeps the first waveform as primary and the second as secondary;
                // false swaps them.
                if (swapped)
                {
                    ySamples = waveform.Last();
                }
                else
                {
                    xSamples = waveform.Last();
                    ySamples = waveform.First();
                }
            }

            int numberOfLines;

            // The secondary list stays empty and the full spectrum flag stays false unless a pair
            // was assigned above.
            return ComputeFFT(
                xSamples.ToNormevexValues().Select(m => m.ToDataSample()).ToList(),
                ySamples == null ? new List<DataSample>() : ySamples.ToNormevexValues().Select(m => m.ToDataSample()).ToList(),
                ySamples != null,
                3600,
                xUnit,
                xSamples.DataRate,
                windowingType,
                lines,
                false,
                subUnits,
                out numberOfLines);
        }
        #endregion
    }
}
