/*
 * A disposable component with Start and Stop calls.
 */
using System;

namespace Normevex.Core.Interfaces
{
    public interface IRunnable : IDisposable
    {
        void Start();
        void Stop();
    }
}
