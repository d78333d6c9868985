/*
 * Immutable amplitude-and-phase value, with the phase in degrees as the debugger display shows,
 * built from data samples and added or subtracted by converting to a WPF Vector and back through
 * ToPolar.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.DataConverters
{
    [DebuggerDisplay("{Amplitude} ∠ {Phase}°")]
    public readonly struct PolarVector : IEquatable<PolarVector>
    {
        public readonly double Amplitude;
        public readonly double Phase;

        public PolarVector(double amplitude, double phase)
        {
            Phase = phase;
            Amplitude = amplitude;
        }

        /// <summary>
        /// Exact double.Equals on both fields, so NaN equals NaN but values that differ only by
        /// rounding are unequal.
        /// </summary>
        public bool Equals(PolarVector other) => Amplitude.Equals(other.Amplitude) && Phase.Equals(other.Phase);
        public override bool Equals(object obj)
        {
            if (obj is PolarVector polar)
            {
                return Equals(polar);
            }
            return false;
        }
        /// <summary>
        /// The 397 multiplier means swapping amplitude and phase usually changes the hash.
        /// </summary>
        public override int GetHashCode() => (Amplitude.GetHashCode() * 397) ^ Phase.GetHashCode();

        public Vector ToCartesian()
        {
            // For example, 2 ∠ 90° gives π/2 radians and a vector of about (0, 2).
            double radians = Phase.ToRadians();
            return new Vector(Amplitude * Math.Cos(radians), Amplitude * Math.Sin(radians));
        }

        /// <summary>
        /// Amplitude comes from Double and phase from Y, and the raw variant below uses the raw
        /// fields.
        /// </summary>
        public static PolarVector FromDataSample(DataSample sample)
        {
            return new PolarVector(sample.Double, sample.Y);
        }

        public static PolarVector FromRawDataSample(DataSample sample)
        {
            return new PolarVector(sample.RawDouble, sample.RawY);
        }

        public static bool operator ==(PolarVector left, PolarVector right) => left.Equals(right);
        public static bool operator !=(PolarVector left, PolarVector right) => !left.Equals(right);

        /// <summary>
        /// Adds the Cartesian components rather than the amplitudes and phases, so 1∠0 plus 1∠90
        /// sums to the vector (1, 1).
        /// </summary>
        public static PolarVector operator +(PolarVector a, PolarVector b) => (a.ToCartesian() + b.ToCartesian()).ToPolar();
        public static PolarVector operator -(PolarVector a, PolarVector b) => (a.ToCartesian() - b.ToCartesian()).ToPolar();
    }
}
