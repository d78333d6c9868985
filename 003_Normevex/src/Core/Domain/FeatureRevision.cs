namespace Normevex.Core.Domain
{
    /// <summary>
    /// Module firmware revision (XRevision major, X minor) that first supports a feature, for
    /// MinimumFeatureRevision. The values match the same features on GroupLine.
    /// </summary>
    public static class FeatureRevision
    {
        /// <summary>Dependent inputs.</summary>
        public const int ResourceTag001Revision = 1;
        public const int ResourceTag001 = 1;

        /// <summary>Measurement status as input; no later firmware limit is known, so the first one.</summary>
        public const int WaveformRevision = 1;
        public const int Waveform = 1;

        /// <summary>NOT OK votes true.</summary>
        public const int BelveRa004Revision = 4;
        public const int BelveRa004 = 3;

        /// <summary>Bypass votes true.</summary>
        public const int Soltanix001Revision = 5;
        public const int Soltanix001 = 1;
    }
}
