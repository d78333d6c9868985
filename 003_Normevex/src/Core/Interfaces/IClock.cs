using System;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// A source of the current time.
    /// </summary>
    public interface IClock
    {
        DateTime Now { get; }

        DateTime UtcNow { get; }
    }
}
