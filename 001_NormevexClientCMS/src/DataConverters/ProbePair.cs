/*
 * Holds two probes ordered by clockwise angle so that the preceding one sits just before the
 * following one on the shorter arc between them. On that pair it offers orthogonality checks, the
 * angle between the probes, an X correction for vectors measured on non-perpendicular probes, and
 * the zero reference as a vector. Pairs are built with FromConfig from two time series, or with
 * FromProbes from two probes. Missing or empty input yields a pair with null probes, which
 * HasProbes reports as false.
 */
using System;
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.DataConverters;

namespace Normevex.Client.CMS.DataConverters
{
    public class ProbePair
    {
        public const double RightAngle = 90.0;
        public const double OrthogonalTolerance = 10.0;

        public readonly Probe Preceding;
        public readonly Probe Following;

        public ProbePair(Probe preceding, Probe following)
        {
            Preceding = preceding;
            Following = following;
        }

        public bool HasProbes => Preceding != null && Following != null;

        public bool HasData => HasProbes && Preceding.HasData && Following.HasData;

        /// <summary>
        /// A tolerance of 10 accepts any angle from 80 to 100 degrees, while IsOrthogonal accepts
        /// only exactly 90.
        /// </summary>
        public bool IsApproximatelyOrthogonal => ProbesAreOrthogonal(OrthogonalTolerance);

        public bool IsOrthogonal => ProbesAreOrthogonal(0);

        private bool ProbesAreOrthogonal(double tolerance)
        {
            if (!HasProbes)
            {
                return false;
            }

            var difference = Math.Abs(AngleBetween - RightAngle);
            return difference <= tolerance;
        }

        public double AngleBetween
        {
            get
            {
                var difference = Math.Abs(Following.ClockwiseAngle - Preceding.ClockwiseAngle);
                // Takes the shorter arc, so angles of 350 and 10 give min(340, 20) = 20. Both
                // probes are dereferenced here, so callers must check HasProbes first.
                return Math.Min(difference, 360 - difference);
            }
        }

        public Vector GetOrthogonalizedVector(in Vector vector)
        {
            var xValue = vector.X;
            if (!IsOrthogonal)
            {
                // X is corrected using the real angle in radians, and Y is passed through
                // unchanged. An exact right angle skips the correction.
                xValue = DataConverterHelpers.AdjustXValueToOrthogonalValue(AngleBetween.ToRadians(), vector.X, vector.Y);
            }

            return new Vector(xValue, vector.Y);
        }

        public Vector ZeroReference
        {
            get
            {
                if (!HasProbes)
                {
                    return default(Vector);
                }

                // X comes from the following probe and Y from the preceding one. The setter writes
                // back in the same order but throws when probes are missing, whereas the getter
                // returns a zero vector.
                return new Vector(Following.ZeroReference, Preceding.ZeroReference);
            }
            set
            {
                if (!HasProbes)
                {
                    throw new InvalidOperationException();
                }

                Following.ZeroReference = value.X;
                Preceding.ZeroReference = value.Y;
            }
        }

        public static ProbePair FromConfig(TimeSeriesData first, TimeSeriesData second, string firstNameId, string secondNameId, IObjectIndexer config)
        {
            if (first == null || second == null || !first.Points.Any() || !second.Points.Any())
            {
                // Returning an empty pair here also protects the Points[0] indexing below.
                return new ProbePair(null, null);
            }

            var firstProbe = Probe.FromConfig(first.Points, firstNameId, config);
            firstProbe.DataRange = first.GetDataRange();
            // The time range spans the first and last points, so it relies on the points being in
            // time order.
            firstProbe.TimeSeriesRange = Range<DateTime>.Create(first.Points[0].TimeValue, first.Points[first.Points.Count - 1].TimeValue);

            var secondProbe = Probe.FromConfig(second.Points, secondNameId, config);
            secondProbe.DataRange = second.GetDataRange();
            secondProbe.TimeSeriesRange = Range<DateTime>.Create(second.Points[0].TimeValue, second.Points[second.Points.Count - 1].TimeValue);

            return FromProbes(firstProbe, secondProbe);
        }

        public static ProbePair FromProbes(Probe firstProbe, Probe secondProbe)
        {
            if (firstProbe == null || secondProbe == null)
            {
                return new ProbePair(null, null);
            }

            // The angles are reduced modulo 360 so that, for example, 370 compares as 10.
            var firstAngle = firstProbe.ClockwiseAngle % 360;
            var secondAngle = secondProbe.ClockwiseAngle % 360;
            Probe preceding;
            Probe following;
            // IF the difference in angle is greater than 180', the angle wraps
            // around, or in other words the second angle has a smaller numeric
            // value but is independent of the first, then the angles relation
            // must be flipped (with preceding being the first)
            if (Math.Abs(firstAngle - secondAngle) > 180)
            {
                if (firstAngle < secondAngle)
                {
                    preceding = secondProbe;
                    following = firstProbe;
                }
                else
                {
                    preceding = firstProbe;
                    following = secondProbe;
                }
            }
            else
            {
                // Without wrap-around the smaller angle precedes; for example, 30 and 100 make the
                // 30-degree probe the preceding one.
                if (firstAngle < secondAngle)
                {
                    preceding = firstProbe;
                    following = secondProbe;
                }
                else
                {
                    preceding = secondProbe;
                    following = firstProbe;
                }
            }

            return new ProbePair(preceding, following);
        }
    }
}
