using System;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Threading
{
    /// <summary>
    /// Poller that stops its loop when disposed.
    /// </summary>
    public class DisposablePoller : Poller, IDisposablePoller
    {
        public DisposablePoller(int pollRate, string description)
            : base(pollRate, description)
        {
        }

        public DisposablePoller(Action action, int pollRate, string description)
            : base(action, pollRate, description)
        {
        }

        public void Dispose()
        {
            if (!PollerCancellationSource.IsCancellationRequested)
            {
                PollerCancellationSource.Cancel();
            }
        }
    }
}
