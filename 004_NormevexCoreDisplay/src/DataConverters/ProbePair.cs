/*
 * Holds two probes ordered by their clockwise angles and derives how they relate geometrically.
 * FromConfig builds each probe from a time series and its configuration, stamps its data range and
 * a zero-length time range at the series' dynamic timestamp, and hands both to FromProbes.
 * FromProbes decides which probe precedes the other going clockwise, including across the 0/360
 * wrap. The pair then tells whether the probes sit about 90 degrees apart, corrects the X of a
 * vector when they do not, and exposes both zero references as one vector.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System;
using Normevex.Client.CMS.DataConverters;
using System.Windows;

namespace Normevex.CoreDisplay.DataConverters
{
    public class ProbePair
    {
        public const double RightAngle = 90;
        /// <summary>
        /// Degrees a pair may deviate from RightAngle and still count as approximately orthogonal;
        /// IsOrthogonal uses zero tolerance instead.
        /// </summary>
        public const double OrthogonalTolerance = 10;

        public readonly Probe Preceeding;
        public readonly Probe Following;

        public ProbePair(Probe preceeding, Probe following)
        {
            Preceeding = preceeding;
            Following = following;
        }

        /// <summary>
        /// FromConfig and FromProbes return a pair of two nulls for missing input;
        /// ProbesAreOrthogonal and ZeroReference check this before touching the probes.
        /// </summary>
        public bool HasProbes { get { return Preceeding != null && Following != null; } }
        public bool HasData { get { return HasProbes && Preceeding.HasData && Following.HasData; } }

        public bool IsApproximatelyOrthogonal { get { return ProbesAreOrthogonal(OrthogonalTolerance); } }
        public bool IsOrthogonal { get { return ProbesAreOrthogonal(0); } }

        private bool ProbesAreOrthogonal(double tolerance)
        {
            if (!HasProbes) return false;
            return Math.Abs(AngleBetween - RightAngle) <= tolerance;
        }

        /// <summary>
        /// Smallest angle between the probes on the circle, between 0 and 180: for angles 350 and
        /// 10 the raw difference is 340, so 360 - 340 = 20 is returned. It reads both probes
        /// without checking HasProbes.
        /// </summary>
        public double AngleBetween
        {
            get
            {
                var rawAngle = Math.Abs(Following.ClockwiseAngle - Preceeding.ClockwiseAngle);
                return Math.Min(rawAngle, 360 - rawAngle);
            }
        }

        /// <summary>
        /// Y is kept as is; X is replaced by the helper's adjustment, computed from the angle in
        /// radians, whenever the angle is not exactly 90 degrees, because IsOrthogonal has zero
        /// tolerance.
        /// </summary>
        public Vector GetOrthogonalizedVector(Vector vector)
        {
            var x = vector.X;

            if (!IsOrthogonal)
                x = DataConverterHelpers.AdjustXValueToOrthogonalValue(AngleBetween.ToRadians(), vector.X, vector.Y);

            return new Vector(x, vector.Y);
        }

        /// <summary>
        /// The following probe maps to X and the preceding probe to Y in both getter and setter;
        /// setting on a pair without probes throws InvalidOperationException.
        /// </summary>
        public Vector ZeroReference
        {
            get
            {
                if (!HasProbes)
                    return null;

                return new Vector(Following.ZeroReference, Preceeding.ZeroReference);
            }

            set
            {
                if (!HasProbes)
                    throw new InvalidOperationException();

                Following.ZeroReference = value.X;
                Preceeding.ZeroReference = value.Y;
            }
        }

        /// <summary>
        /// Either series missing yields an empty pair. Argument order does not fix which probe
        /// precedes, since FromProbes decides that.
        /// </summary>
        public static ProbePair FromConfig(TimeSeriesData first, TimeSeriesData second, string firstNameId, string secondNameId, IObjectIndexer config)
        {
            if (first == null || second == null)
                return new ProbePair(null, null);

            var firstProbe = Probe.FromConfig(first.Points, firstNameId, config);
            firstProbe.DataRange = first.GetDataRange();
            firstProbe.TimeSeriesRange = Range<DateTime>.Create(first.TimeSeriesDynamicTimestamp, first.TimeSeriesDynamicTimestamp);
            var secondProbe = Probe.FromConfig(second.Points, secondNameId, config);
            secondProbe.DataRange = second.GetDataRange();
            secondProbe.TimeSeriesRange = Range<DateTime>.Create(second.TimeSeriesDynamicTimestamp, second.TimeSeriesDynamicTimestamp);

            return FromProbes(firstProbe, secondProbe);
        }

        /// <summary>
        /// Orders the probes by clockwise angle modulo 360. When the angles differ by at most 180
        /// the smaller precedes, so 45 and 135 give 45 then 135. A larger difference means the
        /// shorter path crosses 0, so the larger angle precedes: 350 and 10 give 350 then 10.
        /// </summary>
        public static ProbePair FromProbes(Probe firstProbe, Probe secondProbe)
        {
            if (firstProbe == null || secondProbe == null)
                return new ProbePair(null, null);

            // ProbePositionAngle is the measurement of degrees clockwise and counter clockwise from 0
            // Map onto 180 degree scale so that I can detect which position is the wrap around.
            const int totalDegrees = 360;

            var firstAngle = firstProbe.ClockwiseAngle % totalDegrees;
            var secondAngle = secondProbe.ClockwiseAngle % totalDegrees;

            Probe preceeding, following;

            if (Math.Abs(firstAngle - secondAngle) > totalDegrees / 2)
            {
                // If the difference between the probes is greater than 180 degrees
                // then it is a wrap around.
                if (firstAngle < secondAngle)
                {
                    preceeding = secondProbe;
                    following = firstProbe;
                }
                else
                {
                    preceeding = firstProbe;
                    following = secondProbe;
                }
            }
            else
            {
                if (firstAngle < secondAngle)
                {
                    preceeding = firstProbe;
                    following = secondProbe;
                }
                else
                {
                    preceeding = secondProbe;
                    following = firstProbe;
                }
            }

            return new ProbePair(preceeding, following);
        }
    }
}
