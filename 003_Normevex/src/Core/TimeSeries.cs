namespace Normevex.Core
{
    /// <summary>
    /// How a time series is read: from stored history, live, or by replaying history.
    /// </summary>
    public enum TimeSeriesMode
    {
        Historical,
        Running,
        HistoricalPlayback,
        All,
    }

    public enum TimeSeriesType
    {
        Default,
        Element,
        EventFrame,
    }
}
