using System;
using System.Globalization;

namespace Setpoint.Core.Client.Helpers {
    /// <summary>
    /// A closed range of doubles from Start to End, such as a data range or an axis scale.
    /// </summary>
    public readonly struct Interval {
        /// <summary>
        /// The interval with no bounds; both ends are NaN, so it is not valid.
        /// </summary>
        public static readonly Interval Empty = new Interval(double.NaN, double.NaN);

        public Interval(double start, double end) {
            Start = start;
            End = end;
        }

        public double Start { get; }

        public double End { get; }

        public double Length => End - Start;

        /// <summary>
        /// Both ends are numbers and Start is not after End.
        /// </summary>
        public bool IsValid => !double.IsNaN(Start) && !double.IsNaN(End) && Start <= End;

        /// <summary>
        /// The interval widened by amount at both ends.
        /// </summary>
        public Interval Expand(double amount) {
            return new Interval(Start - amount, End + amount);
        }

        /// <summary>
        /// Both ends multiplied by factor.
        /// </summary>
        public Interval ScaleBy(double factor) {
            return new Interval(Start * factor, End * factor);
        }

        /// <summary>
        /// The transformation that maps this interval onto target: Start goes to target.Start and
        /// End to target.End.
        /// </summary>
        public LinearTransformation GetTransformationTo(in Interval target) {
            var scale = Length == 0 ? 0 : target.Length / Length;
            return new LinearTransformation(scale, target.Start - Start * scale);
        }

        public override string ToString() {
            return string.Format(CultureInfo.InvariantCulture, "[{0}, {1}]", Start, End);
        }

        /// <summary>
        /// x * Scale + Offset.
        /// </summary>
        public readonly struct LinearTransformation {
            public LinearTransformation(double scale, double offset) {
                Scale = scale;
                Offset = offset;
            }

            public double Scale { get; }

            public double Offset { get; }

            public double Transform(double value) {
                return value * Scale + Offset;
            }
        }
    }
}
