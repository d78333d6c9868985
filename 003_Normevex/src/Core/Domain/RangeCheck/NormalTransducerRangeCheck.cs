/*
 * Compares the span a transducer channel is configured to measure with the span its OK voltage
 * limits allow. Each validation raises its error message on every path that reaches the
 * comparison, then returns true when the measured span exceeds the OK span; a zero ScaleFactor
 * fails at once.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Model;

namespace Normevex.Core.Domain.RangeCheck
{
    public class NormalTransducerRangeCheck : TransducerRangeCrossCheck
    {
        public NormalTransducerRangeCheck()
        {
            Check = RangeChecks.Normal;
        }

        protected override bool RangeValidation(Channel channel, Transducer transducer, Measurement max, Measurement min)
        {
            // A zero ScaleFactor would make the OK-range division below divide by zero, so it
            // fails first.
            if (transducer.ScaleFactor == 0) { return true; }

            float range;
            float measurementMin = 0f;
            if (max.IsNotNull())
            {
                var measurementMax = Unit.ConvertToBase(channel, max, max.Maximum);
                measurementMin = Unit.ConvertToBase(channel, max, max.Minimum);
                // Peak and RMS sub-units double the span, so Maximum 5 and Minimum 0 give 10.
                range = (measurementMax - measurementMin) * (max.SubUnit == SubUnits.Peak || max.SubUnit == SubUnits.RMS ? 2f : 1f);
            }
            else
            {
                // Without a max measurement, the channel type's default range is used and
                // measurementMin stays 0.
                range = ((ChannelType)channel.Meta).DefaultMeasurementRange;
            }

            var scaleFactor = transducer.ScaleFactor;
            // With MaximumOK 18, MinimumOK 2, OKCheckBuffer 2 and ScaleFactor 200, this gives 14 /
            // 0.2 = 70, and direction below gives (2 + 1) / 0.2 = 15.
            var okRange = (transducer.MaximumOK - transducer.MinimumOK - ((TransducerType)transducer.Meta).OKCheckBuffer) / (scaleFactor / 1000f);
            var direction = (transducer.MinimumOK + (((TransducerType)transducer.Meta).OKCheckBuffer / 2f)) / (scaleFactor / 1000f);

            // With no max measurement, no unit is available and the default is passed on.
            Unit measurementUnit = max.IsNotNull() ? max.Unit : default(Unit);
            NormalErrorMessage(transducer, measurementMin, measurementMin + range, direction, direction + okRange, measurementUnit);

            return okRange < range;
        }

        protected override bool TripMultiplyRangeValidation(Channel channel, Transducer transducer, Measurement max, SetPoint setpoint)
        {
            if (transducer.ScaleFactor == 0) { return true; }

            float range = 0;
            float measurementMin = 0f;
            if (max.IsNotNull() && setpoint.IsNotNull())
            {
                // For an integrated max, range stays 0, so the result is true only if okRange is
                // negative.
                if (!max.IsIntegrated)
                {
                    var measurementMax = max.TripMultiply * Unit.ConvertToBase(channel, max, setpoint.Value);
                    measurementMin = Unit.ConvertToBase(channel, max, max.Minimum);
                    range = (measurementMax - measurementMin) * (max.SubUnit == SubUnits.Peak || max.SubUnit == SubUnits.RMS ? 2f : 1f);
                }
            }
            else
            {
                range = ((ChannelType)channel.Meta).DefaultMeasurementRange;
            }

            var scaleFactor = transducer.ScaleFactor;
            var okRange = ((transducer.MaximumOK - transducer.MinimumOK - ((TransducerType)transducer.Meta).OKCheckBuffer) / (scaleFactor / 1000f));
            var direction = (transducer.MinimumOK + (((TransducerType)transducer.Meta).OKCheckBuffer / 2f)) / (scaleFactor / 1000f);

            Unit measurementUnit = max.IsNotNull() ? max.Unit : default(Unit);
            TripMultiplyErrorMessage(transducer, measurementMin, measurementMin + range, direction, direction + okRange, measurementUnit);

            return okRange < range;
        }
    }
}
