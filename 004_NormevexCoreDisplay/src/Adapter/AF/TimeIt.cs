using System;
using System.Diagnostics;

namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// Times a stretch of work: Reset starts the clock, Lap gives the time since the last Reset or
    /// Lap and starts the next lap.
    /// </summary>
    public class TimeIt
    {
        private readonly Stopwatch watch = new Stopwatch();

        public void Reset()
        {
            watch.Restart();
        }

        public TimeSpan Lap()
        {
            var elapsed = watch.Elapsed;
            watch.Restart();
            return elapsed;
        }
    }
}
