namespace Normevex.Core.Domain.CMS
{
    /// <summary>
    /// Backed by a byte. The numbers are fixed codes, not sequential, so the values must never be
    /// renumbered.
    /// </summary>
    public enum SetpointPointType : byte
    {
        // ReSharper disable InconsistentNaming
        // ReSharper disable UnusedMember.Global

        Null = 0,                  // Null / invalid value
        /// <summary>
        /// Gaps between the codes are intentional; no other values are defined here.
        /// </summary>
        Int16 = 6,                 // 16-bit signed integer
        Int32 = 8,                 // 32-bit signed integer
        Float16 = 11,              // Floating point, 16-bit
        Float32 = 12,              // Floating point, 32-bit
        Float64 = 13,              // Floating point, 64-bit
        Digital = 101,             // Digital (discrete) system state
        Blob = 102,                // Self-descriptive variable-length binary events
        Timestamp = 104,           // Date and time
        String = 105,              // 7-bit ASCII character string
                                   // ReSharper restore InconsistentNaming
                                   // ReSharper restore UnusedMember.Global
    }
}
