using System;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// A poller whose loop ends when it is disposed.
    /// </summary>
    public interface IDisposablePoller : IPoller, IDisposable
    {
    }
}
