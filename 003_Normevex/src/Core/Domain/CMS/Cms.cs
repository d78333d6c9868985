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
        Data,
        DataStatus,
        Snapshot,
        Measurement,
        MeasurementStatus,
        Level,
        CurrentState,
        RackServiceStatus,
        ExceptionDeviation,
        Quality,
        /// <summary>
        /// The PI point kinds of PiDataWriter: the scalar value, its status and interestingness.
        /// </summary>
        PiScalar = Value,
        PiStatus = Status,
        PiInterestingness = Interestingness,
    }

}
