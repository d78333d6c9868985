using Normevex.Core;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// The marker values written into a waveform's PI point around its samples.
    /// </summary>
    public static class AFDataConstants
    {
        public const int WaveformStartConstant = TimeSeriesData.WaveformStartConstant;

        public const int WaveformEndConstant = TimeSeriesData.WaveformEndConstant;

        public const int WaveformPushConstant = TimeSeriesData.WaveformPushConstant;
    }
}
