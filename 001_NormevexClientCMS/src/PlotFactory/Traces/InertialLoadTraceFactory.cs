/*
 * Builds one inertial force trace per throw, like the gas force factory but without cylinder
 * relationships, only the throw and its waveforms. It shares the force scale, the crank rod load
 * converter and the TimeOffset path, and also fixes its x scale type to crank angle.
 */
using System;
using System.Collections.Generic;

using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Normevex.Core.Interfaces;
using Normevex.Client.CMS.DataConverters;
using Normevex.CoreDisplay.Factory.Traces;

namespace Normevex.Client.CMS.PlotFactory.Traces
{
    public class InertialLoadTraceFactory : RecipTraceFactory
    {
        public const string InertialLoadTraceNameId = "InertialForce";

        protected override IEnumerable<Trace> Create(Location recipThrow, ScaleType xScaleType)
        {
            var relationships = new List<Relationship>()
                .AppendThrow(recipThrow)
                .AppendWaveforms(recipThrow);

            var trace = CreateTrace(recipThrow, recipThrow, Guid.Empty, InertialLoadTraceNameId, relationships,
                Force.UnitId, xScaleType);

            trace.SubUnit = SubUnits.Trending;
            trace.Scale = Scale.CreateFromScaleType(Force);
            trace.UnitId = Force.UnitId;
            trace.ConverterTypeId = DataConverterReference.RodLoadCrankType;
            trace.XPath = "TimeOffset";
            trace.SupportsNoData = false;
            trace.TraceTitle = trace.NameId.Translate();
            // Assigned after CreateTrace, so whatever xScaleType was passed in, the trace ends up
            // with the crank angle scale type.
            trace.XScaleTypeId = ScaleType.RecipCrankAngleId;
            trace.IsPrimary = false;
            // Yielded lazily: nothing is built until the caller enumerates the result.
            yield return trace;
        }

        public InertialLoadTraceFactory() : base(false) { }
    }
}
