using Normevex.Core.Domain;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// Status of the spectral lines that FastFourierCalculator computes: valid data, not tied to
    /// a trigger.
    /// </summary>
    public enum WaveformStatus : uint
    {
        IsNotTriggered = DataStatus.Valid,
    }

    /// <summary>
    /// Status of the spectral lines that FastFourierTransformConverter computes: valid data.
    /// </summary>
    public enum QualityCode : uint
    {
        Good = DataStatus.Valid,
    }
}
