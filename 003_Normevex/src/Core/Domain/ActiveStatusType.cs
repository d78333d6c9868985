using Normevex.Core.Model;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// Which status flags a status display takes into account.
    /// </summary>
    public enum ActiveStatusType
    {
        ChannelStatus,
        MeasurementStatus,
        ActiveStatus,
        Active,
        Inactive,
        Status,
        Event,
        ExceedanceLevel,
        FilterAndChannel,
        TimedActive,
        Timeline
    }
}
