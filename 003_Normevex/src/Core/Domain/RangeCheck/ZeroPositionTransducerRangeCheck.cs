/*
 * Checks that a measurement's converted minimum and maximum fall within lower and upper OK limits
 * computed from the transducer, the scale factor and the thrust direction. Both validations follow
 * the same order: fail on a zero ScaleFactor, pass when the channel uses linearization, get the
 * scale factor from the virtual GetScaleFactor, convert the values, pick a direction, compute the
 * limits, report, and then compare.
 */
using System;
using System.Linq;

namespace Normevex.Core.Domain.RangeCheck
{
    public class ZeroPositionTransducerRangeCheck : TransducerRangeCrossCheck
    {
        public ZeroPositionTransducerRangeCheck()
        {
            Check = RangeChecks.ZeroPosition;
        }

        protected override bool RangeValidation(Channel channel, Transducer transducer, Measurement max, Measurement min)
        {
            if (transducer.ScaleFactor == 0) { return true; }
            if (channel.UseLinearization)
            {
                return false;
            }

            float scaleFactor = GetScaleFactor(channel, transducer);

            bool isMaxDifferential;
            isMaxDifferential = max.Meta is MeasurementType && ((MeasurementType)max.Meta).IsDifferential;
            // Each bound uses its own measurement's differential flag: slopes are converted with
            // ConvertSlope and other values with Convert.
            bool isMinDifferential = min.Meta is MeasurementType && ((MeasurementType)min.Meta).IsDifferential;

            var measurementMax = isMaxDifferential ? max.Unit.ConvertSlope(max.Maximum) : max.Unit.Convert(max.Maximum);
            var measurementMin = isMinDifferential ? min.Unit.ConvertSlope(min.Minimum) : min.Unit.Convert(min.Minimum);

            NormalThrustDirection direction = NormalThrustDirection.AwayFromProbe;
            Unit measurementUnit = max.Unit;
            if (channel.Positions != null)
            {
                // An empty position list yields null from FirstOrDefault, so the transducer's own
                // direction is used; with no list at all, the direction stays AwayFromProbe.
                direction = channel.Positions.FirstOrDefault()?.NormalThrustDirection ?? transducer.NormalThrustDirection;
            }

            CalculateOkRange(channel, transducer, direction, scaleFactor, out double lowerRange, out double upperRange);
            // The error text is formatted before the comparison, whether or not the check fails.
            FormatError(transducer, measurementMax, measurementMin, lowerRange, upperRange, measurementUnit);

            return CheckMinMax(measurementMax, measurementMin, lowerRange, upperRange);
        }

        protected override bool TripMultiplyRangeValidation(Channel channel, Transducer transducer, Measurement max, SetPoint setpoint)
        {
            if (transducer.ScaleFactor == 0) { return true; }
            if (channel.UseLinearization)
            {
                return false;
            }

            float scaleFactor = GetScaleFactor(channel, transducer);

            bool isMaxDifferential = max.Meta is MeasurementType && ((MeasurementType)max.Meta).IsDifferential;
            // Here both bounds follow max's differential flag and unit, and the upper bound is
            // TripMultiply times the setpoint value.
            var measurementMax = isMaxDifferential ? max.Unit.ConvertSlope(max.TripMultiply * setpoint.Value) : max.Unit.Convert(max.TripMultiply * setpoint.Value);
            var measurementMin = isMaxDifferential ? max.Unit.ConvertSlope(max.Minimum) : max.Unit.Convert(max.Minimum);

            NormalThrustDirection direction = NormalThrustDirection.AwayFromProbe;
            Unit measurementUnit = max.Unit;
            if (channel.Positions != null)
            {
                direction = channel.Positions.FirstOrDefault()?.NormalThrustDirection ?? transducer.NormalThrustDirection;
            }

            CalculateOkRange(channel, transducer, direction, scaleFactor, out double lowerRange, out double upperRange);
            TripMultiplyErrorMessage(transducer, measurementMin, measurementMax, (float)lowerRange, (float)upperRange, measurementUnit);

            return CheckMinMax(measurementMax, measurementMin, lowerRange, upperRange);
        }

        /// <summary>
        /// Derived checks override this; the default divides ScaleFactor by 1000, so 200 gives 0.2.
        /// </summary>
        protected virtual float GetScaleFactor(Channel channel, Transducer transducer)
        {
            return transducer.ScaleFactor / 1000f;
        }
    }
}
