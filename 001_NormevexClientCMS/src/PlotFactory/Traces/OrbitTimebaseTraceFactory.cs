/*
 * Configures an orbit trace factory for time-based waveforms that reads TimeOffset values as
 * Double. It assigns the waveform converter for each of the plain, filtered, compensated and
 * filtered-compensated cases.
 */
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Client.CMS.DataConverters;
using Normevex.CoreDisplay.Factory.Traces;

namespace Normevex.Client.CMS.PlotFactory.Traces
{

    public class OrbitTimebaseTraceFactory : OrbitTraceFactory
    {
        public OrbitTimebaseTraceFactory(IProvider provider, OrbitTraceTypes traceType, string nameId)
            : base(provider, traceType, "TimeOffset", "Double", false, nameId)
        {
            // All four converters are assigned in the constructor body, after the base constructor
            // has run with the other arguments.
            NormalConverter = DataConverterReference.WaveformType;
            FilterConverter = DataConverterReference.WaveformFilterType;
            FilterCompensateConverter = DataConverterReference.WaveformFilterCompType;
            CompensateConverter = DataConverterReference.WaveformCompType;
        }
    }
}
