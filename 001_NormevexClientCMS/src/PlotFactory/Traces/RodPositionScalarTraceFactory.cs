/*
 * Sets up the rod position base for one-axis plots, horizontal (X) or vertical (Y), with
 * "TimeOffset" and "Double" as axis paths and no-data support off.
 */
using System;
using Normevex.Client.CMS.DataConverters;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Factory.Traces;
using Trace = Normevex.Core.Domain.CMS.Trace;

namespace Normevex.Client.CMS.PlotFactory.Traces
{
    /// <summary>
    /// Factory for producing horizontal or vertical rod position traces
    /// </summary>
    public class RodPositionScalarTraceFactory: RodPositionTraceFactory
    {
        #region Construction
        public RodPositionScalarTraceFactory(IProvider provider, PlotTypes plotType, OrbitTraceTypes traceType, string nameId)
            : base(provider, traceType, "TimeOffset", "Double", false, nameId, plotType)
        {
            // Orbit is rejected here, so only X or Y get past this check; the base constructor has
            // already rejected any plot type other than RodPositionScalar and RodPositionOrbit.
            if(traceType == OrbitTraceTypes.Orbit)
                throw new ArgumentException("RodPositionScalarTraceFactory can only produce OrbitTraceTypes.X and OrbitTraceTypes.Y plots", "traceType");
            NormalConverter = DataConverterReference.RecipOffsetTimeType;
            XScaleTypeId = ScaleType.RecipCrankAngleId;
        }
        #endregion
    }
}
