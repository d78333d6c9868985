namespace Normevex.CoreDisplay.Adapter
{
    /// <summary>
    /// The device has its own custom point type and it is in Generic Tab of Point UI
    /// To clarify: this is class AnalogPointType. not PointType
    /// </summary>
    public enum SetpointPointType : byte
    {
        /// <summary>
        /// The numeric values are not contiguous, so they should be stored and compared as codes
        /// and never used as an index or range.
        /// </summary>
        Null = 0, 
        Int16 = 6,
        Int32 = 8,
        Float16 = 11,
        Float32 = 12,
        Float64 = 13,
        Digital = 101,
        Blob = 102,
        Timestamp = 104,
        String = 105,
    }
}
