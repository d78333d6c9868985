/*
 * Describes a poller with a Start call, a settable integer PollRate, and Loop and EndLoop methods
 * that each take an Action.
 */
using System;

namespace Normevex.Core.Interfaces
{
    public interface IPoller
    {
        void Start();

        void Loop(Action action);

        int PollRate
        {
            get;
            set;
        }

        void EndLoop(Action action);
    }
}
