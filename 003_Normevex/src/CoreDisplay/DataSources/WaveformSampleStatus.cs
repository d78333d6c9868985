namespace Normevex.CoreDisplay.DataSources
{
    /// <summary>
    /// Status of samples made from waveforms rather than measured: the start and end markers and
    /// whole-block waveforms that WaveformDataHelper makes carry the NotOK bit of DataStatus, the
    /// lines of a computed spectrum the Valid bit alone (no phase trigger).
    /// </summary>
    public enum WaveformSampleStatus : uint
    {
        Unreliable = 64,
        IsNotTriggered = 2,
    }
}
