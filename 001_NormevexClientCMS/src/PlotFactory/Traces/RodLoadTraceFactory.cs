/*
 * Builds the single rod load trace for a reciprocating throw: a relationship list is gathered,
 * CreateTrace makes the base trace, and its unit, scale, converter, title and x-axis are then set
 * to force-on-crank-angle values.
 */
using System; 
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Normevex.Client.CMS.DataConverters;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Factory.Traces;

namespace Normevex.Client.CMS.PlotFactory.Traces
{
	public class RodLoadTraceFactory : RecipTraceFactory
	{
		public const string RoadLoadTraceNameId = "RodLoad";

		public RodLoadTraceFactory() : base(false)
		{
		}

		protected override IEnumerable<Normevex.Core.Domain.CMS.Trace> Create(Location recipThrow, ScaleType xScaleType)
		{
			// The chained append extensions add the throw, cylinder and waveform relationships for
			// recipThrow to one list, in that order.
			var relationships = new List<Normevex.Core.Domain.Relationship>().AppendThrow(recipThrow).AppendCylinders(recipThrow).AppendWaveforms(recipThrow);
			var trace = CreateTrace(recipThrow, recipThrow, Guid.Empty, RoadLoadTraceNameId, relationships, Force.UnitId, xScaleType);
			trace.SubUnit = SubUnits.Percent;
			trace.Scale = Normevex.Core.Domain.CMS.Scale.CreateFromScaleType(Force);
			trace.UnitId = Force.UnitId;
			trace.ConverterTypeId = DataConverterReference.RodLoadCrankType;
			trace.TraceTitle = trace.NameId.Translate();
			// The x-axis is fixed to crank angle, whatever xScaleType was passed in.
			trace.XScaleTypeId = ScaleType.RecipCrankAngleId;
			trace.IsPrimary = false;
			yield return trace;
		}
	}
}
