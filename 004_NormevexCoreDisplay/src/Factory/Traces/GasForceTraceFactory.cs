/*
 * Builds the single gas force trace for a reciprocating throw. Its relationships link the throw,
 * every cylinder with a head or crank channel, and each synchronous channel waveform plus one
 * speed reference. Passing false to the base constructor means RecipTraceFactory.CreateTraces
 * calls Create only when the throw has cylinder pressure.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Model;

namespace Normevex.CoreDisplay.Factory.Traces
{
    /// <summary>
    /// Gas Force Trace Factory
    /// </summary>
    public class GasForceTraceFactory : RecipTraceFactory
    {

        /// <summary>
        /// Default Constructor.
        /// </summary>
        public GasForceTraceFactory() : base(false)
        {
        }

        protected override IEnumerable<Trace> Create(Location recipThrow, ScaleType xScaleType)
        {
            // AppendWaveforms already appends the speed relationship, so none is added here.
            var trs = new List<Relationship>().AppendThrow(recipThrow).AppendCylinders(recipThrow).AppendWaveforms(recipThrow);
            {
                // CreateTrace also points every relationship in trs at the new trace id, so trs
                // must not be shared with another trace.
                var t = CreateTrace(recipThrow.AssetId, Guid.Empty, recipThrow, "GasForce", trs, Force.UnitId, xScaleType);
                t.SubUnit = SubUnits.AssetAttribute;
                var scale = Scale.CreateFromScaleType(Force);
                t.Scale = scale;
                t.UnitId = Force.UnitId;
                // The converter uses the relationship names set above, such as Throw and
                // CylinderOne, to find its inputs.
                t.ConverterTypeId = DataConverterReference.RodloadCrankType;
                t.XPath = "TimeOffset";
                t.SupportsNoData = false;
                t.TraceTitle = t.NameId.Translate();
                yield return t;
            }
        }
    }
}
