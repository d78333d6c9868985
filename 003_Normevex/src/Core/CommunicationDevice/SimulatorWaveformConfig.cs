/*
 * Plain data holder with seven settable properties and no logic, filled and read directly by
 * whatever uses it.
 */
using System;

namespace Normevex.Core.CommunicationDevice
{
    public class SimulatorWaveformConfig
    {
        public int Index { get; set; }
        public Guid Id { get; set; }
        public bool IsSynchronous { get; set; }
        public float DataRate { get; set; }
        public int Slot { get; set; }
        public int Channel { get; set; }
        public int Size { get; set; }
    }
}
