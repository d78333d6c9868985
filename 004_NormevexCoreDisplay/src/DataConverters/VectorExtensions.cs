using System;
using System.Windows;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// Plane vector helpers for the probe and polar conversions.
    /// </summary>
    public static class VectorExtensions
    {
        /// <summary>
        /// Turns the vector counterclockwise by the given angle in radians.
        /// </summary>
        public static Vector Rotate(this Vector vector, double radians)
        {
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            return new Vector(vector.X * cos - vector.Y * sin, vector.X * sin + vector.Y * cos);
        }

        /// <summary>
        /// Amplitude is the length and phase the angle in degrees, the inverse of PolarVector.ToCartesian.
        /// </summary>
        public static PolarVector ToPolar(this Vector vector)
        {
            return new PolarVector(vector.Length, Math.Atan2(vector.Y, vector.X).ToDegrees());
        }
    }
}
