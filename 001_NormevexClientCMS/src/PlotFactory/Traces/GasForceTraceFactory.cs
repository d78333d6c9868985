/*
 * Builds a single gas force trace per throw, tied to the throw itself rather than to one channel.
 * Its relationships cover the throw, all of its cylinders and all of its waveforms. It uses the
 * force scale, the crank rod load converter and TimeOffset as the x path.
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
    public class GasForceTraceFactory : RecipTraceFactory
    {
        public const string GasForceTraceNameId = "GasForce";

        protected override IEnumerable<Trace> Create(Location recipThrow, ScaleType xScaleType)
        {
            ScaleType scale = Force;

            var relationships = new List<Relationship>()
                .AppendThrow(recipThrow)
                .AppendCylinders(recipThrow)
                .AppendWaveforms(recipThrow);

            var trace = CreateTrace(recipThrow, recipThrow, Guid.Empty, GasForceTraceNameId, relationships,
                scale.UnitId, xScaleType);

            trace.SubUnit = SubUnits.Trending;
            trace.Scale = Scale.CreateFromScaleType(scale);
            trace.UnitId = scale.UnitId;
            trace.ConverterTypeId = DataConverterReference.RodLoadCrankType;
            trace.XPath = "TimeOffset";
            trace.SupportsNoData = false;
            trace.TraceTitle = trace.NameId.Translate();
            trace.IsPrimary = false;
            // Create is an iterator, so the trace is only built when the caller enumerates the
            // returned sequence.
            yield return trace;
        }

        /// <summary>
        /// Passes false to the base constructor, whereas the pressure trace factories pass true.
        /// </summary>
        public GasForceTraceFactory() : base(false) { }

    }
}
