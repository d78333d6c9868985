/*
 * Specializes the orbit timebase factory for rod position plots by swapping in rod position trace
 * factories: one for the orbit trace, plus scalar X and Y trace factories labelled Horizontal and
 * Vertical. All three share the provider passed in, and the X and Y factories are tied to the
 * RodPosition plot type. Sorting is reported as unsupported.
 */
using Normevex.Client.CMS.PlotFactory.Traces;
using Normevex.CoreDisplay.Factory.Traces;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.Factory;

namespace Normevex.Client.CMS.PlotFactory
{
    public class RodPositionOrbitTimebaseFactory : OrbitTimebaseFactory
    {
        public override bool IsSortSupported => false;

        public RodPositionOrbitTimebaseFactory(IProvider provider, IStore preferenceStore, IStore locationStore,
            IActiveReferenceData references)
            : base(provider, preferenceStore, locationStore, references)
        {
            OrbitTraceFactory = new RodPositionOrbitTraceFactory(provider, "OrbitTrace");
            XTraceFactory =
                new RodPositionScalarTraceFactory(provider, PlotTypes.RodPosition, OrbitTraceTypes.X, "Horizontal");
            YTraceFactory = new RodPositionScalarTraceFactory(provider, PlotTypes.RodPosition, OrbitTraceTypes.Y,
                "Vertical");
        }
    }
}
