/*
 * Runs the inherited ComputeFFT unchanged but swaps the window amplitude correction for an energy
 * correction factor; None and unlisted windows still use 1.
 */
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.DataConverters
{
	public class SpectralBandFastFourierCalculator : FastFourierCalculator
	{
		public const double EnergyCorrectionFactorHanning = 1.63339201211948;

		protected override double GetWindowCorrectionFactor(WindowingType windowType)
		{
			return GetEnergyCorrectionFactor(windowType);
		}

		private double GetEnergyCorrectionFactor(WindowingType windowType)
		{
			return windowType switch
			{
				WindowingType.Hanning => EnergyCorrectionFactorHanning,
				WindowingType.Hamming => 1.5866838775363800,
				WindowingType.BlackmanHarris => 1.8016472511174600,
				_ => 1
			};
		}
	}
}
