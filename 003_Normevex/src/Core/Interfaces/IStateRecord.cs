using System;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// A record of a machine's state branch (machine, states, inputs, definitions).
    /// </summary>
    public interface IStateRecord
    {
        Guid MachineId { get; }
    }
}
