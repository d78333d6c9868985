/*
 * Holds one reference reading: whether slow roll is present, its amplitude and phase, and the
 * filtered amplitude and phase.
 */
namespace Setpoint.Core.Domain.CMS
{
    public class ReferenceSample
    {
        public bool HasSlowRoll { get; set; }

        public double SlowRollAmplitude { get; set; }

        public double SlowRollPhase { get; set; }

        public double FilteredAmplitude { get; set; }

        public double FilteredPhase { get; set; }
    }
}
