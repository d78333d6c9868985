namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// The kind of display preference asked of a provider with GetPreferred.
    /// </summary>
    public enum PreferenceType
    {
        Unit,
        UnitOfMeasure,
        Scale,
        ScaleType,
        Primary,
        Standard,
        Spectrum,
        SpectrumLines,
        TimeWaveform,
        WaveformLines,
        TimebaseDuration,
        TimebaseRevolutions,
        OrbitRevolutions,
        NumberOfRevolutions,
        RecipRevolutions,
        NRecipRevolutions,
        NumberOfRecipRevolutions,
        SecondsToShow,
    }
}
