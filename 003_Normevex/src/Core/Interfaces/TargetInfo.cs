/*
 * Plain holder of a target rate per hour, sample counters, a value range, a found flag and a
 * recommended setting; no logic.
 */
namespace Normevex.Core.Interfaces
{
    public class TargetInfo
    {
        public double TargetCountPerHour { get; set; }
        public int SamplesEvaluated { get; set; }
        public int SampleIndex { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public bool TargetFound { get; set; }

        public double RecommendedSetting { get; set; }
    }
}
