/*
 * Scales the zero-position OK limits by a conversion factor taken from the channel's recip throw
 * record.
 */
using System;
using System.Linq;
using Normevex.Core.Extensions;

namespace Normevex.Core.Domain.RangeCheck
{
    public class RecipTransducerRangeCheck : ZeroPositionTransducerRangeCheck
    {
        public RecipTransducerRangeCheck(RangeChecks check)
        {
            Check = check;
        }

        protected override void CalculateOkRange(Channel channel, Transducer transducer, NormalThrustDirection direction, double scaleFactor, out double lowerRange, out double upperRange)
        {
            base.CalculateOkRange(channel, transducer, direction, scaleFactor, out lowerRange, out upperRange);
            // The record is the first RecipThrow whose ParentId equals this channel's Id; without
            // one, an InvalidOperationException is thrown.
            var recip = channel.Store.All<RecipThrow>(new RecipThrow()).FirstOrDefault(x => x.ParentId == channel.Id);

            recip.IsNull().Throws<InvalidOperationException>("Recip Record Required for Recip Range Check");
            // RecipThrowAverage uses the average factor and any other check uses the instantaneous
            // one; both limits are multiplied by it.
            var conv = (Check == RangeChecks.RecipThrowAverage ? recip.AverageConversionFactor : recip.InstantaneousConversionFactor);
            lowerRange = (lowerRange * conv);
            upperRange = (upperRange * conv);
        }
    }
}
