/*
 * Configures an orbit timebase factory for rod position: the stores and references go to the base,
 * and rod-position factories are set up for the orbit trace and for the X and Y traces.
 */
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.CoreDisplay.Factory.Traces;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Factory
{
    public class RodPositionOrbitTimebaseFactory : OrbitTimebaseFactory
    {
        public RodPositionOrbitTimebaseFactory(IProvider provider, IStore preferenceStore, IStore locationStore, IActiveReferenceData references) : base(provider, preferenceStore, locationStore, references)
        {
            OrbitTraceFactory = new RodPositionOrbitTraceFactory(provider, "OrbitTrace");
            // The X and Y traces are built as scalar traces on raw data, each with its own channel
            // type and name.
            XTraceFactory = new RodPositionScalarTraceFactory(provider, PlotTypes.RawData, OrbitTraceTypes.X, "X");
            YTraceFactory = new RodPositionScalarTraceFactory(provider, PlotTypes.RawData, OrbitTraceTypes.Y, "Y");
        }
    }
}
