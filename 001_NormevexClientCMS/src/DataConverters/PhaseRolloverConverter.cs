using Normevex.Core.Domain.CMS;
using System;

namespace Normevex.Client.CMS.DataConverters
{
    /// <summary>
    /// Simple converters that handles phase rollover and enables phase to be offset by a particular value.
    /// </summary>
    /// <remarks>
    /// Set a breakpoing where the conversion occurs and take a look at the data for an example of phase rollover.
    /// </remarks>
    public class PhaseRolloverConverter
    {
        public const double ConverterOffset = 0.0;
        public const double FullCircle = 360;
        public const double DefaultAngle = 180;

        /// <summary>
        /// Unwraps phase: Y becomes the previous Y plus the raw step, with steps over 180 wrapped.
        /// Raw 350 then 10 gives −340, wrapped to +20, so Y goes 350 to 370.
        /// </summary>
        public bool Convert(DataSample sample, DataSample previousSample, bool wasInvalid)
        {
            if (sample == null)
            {
                return false;
            }

            bool shouldInclude = true;

            // The first sample only receives the offset.
            if (previousSample == null)
            {
                sample.Y += ConverterOffset;
            }
            else
            {
                double componentOne = previousSample.RawY;
                double componentTwo = sample.RawY;
                double previousValue = previousSample.Y - ConverterOffset;
                double delta = componentTwo - componentOne;

                bool angleIsLarge = Math.Abs(delta) > DefaultAngle;

                if (angleIsLarge)
                {
                    if (wasInvalid)
                    {
                        // The sample is excluded, but Y is still set using the unwrapped jump.
                        shouldInclude = false;
                    }
                    else
                    {
                        if (delta > 0)
                        {
                            delta -= FullCircle;
                        }
                        else
                        {
                            delta = FullCircle + delta;
                        }
                    }
                }

                sample.Y = previousValue + delta + ConverterOffset;
            }

            return shouldInclude;
        }
    }
}
