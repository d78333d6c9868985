/*
 * Holds slow-roll amplitude and phase with a presence flag, plus filtered amplitude and phase.
 */
namespace Normevex.Client.CMS.DataConverters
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
