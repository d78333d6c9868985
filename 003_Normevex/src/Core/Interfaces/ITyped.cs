using System;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// A record whose kind is given by the Id of a type record (ChannelType, MeasurementType, ...).
    /// </summary>
    public interface ITyped
    {
        Guid TypeId { get; set; }
    }
}
