using Normevex.Core.Domain;
using System;

namespace Normevex.Core
{
    /// <summary>
    /// Defines an Event. Novel compared to regular AEM events in that it includes Source Module and Slot.
    /// </summary>
    public class PlotEvent
    {
        /// <summary>
        /// Time at which the event occurred; plotted events carry their source module, slot and
        /// channel alongside it.
        /// </summary>
        public DateTime EventTimestamp { get; set; }
        public object Element;
        public EventSeverity EventSeverity;
        public Direction EventDirection;
        public string EventType;
        public string Source;
        public int Slot;
        public int Channel { get; set; }
        public string Type;
    }
}
