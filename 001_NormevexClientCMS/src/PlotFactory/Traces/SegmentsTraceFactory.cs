using System.Collections.Generic;

using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.PlotFactory.Traces
{
	public partial class SegmentsTraceFactory : RecipWaveformTraceFactory
	{
		/// <summary>
		/// Channels of these types are not split into segments.
		/// </summary>
		readonly List<string> ChannelTypesNoSegment = new List<string> { "Recip Impact" , "Velocity" };

		public SegmentsTraceFactory(PlotTypes pt) : base(pt) { }

		public override IEnumerable<Trace> CreateTracesFromRelatedChannels(Location aThrow, IList<Location> relatedChannels, ScaleType xScaleType)
		{
			// The base class builds the full waveform traces first, and only then are they cut
			// into segments. Both entry points must keep this order.
			var results = base.CreateTracesFromRelatedChannels(aThrow, relatedChannels, xScaleType);
			var transformed = TransformToSegments(aThrow, results);
			return transformed;
		}

		protected override IEnumerable<Trace> Create(Location recipThrow, ScaleType xScaleType)
		{
			var results = base.Create(recipThrow, xScaleType);
			var transformed = TransformToSegments(recipThrow, results);
			return transformed;
		}
	}
}
