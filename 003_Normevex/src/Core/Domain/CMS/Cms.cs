namespace Normevex.Core.Domain.CMS
{
    /// <summary>
    /// Values are day counts, so a range can be cast to int and used directly as a number of days;
    /// 91 days is roughly three months.
    /// </summary>
    public enum QueryTimeRange { 
        ThreeMonths=91, 
        SixMonths=182, 
        OneYear=365, 
        TwoYears=730
    };

    public enum WindowingType
    {
        None,
        Hanning,
        Hamming,
        Blackman,
        BlackmanHarris,
    };

    public enum ThreeDCursorTypes
    {
        Standard,
        Order
    };

    public enum SortRules
    {
        RackDisplayOrder,
        AlphabeticalByName,
        RackSlotChannel
    };


    public enum SetpointTagType
    {
        Value,
        Status,
        Interestingness,
        ExceptionDeviation,
        /// <summary>
        /// The names the AF nodes, the PI data writer and the tag exporter give the same three
        /// point kinds: the value point (of a measurement, the rack's status, the service, a
        /// machine's state), its status (quality) point and the interestingness point.
        /// </summary>
        Data = Value,
        Measurement = Value,
        Snapshot = Value,
        Level = Value,
        CurrentState = Value,
        RackServiceStatus = Value,
        PiScalar = Value,
        DataStatus = Status,
        MeasurementStatus = Status,
        Quality = Status,
        PiStatus = Status,
        PiInterestingness = Interestingness,
    }

}
