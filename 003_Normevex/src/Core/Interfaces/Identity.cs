using System;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Anything identified by a Guid; ID.AllMatch compares lists of them by Id.
    /// </summary>
    public interface Identity
    {
        Guid Id { get; }
    }
}
