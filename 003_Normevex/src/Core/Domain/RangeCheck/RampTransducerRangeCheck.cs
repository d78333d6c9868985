/*
 * Reduces the zero-position check's scale factor by the sine of the channel's ramp angle.
 */
using System.Linq;
using System;
using Normevex.Core.Extensions;

namespace Normevex.Core.Domain.RangeCheck
{
    public class RampTransducerRangeCheck : ZeroPositionTransducerRangeCheck
    {
        public RampTransducerRangeCheck(RangeChecks check)
        {
            Check = check;
        }

        protected override float GetScaleFactor(Channel channel, Transducer transducer)
        {
            // First throws when the channel has no positions; ScaleFactor 200 at 30 degrees gives
            // 0.2 × 0.5 = 0.1.
            var position = channel.Positions.First();
            return (float)(base.GetScaleFactor(channel, transducer) * Math.Sin(position.RampAngle.ToRadians()));
        }
    }
}
