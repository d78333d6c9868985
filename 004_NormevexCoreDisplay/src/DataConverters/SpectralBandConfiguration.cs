using System;
using Setpoint.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// Configuration per Spectral Band. Configuration consists of FrequencyRange, units and number of lines.
    /// </summary>
    public class SpectralBandConfiguration
    {
        /// <summary>
        /// Validates the range before any field is set, so a failed check leaves no half-built
        /// instance. Units must be non-null, since GetFrequencyRange and RequiresUnitConversion
        /// read their Id without a null check.
        /// </summary>
        public SpectralBandConfiguration(string name, Guid<SpectralBandConfiguration> id, Interval rawFrequencyRange, NumberOfLines numberOfLines,
            bool isIntegrated, Unit frequencyUnit, Unit waveformUnit, Unit spectralBandUnit, SubUnits subUnit)
        {
            // Throws ArgumentException when the range is not valid or starts below zero. A range
            // starting exactly at zero passes.
            PreconditionExtensions.Throws<ArgumentException>(
                PreconditionExtensions.Not(rawFrequencyRange.IsValid && !CoreExtensions.IsNegative(rawFrequencyRange.Start)),
                $"Trying to configure spectral band '{name}' with invalid frequency range {rawFrequencyRange}"
            );

            Name = name;
            Id = id;
            RawFrequencyRange = rawFrequencyRange;
            NumberOfLines = numberOfLines;
            IsIntegrated = isIntegrated;
            // Each unit throws ArgumentNullException on null. The checks run in order, so the
            // first null unit is the one reported.
            FrequencyUnit = frequencyUnit ?? throw new ArgumentNullException(nameof(frequencyUnit), "Frequency unit must not be null");
            WaveformUnit = waveformUnit ?? throw new ArgumentNullException(nameof(waveformUnit), "Waveform unit must not be null");
            SpectralBandUnit = spectralBandUnit ?? throw new ArgumentNullException(nameof(spectralBandUnit), "Spectral band unit must not be null");
            SubUnit = subUnit;            
        }

        /// <summary>
        /// Name given to this spectral band
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Unique identifier for this spectral band. Used to find this spectral band configuration when
        /// syncing stuff to OSI PI.
        /// </summary>
        public Guid<SpectralBandConfiguration> Id { get; }

        /// <summary>
        /// Frequency range as per configuration. Interpretation depends on 
        /// <see cref="FrequencyUnit"/>.
        /// </summary>
        /// <seealso cref="GetFrequencyRange(double)"/>
        public Interval RawFrequencyRange { get; }

        /// <summary>
        /// If true, the line data need to be integrated before
        /// it is further processed.
        /// </summary>
        public bool IsIntegrated { get; }

        /// <summary>
        /// Unit in which <see cref="RawFrequencyRange"/> is specified.
        /// </summary>
        public Unit FrequencyUnit { get; }

        /// <summary>
        /// Unit in which the waveform is being measured.
        /// </summary>
        public Unit WaveformUnit { get; }

        /// <summary>
        /// Unit which the band in this should have. Example: given a velocity measurement, the frequency band
        /// might be specified in HZ, but the band value you like to chart might be velocity in mm/s. In this
        /// case, <see cref="FrequencyUnit"/> is Hz and  <see cref="SpectralBandUnit"/> is mm/s.
        /// 
        /// Data are being converted if <see cref="WaveformUnit"/> != <see cref="SpectralBandUnit"/>.
        /// </summary>
        public Unit SpectralBandUnit { get; }

        /// <summary>
        /// Unit for one of the Accel spectra types. When doing FFT or PSpec calculations, this is what the unit rolls up to
        /// </summary>
        public SubUnits SubUnit { get; }

        /// <summary>
        /// Number of lines in the spectrum data
        /// </summary>
        public NumberOfLines NumberOfLines { get; }

        /// <summary>
        /// Returns the frequency range for this spectral band for the given speed. If the frequency
        /// range doesn't need conversion, will return <see cref="RawFrequencyRange"/>.
        /// </summary>
        public Interval GetFrequencyRange(double speedInCpm)
        {
            var frequencyRange = RawFrequencyRange;
            // Hz ranges come back unchanged.
            if (FrequencyUnit.Id == Unit.HertzId)
            {
                return frequencyRange;
            }

            // Orders are multiples of the speed in CPM, so order times speed over 60 gives Hz.
            // Example: orders 1 to 2 at 3000 CPM become 50 to 100 Hz.
            if (FrequencyUnit.Id == Unit.OrdersId)
            {
                return frequencyRange.ScaleBy(speedInCpm / 60.0);
            }

            // CPM is cycles per minute, so dividing by 60 gives Hz. Example: 600 to 6000 CPM
            // becomes 10 to 100 Hz.
            if (FrequencyUnit.Id == Unit.CPMId)
            {
                return frequencyRange.ScaleBy(1.0 / 60.0);
            }

            // Any unit other than Hz, orders or CPM fails only here, at call time, not in the
            // constructor.
            throw new InvalidOperationException(
                $"Cannot determine frequency range for bandpass '{Name}' (Id {Id}) because " +
                $"the selected frequency unit '{FrequencyUnit}' (Id {FrequencyUnit.Id}) is unknown.");
        }

        /// <summary>
        /// Gets a value indicating whether converting data to this frequency range requires
        /// unit conversion. Use this in all methods passed as arguments to 
        /// <see cref="SpectralBandConfigurationDataConverterManager.AddConversion"/>.
        /// </summary>
        public bool RequiresUnitConversion => SpectralBandUnit.Id != WaveformUnit.Id;
    }
}
