/*
 * Raises a StopEvent, paired with a Stop method.
 */
using System;

namespace Normevex.Core.Interfaces
{
    public interface IServiceEvents
    {
        event Action StopEvent;

        void Stop();
    }
}
