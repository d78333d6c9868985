namespace Normevex.CoreDisplay.DataSources
{
    /// <summary>
    /// Status of the start and end markers and the whole-block waveforms that WaveformDataHelper
    /// makes: the NotOK bit of DataStatus, as their values are not measured.
    /// </summary>
    public enum WaveformSampleStatus : uint
    {
        Unreliable = 64,
    }
}
