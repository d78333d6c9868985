using Exocortex.DSP;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Setpoint.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using Guid = System.Guid;

namespace Normevex.CoreDisplay.DataConverters
{
	public class FastFourierCalculator
	{
		/// <summary>
		/// This method is for computing waveform FFT for 3X/4X  Core.Waveform
		/// </summary>
		/// <returns>A list of your datasamples that are converted to the spectrum index.</returns>
		/// <param name="samples">Samples.</param>
		/// <param name="secondarySamples">Optional. Secondary samples.</param>
		/// <param name="isFullSpectrum">If set to <c>true</c>, return double sided full spectrum. False return positive spectrum.</param>
		/// <param name="speed">Speed.</param>
		/// <param name="xUnit">X unit.</param>
		/// <param name="sampleRate">Sample rate.</param>
		/// <param name="windowType">Window type.</param>
		/// <param name="desiredLines">Desired lines.</param>
		/// <param name="computeDateTime">If set to <c>false</c>, datetime is ignored, and instead the original samples date time is returned</param>
		public List<DataSample> ComputeFFT(IList<DataSample> samples, IList<DataSample> secondarySamples, bool isFullSpectrum, double speed, Guid xUnit, double sampleRate, WindowingType windowType, int desiredLines, bool computeDateTime, SubUnits subUnits, out int numberOfLines)
		{
			// Stays 0 when the method returns early for empty input or throws on unsynchronised
			// waveforms.
			numberOfLines = 0; //No lines until further notice
			//Important to know that normevex.coreflight doesn't ensure that the values we append
			//to waveforms are the actual samples. We can't know what was before and after a waveform
			//so the fake PHASE_TRIGGER/start/end samples need to be removed in order to make sure
			//we don't use them for any calculations	
			samples = samples.Where(s => !s.IsWaveformStart && !s.IsWaveformEnd && !s.IsPhaseTrigger).ToList();
			// Secondary samples are filtered only for full spectrum; otherwise they are used as
			// given and may be null.
			secondarySamples = isFullSpectrum
				? secondarySamples.Where(s => !s.IsWaveformStart && !s.IsWaveformEnd && !s.IsPhaseTrigger).ToList()
				: secondarySamples;

			var finalSamples = new List<DataSample>();

			//make sure we have some data
			if (samples.IsNullOrEmpty())
				return finalSamples;

			//full spectrum works with 2 waveform samples
			if (isFullSpectrum)
			{
				// Full spectrum pairs samples by index, so both waveforms must start within 1 ms
				// of each other; an empty secondary list throws here, outside the catch below.
				var waveformOffset = Math.Abs((samples.First().DateTime - secondarySamples.First().DateTime).TotalMilliseconds);

				if (waveformOffset > TimeSpan.FromMilliseconds(1).TotalMilliseconds) 
					throw new ArgumentException("FFT: waveforms not synchronized");
			}

			try
			{
				//Number of Samples
				var length = samples.Count;
				if (!IsPowerOfTwo(samples.Count))
				{
					// Truncates to the power of two below, e.g. 3000 samples gives 2048.
					length = NextSmallerPowerOfTwo(samples.Count);
				}

				// Sample frequency = Number of Samples / 2.56 seconds
				var originalLength = (int) (length / 2.56);

				//How many Lines ?
				var linesCount = Math.Min(desiredLines, originalLength);
				numberOfLines = linesCount; //Expose lines to the host method for updating entire calculations if necessary.
				// With 2048 samples and 400 desired lines the factor is 0.5, the FFT length 1024
				// and the step sampleRate / 1024.
				var downSampleFactor = (double) linesCount / originalLength;
				var fftLength = (int) (length * downSampleFactor);
				var frequencyStep = sampleRate / fftLength;

				var complexSignal = new ComplexF[fftLength];
				var genericWindow = GetGenericWindow(windowType, fftLength);
				var windowCorrectionFactor = GetWindowCorrectionFactor(windowType);
				var integrationFactor = 1 / downSampleFactor;

				var waveFormIsInCPM = xUnit == Unit.CPMId;


				int i;
				// Never true, since length is at most samples.Count after truncation.
				if (length > samples.Count)
					Log.AtWarning("Short waveform. Missing samples. Sample count = " + samples.Count);

				//populate the complex signal arrays making sure to apply the specified windowing
				for (i = 0; (i < length) && (i < samples.Count); i++)
				{
					var sample = samples[i];

					// When lines are reduced only the first fftLength samples are transformed; the
					// rest are discarded.
					if (i >= fftLength)
						break;

					var windowFactor = genericWindow[i];

					complexSignal[i].Re = (float) sample.Double * windowFactor;
					if (secondarySamples != null && i < secondarySamples.Count)
						complexSignal[i].Im = (float) secondarySamples[i].Double * windowFactor;
					else
						complexSignal[i].Im = 0;
				}
				//fill the remaining array with 0s to produce a higher resolution graph
				for (; i < fftLength; i++)
				{
					complexSignal[i].Re = 0;
					complexSignal[i].Im = 0;
				}
				
				try
				{
					// The transform works in place; on a second failure the error reaches the
					// outer catch and the result becomes an empty list.
					Fourier.FFT(complexSignal, FourierDirection.Forward);
				}
				catch (Exception)
				{
					Log.AtError("FFT Failed first time, trying again");
					try
					{
						Fourier.FFT(complexSignal, FourierDirection.Forward);
					}
					catch (Exception ex)
					{
						throw new InvalidOperationException("FFT failed twice", ex);
					}
				}

				//calculate the amplitudes
				for (var bin = 0; bin <= linesCount; bin++)
				{
					var amp = 0.0;
					var negativeAmplitude = 0.0;
					var negativeFrequencyBin = fftLength - bin; //total frequency bins - bin. To get positive portion. Do a reverse.

					// bin never reaches linesCount + 1, so only bin 0 is excluded and its
					// amplitudes stay 0.
					if (bin != 0 && bin != (linesCount + 1)) //exclude bins 0 & N/2+1 which represent F=0 AND F= N/2 (-fmax and fmax) - all ready computed
					{
						if (isFullSpectrum)
						{
							//since we're seeing a full spectrum then we need to use both low and high frequencies for each bin
							var positiveComponent = complexSignal[bin];
							var negativeComponent = complexSignal[negativeFrequencyBin];

							//Calculate amplitude and energy
							// amp = 0.5 * sqrt(2 ^ 2 + 2 ^ 2) * integration factor / (N/2)); 
							//integration factor multiple same as multiplying amp by 2
							var imaginary = positiveComponent.Im / 2;
							var imaginarySquare = imaginary * imaginary;
							var real = positiveComponent.Re / 2;
							var realSquared = real * real;
							// Halving Re and Im then multiplying by 0.5 and 2 leaves half the
							// magnitude; the divisor uses length, not fftLength.
							amp = (0.5 * Math.Sqrt(imaginarySquare + realSquared) * 2.0) / (length / 2);

							imaginary = negativeComponent.Im / 2;
							imaginarySquare = imaginary * imaginary;
							real = negativeComponent.Re / 2;
							realSquared = real * real;
							negativeAmplitude = (0.5 * Math.Sqrt(imaginarySquare + realSquared) * 2.0) / (length / 2);
						}
						else
						{
							amp = Math.Sqrt(complexSignal[bin].Im * complexSignal[bin].Im + complexSignal[bin].Re * complexSignal[bin].Re) / (length / 2);
							// negativeAmplitude is computed here but only added to the output in full spectrum.
							negativeAmplitude = Math.Sqrt(complexSignal[negativeFrequencyBin].Im * complexSignal[negativeFrequencyBin].Im + complexSignal[negativeFrequencyBin].Re * complexSignal[negativeFrequencyBin].Re) / (length / 2);
						}
					}

					//integration factor for autopower, not for anything else
					if (linesCount < originalLength)
					{
						amp *= integrationFactor;
						negativeAmplitude *= integrationFactor;
					}

					if (bin != 0)
						amp *= 2; //Angular frequency.	

					// Bin 0 keeps its single factor; other positive bins get 2 * correction; negativeAmplitude
					// always gets 2 * correction.
					negativeAmplitude *= (2 * windowCorrectionFactor);

					amp *= windowCorrectionFactor;

					var frequency = bin * frequencyStep;
					var negativeFrequency = -1 * bin * frequencyStep;

					if (waveFormIsInCPM)
					{
						// Hertz to cycles per minute.
						frequency *= 60;
						negativeFrequency *= 60;
					}

					if (computeDateTime)
					{
						// Synthetic timestamps only keep samples unique and ordered: positive bins
						// 1 ms apart after this date, negative bins before it.
						var arbitraryDate = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Local);
						finalSamples.Add(new DataSample(arbitraryDate.Add(new TimeSpan(TimeSpan.TicksPerMillisecond * (bin + 1))), amp) {Frequency = frequency, Speed = speed, Status = (int) DataSources.WaveformSampleStatus.IsNotTriggered});
						if (isFullSpectrum && bin != 0)
						{
							finalSamples.Add(new DataSample(arbitraryDate.Subtract(new TimeSpan(TimeSpan.TicksPerMillisecond * (bin + 1))), negativeAmplitude) { Frequency = negativeFrequency, Speed = speed, Status = (int)DataSources.WaveformSampleStatus.IsNotTriggered });
						}
					}
					else
					{
						finalSamples.Add(new DataSample(samples.First().DateTime, amp) { Frequency = frequency, Speed = speed, Status = (int)DataSources.WaveformSampleStatus.IsNotTriggered });
						if (isFullSpectrum && bin != 0)
						{
							finalSamples.Add(new DataSample(samples.First().DateTime, negativeAmplitude) { Frequency = negativeFrequency, Speed = speed, Status = (int)DataSources.WaveformSampleStatus.IsNotTriggered });
						}
					}
				}
			}
			catch (Exception ex)
			{
				ex.Log("Failed to run FFT, clearing samples");
				finalSamples = new List<DataSample>();
			}

			//do peak convertion if needed
			if (subUnits == SubUnits.Peak)
			{
				foreach (var sample in finalSamples)
				{
					// Output is peak to peak until here; halving gives zero to peak, and dividing
					// by √2 as well gives RMS.
					sample.Double = sample.Double / 2.0;
				}
			}
			else if (subUnits == SubUnits.RMS)
			{
				foreach (var sample in finalSamples)
				{
					sample.Double = sample.Double / 2.0 / Math.Sqrt(2);
				}
			}

			// Sorting by frequency puts negative bins first in full spectrum.
			return finalSamples.OrderBy(s => s.Frequency).ToList();
		}

		public static bool IsPowerOfTwo(int x)
		{
			// Also returns true for 0.
			return (x & (x - 1)) == 0;
		}

		public static int NextSmallerPowerOfTwo(int n)
		{
			return n.RoundDownToPowerOf2();
		}

		private static float[] GetGenericWindow(WindowingType windowType, int windowSize)
		{
			var window = new float[windowSize];
			double[] multipliers;

			switch (windowType)
			{
				case WindowingType.Hanning:
					multipliers = new[] {0.5, -0.5};
					break;
				case WindowingType.Hamming:
					multipliers = new[] {0.54, -0.46};
					break;
				case WindowingType.BlackmanHarris:
					multipliers = new[] {0.42659, -0.49656, 0.076849};
					break;
				case WindowingType.None:
					multipliers = new[] {1d};
					break;
				default:
					multipliers = new[] {1d};
					break;
			}

			for (var i = 0; i < windowSize; i++)
			{
				var j = 0;
				for (var k = 0; k < multipliers.Length; k++)
				{
					// Cosine terms at multiples of 2π·i/(N−1); a window size of 1 divides by zero.
					window[i] += (float) (multipliers[k] * Math.Cos(j * Math.PI * i / (windowSize - 1)));
					j += 2;
				}
			}

			return window;
		}

		private static double GetAmplitudeCorrectionFactor(WindowingType windowType)
		{
			// Factors that bring a windowed amplitude back to its unwindowed level; unknown types
			// get 1.
			return windowType switch
			{
				WindowingType.Hanning => 2,
				WindowingType.Hamming => 1.8518518518518516,
				WindowingType.BlackmanHarris => 2.344171218265782,
				_ => 1
			};
		}

		/// <summary>
		/// Overridden so derived calculators can correct for energy rather than amplitude.
		/// </summary>
		protected virtual double GetWindowCorrectionFactor(WindowingType windowType)
		{
			return GetAmplitudeCorrectionFactor(windowType);
		}
	}
}
