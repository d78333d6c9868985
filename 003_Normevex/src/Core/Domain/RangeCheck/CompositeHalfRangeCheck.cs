/*
 * Checks that half of a measurement's configured span fits the OK range of each of the two
 * transducers behind its related child measurements. Both validations read the children through
 * the channel's store, fail unless there are exactly two, pass when any child's parent uses
 * linearization, and then test each child transducer in turn. A result of true reports a failure,
 * raised with an error message for the first child whose OK range is smaller than the span.
 */
using System;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Core.Model;

namespace Normevex.Core.Domain.RangeCheck
{
    public class CompositeHalfRangeCheck : TransducerRangeCrossCheck
    {
        public const float MinimumMilliVolts = 30f;

        public CompositeHalfRangeCheck()
        {
            Check = RangeChecks.CompositeHalfRange;
        }

        protected override bool RangeValidation(Channel channel, Transducer transducer, Measurement max, Measurement min)
        {
            var associatedMeasurements = channel.Store.GetSome<Relationship>(Descriptor.RelatedChildren(max))
                                                .Select(r => r.Child).OfType<Measurement>().ToList();
            if (associatedMeasurements.Count != 2) { return true; }

            // The span is halved before conversion: Maximum 10 and Minimum -10 give 10, which
            // differential measurement types convert as a slope and other types convert back to
            // the base unit.
            var range = max.Meta is MeasurementType && ((MeasurementType)max.Meta).IsDifferential ? max.Unit.ConvertSlope((max.Maximum - max.Minimum) / 2f) : max.Unit.ConvertBackToBase((max.Maximum - max.Minimum) / 2f);

            // Any stops at the first child whose parent uses linearization, so later children may
            // not yet have UseActiveRecord and Store set here; the loop below sets them again
            // before reading Parent.
            if (associatedMeasurements.Any(x =>
            {
                x.UseActiveRecord = true;
                x.Store = channel.Store;

                return x.Parent.UseLinearization;
            }))
            {
                return false;
            }

            foreach (var compositeMeasurement in associatedMeasurements)
            {
                compositeMeasurement.UseActiveRecord = true;
                compositeMeasurement.Store = channel.Store;

                var compositeTransducer = channel.Store.Single<Transducer>(compositeMeasurement.Parent.TransducerId);
                // The child transducer's ScaleFactor is divided by 1000 and made positive, so -200
                // gives 0.2; CalculateOkRange uses this with the transducer's MaximumOK and
                // ZeroPosition.
                var maxOk = Math.Abs(compositeTransducer.ScaleFactor / 1000f);
                var okRange = Math.Abs(CalculateOkRange(1f, compositeTransducer.MaximumOK, compositeTransducer.ZeroPosition,
                    maxOk, FSR_ZeroPositionRangeBuffer));
                var measurementUnit = compositeMeasurement.Unit;

                // Returns at the first failing child, so once the first child fails the second is
                // neither checked nor reported.
                if (range > okRange)
                {
                    CompositeErrorMessage(transducer, range, (float)okRange, measurementUnit);
                    return true;
                }
            }
            return false;
        }

        protected override bool TripMultiplyRangeValidation(Channel channel, Transducer transducer, Measurement max, SetPoint setpoint)
        {
            var associatedMeasurements = channel.Store.GetSome<Relationship>(Descriptor.RelatedChildren(max))
                                                .Select(r => r.Child).OfType<Measurement>().ToList();

            // As in RangeValidation, any count of children other than two fails the check.
            if (associatedMeasurements.Count != 2) { return true; }

            if (associatedMeasurements.Any(x =>
            {
                x.UseActiveRecord = true;
                x.Store = channel.Store;

                return x.Parent.UseLinearization;
            }))
            {
                return false;
            }

            // When max or setpoint is null, no span is computed and the check passes.
            if (max.IsNotNull() && setpoint.IsNotNull())
            {
                // This is the same halving as in RangeValidation, with TripMultiply times the
                // setpoint value in place of Maximum: TripMultiply 2, setpoint 6 and Minimum 0
                // give 6 before conversion.
                var range = max.Meta is MeasurementType && ((MeasurementType)max.Meta).IsDifferential ? max.Unit.ConvertSlope((max.TripMultiply * setpoint.Value - max.Minimum) / 2f) : max.Unit.ConvertBackToBase((max.TripMultiply * setpoint.Value - max.Minimum) / 2f);

                foreach (var compositeMeasurement in associatedMeasurements)
                {
                    compositeMeasurement.UseActiveRecord = true;
                    compositeMeasurement.Store = channel.Store;

                    var compositeTransducer = channel.Store.Single<Transducer>(compositeMeasurement.Parent.TransducerId);
                    var maxOk = Math.Abs(compositeTransducer.ScaleFactor / 1000f);
                    var okRange = Math.Abs(CalculateOkRange(1f, compositeTransducer.MaximumOK, compositeTransducer.ZeroPosition,
                        maxOk, FSR_ZeroPositionRangeBuffer));
                    var measurementUnit = compositeMeasurement.Unit;

                    if (range > okRange)
                    {
                        TripMultiplyCompositeErrorMessage(transducer, range, (float)okRange, measurementUnit);
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
