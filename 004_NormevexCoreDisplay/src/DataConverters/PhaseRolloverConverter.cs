using System;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// When Type :<i>IsPhase</i> checks if phase is going through 0/360 degrees
    /// </summary>
    public class PhaseRolloverConverter
    {


        public const double ConverterOffset = 0;

        public const double FullCircle = 360;

        public const double DefaultAngle = 180;

        /// <summary>
        /// Converts the <paramref name="sample"/> if the Phase is rolling over.
        /// </summary>
        /// <param name="sample">Nullable the sample to convert if rolling over.</param>
        /// <param name="previousSample">Nullable the Previous Non-Null sample</param>
        /// <param name="wasInvalid">Whether the previous sample was invalid</param>
        /// <returns>False when a roll over follows an invalid sample.</returns>
        public bool Convert(DataSample sample, DataSample previousSample, bool wasInvalid)
        {
            // A null sample is never added; the caller treats it like a rejected one.
            if (sample == null) return false;

            bool returnValue = true;

            if (previousSample == null)
            {
                sample.Y += ConverterOffset;
            }
            else
            {
                var prevValue = previousSample.RawY;
                var sampleValue = sample.RawY;

                var phaseDifference = sampleValue - prevValue;
                // The difference uses raw readings but builds on the previous unwrapped Y, so the
                // plotted value can run past 360 or below 0.
                var previousPhase = (previousSample.Y - ConverterOffset);

                //Check Rolling Over
                var isRolling = Math.Abs(phaseDifference) > DefaultAngle;
                // A step larger than 180 is taken as a wrap, e.g. raw 350 then 10 gives +20
                // instead of -340.
                if (isRolling)// Rolling
                {
                    if (wasInvalid)
                    {
                        // Y is still set from the unwrapped difference but the sample is reported
                        // as not added.
                        returnValue = false;
                    }
                    else if (phaseDifference > 0) //360-->0
                    {
                        // E.g. raw 10 then 350: the difference of 340 becomes -20.
                        phaseDifference -= FullCircle;
                    }
                    else // Standard roll 0-->360
                    {
                        phaseDifference = FullCircle + phaseDifference;
                    }
                }

                //Set Y - Converter so that we plot the data at 0 - 360 as scale
                sample.Y = previousPhase + phaseDifference + ConverterOffset;
            }
            return returnValue;
        }
    }
}
