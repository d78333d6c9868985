/*
 * Rescales spectrum sample values in place and returns nothing. IntegrateSamplesRaw divides each
 * line by its angular frequency. ConvertSamples multiplies by the ratio of the source unit's gain
 * to the gain of the integrated form of a target unit, which it looks up in the global unit store.
 * Both skip waveform start and end markers and change the caller's samples directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Unit = Normevex.Core.Domain.Unit;

namespace Normevex.CoreDisplay.DataConverters
{
	public class FastFourierIntegrator
	{
		public double WindowingFrequency { get; protected set; }

		private static readonly IList<Guid<Unit>> SupportedFrequencyUnits = new List<Guid<Unit>> {Unit.HertzId, Unit.CPMId, Unit.OrdersId};

		/// <summary>
		/// Divides each spectral line by its angular frequency (Hz, CPM, or orders of the line's
		/// speed in RPM). Zero-frequency lines and waveform markers are left unchanged; lines at a
		/// negative frequency, or orders at or below 1/8, become zero.
		/// </summary>
		public void IntegrateSamplesRaw(IList<DataSample> samples, Unit frequencyUnit)
		{
			if (!SupportedFrequencyUnits.Contains((Guid<Unit>)frequencyUnit.Id))
				throw new ArgumentException("Cannot integrate a spectrum over unit '{0}'".FormatWith(frequencyUnit));

			// Lines at zero frequency are skipped, so their value is never divided by zero.
			foreach (var sample in samples.Where(s => s.Frequency != 0 && !s.IsWaveformEnd && !s.IsWaveformStart))
			{
				// Hertz is used as is: 10 Hz gives about 62.83. CPM is divided by 60. Orders are
				// scaled by speed/60, so order 2 at 1800 RPM gives 2·2π·30 ≈ 377.
				var frequency = sample.Frequency * 2 * Math.PI;
				if (frequencyUnit.Id == Unit.CPMId)
					frequency /= 60;
				else if (frequencyUnit.Id == Unit.OrdersId)
					frequency = sample.Frequency <= .125 ? 0 : frequency * sample.Speed / 60;

				// A zero or negative frequency yields zero instead of an infinite or sign-flipped
				// value.
				sample.Double = frequency > 0 ? sample.Double / frequency : 0;
			}
		}

		public void ConvertSamples(IList<DataSample> samples, Unit samplesUnit, Unit integratedUnit)
		{
			float desiredGain = GetIntegratedUnit(integratedUnit).Gain;
			float sampleGain = samplesUnit.Gain;

			// Example: a sample gain of 1 and an integrated gain of 0.5 give a multiplier of 2. A
			// zero integrated gain leaves values unchanged.
			float integrationGain = desiredGain != 0 ? sampleGain / desiredGain : 1.0F;

			samples
				.Where(s => !s.IsWaveformEnd && !s.IsWaveformStart)
				.Each(s => s.Double *= integrationGain);
		}

		/// <summary>
		/// Only four units have an integrated counterpart; any other unit throws ArgumentException.
		/// </summary>
		private static Unit GetIntegratedUnit(Unit nonIntegratedUnit)
		{
			Guid<Unit> targetUnit;

			if (nonIntegratedUnit.Id == Unit.MilId)
				targetUnit = Unit.MilIntegratedId;
			else if (nonIntegratedUnit.Id == Unit.InchPerSecondId)
				targetUnit = Unit.InchPerSecondIntegratedId;
			else if (nonIntegratedUnit.Id == Unit.MilliMeterPerSecondId)
				targetUnit = Unit.MilliMeterPerSecondIntegratedId;
			else if (nonIntegratedUnit.Id == Unit.MicrometerId)
				targetUnit = Unit.MicrometerIntegratedId;
			else
				throw new ArgumentException("Did not found integrated unit for unit with id '{0}'".FormatWith(nonIntegratedUnit));

			return All.AllStores[Stores.Units].Single(targetUnit);
		}
	}
}
