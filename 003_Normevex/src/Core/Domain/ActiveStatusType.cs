using Normevex.Core.Model;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// Whether a status applies to a channel or to a measurement.
    /// </summary>
    public enum ActiveStatusType
    {
        ChannelStatus,
        MeasurementStatus
    }
}
