/*
 * Sets up the shared rod position base for orbit plots: an Orbit trace type over both axes,
 * "Double" and "Y" as the axis paths, no-data support on, and the RodPositionOrbit plot type,
 * which the base's supported list accepts.
 */
using Normevex.Client.CMS.DataConverters;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Factory.Traces;
using Scale = Normevex.Core.Domain.CMS.Scale;

namespace Normevex.Client.CMS.PlotFactory.Traces
{
    /// <summary>
    ///     Produces an orbit trace
    /// </summary>
    public class RodPositionOrbitTraceFactory : RodPositionTraceFactory
    {
        #region Construction
        public RodPositionOrbitTraceFactory(IProvider provider, string nameId)
            : base(provider,
                  OrbitTraceTypes.Orbit, "Double", "Y",
                  true, nameId, PlotTypes.RodPositionOrbit)
        {
            // Uses the rod position converter, with the x-scale fixed to crank angle.
            NormalConverter = DataConverterReference.RodPositionType;
            XScaleTypeId = ScaleType.RecipCrankAngleId;
        }
        #endregion
    }
}
