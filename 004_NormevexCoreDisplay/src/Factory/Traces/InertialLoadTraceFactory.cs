/*
 * Builds the single inertial force trace for a reciprocating throw. It links the throw, each
 * synchronous channel waveform and one speed reference, but no cylinder assets. It uses the crank
 * angle force scale and the rod load converter, like the gas force trace. Passing false to the
 * base constructor means the trace is made only when the throw has cylinder pressure.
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
    ///     Inertial Load Trace Factory
    /// </summary>
    public class InertialLoadTraceFactory : RecipTraceFactory
    {
        /// <summary>
        ///     Default Constructor.
        /// </summary>
        public InertialLoadTraceFactory()
            : base(false)
        {
        }

        protected override IEnumerable<Trace> Create(Location recipThrow, ScaleType xScaleType)
        {
            // Unlike the gas force trace, no cylinder relationships are added. AppendWaveforms
            // ends with one speed relationship.
            var trs = new List<Relationship>().AppendThrow(recipThrow).AppendWaveforms(recipThrow);
            {
                // CreateTrace sets ParentId on every relationship in trs to this trace's new id.
                Trace t = CreateTrace(recipThrow.AssetId, Guid.Empty, recipThrow, "InertialForce", trs, Force.UnitId, xScaleType);
                t.SubUnit = SubUnits.AssetAttribute;
                var scale = Scale.CreateFromScaleType(Force);
                t.Scale = scale;
                t.UnitId = Force.UnitId;
                t.ConverterTypeId = DataConverterReference.RodloadCrankType;
                t.XPath = "TimeOffset";
                t.SupportsNoData = false;
                t.TraceTitle = t.NameId.Translate();
                // This replaces the x scale id that CreateTrace copied from xScaleType, so this
                // trace always uses recip crank angle whatever scale is requested.
                t.XScaleTypeId = ScaleType.RecipCrankAngleId;
                yield return t;
            }
        }

    }
}
