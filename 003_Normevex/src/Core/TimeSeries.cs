/*
 * Declares a time series mode and a series type. Both number their members by position, so
 * Historical and Default are the zero values.
 */
namespace Normevex.Core
{
    public enum TimeSeriesMode
    {
        Historical,
        Running,
        HistoricalPlayback,
        All,
        TenMinute,
        Exact,
        Static,
        ScatterPlot,
        Poll,
        Frozen,
        Trend,
        EventList,
    }

    public enum TimeSeriesType
    {
        Default,
        Element,
        EventFrame,
        WholeLine,
        Spectrum,
        Waveform,
        Forward,
        Range,
        Event,
        NonTimeSeries,
        Query,
    }
}
