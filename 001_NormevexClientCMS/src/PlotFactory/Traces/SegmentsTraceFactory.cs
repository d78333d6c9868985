using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.DataConverters;

using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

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
			return TransformToSegments(aThrow, results);
		}

		protected override IEnumerable<Trace> Create(Location recipThrow, ScaleType xScaleType)
		{
			var results = base.Create(recipThrow, xScaleType);
			return TransformToSegments(recipThrow, results);
		}

		/// <summary>
		/// Each waveform trace is read through the crank angle segments chain and followed by its
		/// alert and danger limit traces; channels of the types above keep their full waveform.
		/// </summary>
		private IEnumerable<Trace> TransformToSegments(Location recipThrow, IEnumerable<Trace> traces)
		{
			var results = new List<Trace>();
			foreach (var trace in traces.Where(t => t != null))
			{
				results.Add(trace);
				var channelType = Container.Provider.GetAttributeValue(trace.PointId, "Channel Type", DateTime.MaxValue) as string;
				if (ChannelTypesNoSegment.Contains(channelType))
				{
					continue;
				}

				trace.NameId = PlotObjectsNames.SegmentsNameId;
				trace.ConverterTypeId = DataConverterReference.RecipCrankAngleType;
				results.Add(CreateLimitTrace(trace, PlotObjectsNames.SegmentAlertLimitNameId, LineStyle.AlertLimit));
				results.Add(CreateLimitTrace(trace, PlotObjectsNames.SegmentDangerLimitNameId, LineStyle.DangerLimit));
			}

			return results;
		}

		/// <summary>
		/// A limit trace reads the segments trace's waveform (for its time) and draws the limits of
		/// the channel's segmented measurements.
		/// </summary>
		private static Trace CreateLimitTrace(Trace segments, string nameId, LineStyle lineStyle)
		{
			var limit = segments.Clone();
			var relationships = segments.Relationships.Clone().ToList();
			limit.NameId = nameId;
			limit.TraceTitle = nameId.Translate();
			limit.LineStyle = (int)lineStyle;
			limit.ChildId = segments.PointId;
			limit.ConverterTypeId = DataConverterReference.RecipCrankAngleAlarmType;
			limit.Relationships = relationships;
			// The limit trace and its relationship copies get their own ids.
			Record.ReassignIds(new List<Record>().Append(limit).Append(relationships), false);
			return limit;
		}
	}
}
