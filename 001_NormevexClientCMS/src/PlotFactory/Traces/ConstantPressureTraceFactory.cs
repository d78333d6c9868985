/*
 * Builds "Constant" pressure traces for a reciprocating throw, only from waveform entries whose
 * context location is null, since GetTrace returns null for any entry that has a channel. Each
 * trace links the throw, cylinder, waveform and speed. It takes its gauge pressure scale from the
 * plot type given at construction and uses the fabricated time converter.
 */
using System;
using System.Collections.Generic;

using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Client.CMS.DataConverters;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Factory.Traces;

namespace Normevex.Client.CMS.PlotFactory.Traces
{
    public class ConstantPressureTraceFactory : RecipTraceFactory
    {
		/// <summary>
		/// Set once in the constructor and used in GetTrace to select the gauge pressure scale,
		/// whereas the adiabatic factory fixes its plot type.
		/// </summary>
		private readonly PlotTypes plotType;

		public ConstantPressureTraceFactory(PlotTypes pt) : base(true) { plotType = pt; }
        protected override IEnumerable<Trace> Create(Location recipThrow, ScaleType xScaleType)
        {
            List<Trace> retval = new List<Trace>();
            foreach (var waveformInfo in recipThrow.GetWaveforms())
            {
                if (waveformInfo.Item1 == null || waveformInfo.Item1.IsSelected) // A null item1 is a virtual channel without a context location
                {
                    retval.Append(GetTrace(recipThrow, waveformInfo, xScaleType));
                }
            }
            return retval;
        }

        private Trace GetTrace(Location recipThrow, Tuple<Location, Guid<IAsset>, int, RecipChannelOptions> waveformInfo, ScaleType xScaleType)
        {
            Location aChannel = waveformInfo.Item1;
            int crankAngleOffset = waveformInfo.Item3;

            // The reverse of the adiabatic check: entries with a channel location are skipped, so
            // CreateTrace is always called here with a null channel.
            if (aChannel != null) return null;

            // Fixed title, not translated and identical for every trace this factory builds.
            string traceTitle = "Constant";

            // Use the waveforms from the throw as a whole
            List<Relationship> relationships = new List<Relationship>()
                    .AppendThrow(recipThrow)
                    .AppendCylinder(recipThrow, crankAngleOffset, "Cylinder")
                    .AppendWaveform(waveformInfo)
                    .AppendSpeed();

            ScaleType xScale = GetGaugePressureScaleType(plotType);

            var retval = CreateTrace(recipThrow, aChannel, Guid.Empty, traceTitle, relationships, xScale.UnitId, xScaleType);
            retval.SubUnit = SubUnits.Trending;
            retval.Scale = Scale.CreateFromScaleType(xScale);
            retval.ConverterTypeId = DataConverterReference.RecipFabricatedTimeType;
            retval.TraceTitle = traceTitle;

            return retval;

        }
    }

}
