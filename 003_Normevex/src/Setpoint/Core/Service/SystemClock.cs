/*
 * Supplies the clock interface from the system's local and UTC time.
 */
using System;
using Normevex.Core.Interfaces;

namespace Setpoint.Core.Service
{
    public class SystemClock : IClock
    {
        public DateTime Now => DateTime.Now;

        public DateTime UtcNow => DateTime.UtcNow;
    }

}
