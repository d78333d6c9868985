/*
 * Twelve file kinds numbered 0 to 11; the zero default is FastTrend, not Unknown.
 */
namespace Normevex.Core.DataTranslator
{
    public enum CrashFileTypes
    {
        FastTrend,
        Waveform,
        Event,
        Reference,
        FastTrendGroup,
        Folder,
        WaveformFastTrend,
        Unknown,
        UserGenerated,
        Static,
        ThreeMinuteAv,
        ConfigurationData,
    }
}
