/*
 * A Record that holds one channel together with its module, its asset name and five
 * MeasurementDisplay values, one for each measurement kind; it has only settable properties and no
 * logic.
 */
using Normevex.Core.Client.Display;
using Normevex.Core.Domain;
using Normevex.Core.Model;

namespace Setpoint.Core.Domain
{
    public class DisplayView : Record
    {
        public Channel Channel { get; set; }
        public MeasurementDisplay Direct { get; set; }
        public MeasurementDisplay DC { get; set; }
        public MeasurementDisplay Speed { get; set; }
        public MeasurementDisplay OneXAmp { get; set; }
        public MeasurementDisplay OneXPhase { get; set; }
        public Module Module { get; set; }
        public string Asset { get; set; }
    }
}
