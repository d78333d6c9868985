/*
 * Turns a reciprocating throw and its channels into plot traces. The abstract RecipTraceFactory
 * decides whether a throw gets traces and fills in the common trace fields.
 * RecipWaveformTraceFactory supplies one trace per selected channel waveform, building each
 * trace's relationships with the RecipRelationshipExtensions chain and choosing its pressure or
 * preferred scale from the plot type it was created for.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Factory.Traces;

namespace Normevex.Client.CMS.PlotFactory.Traces
{
    public abstract class RecipTraceFactory : ITraceFactory
    {
        private readonly bool canCreateWaveformTraces;

        protected RecipTraceFactory (bool canCreateWaveformTraces = false)
        {
            this.canCreateWaveformTraces = canCreateWaveformTraces;
        }

        public IEnumerable<Trace> CreateTraces (Location recipThrow, ScaleType xScaleType)
        {
            var traces = new List<Trace> ();

            // Unless a subclass enables waveform traces, a throw whose cylinders report no head or
            // crank channel gets an empty list.
            if (canCreateWaveformTraces || recipThrow.HasCylinderPressure ())
            {
                traces.Append (Create (recipThrow, xScaleType));
            }

            return traces;
        }

        protected abstract IEnumerable<Trace> Create (Location recipThrow, ScaleType xScaleType);

        /// <summary>
        /// Each relationship's ParentId is overwritten with the new trace id, so the list passed in
        /// is modified and belongs to this trace. Without a point, the trace is named from the
        /// throw and its title is empty.
        /// </summary>
        protected static Trace CreateTrace (Location recipThrow, [CanBeNull]Location point, Guid containerId, string nameId, List<Relationship> relationships, Guid unitId, ScaleType xScaleType)
        {
            var traceId = Guid.NewGuid();

            relationships.ForEach (r => r.ParentId = traceId);

            return new Trace
            {
                Id = traceId,
                ContainerId = containerId,
                TraceTitle = point == null ? string.Empty : point.NameAndPath,
                Description = nameId,
                AssetName = point != null ? point.Name : recipThrow.Name,
                AssetPath = point != null ? point.Path : recipThrow.NameAndPath,
                PointId = point?.AssetId ?? Guid<IAsset>.Empty,
                NameId = nameId,
                Relationships = relationships,
                Active = true,
                UnitId = unitId,
                SubUnitId = 0,
                YPath = "Double",
                SupportsNoData = false,
                IsReversed = false,
                XScaleTypeId = xScaleType.Id,
                XPath = "TimeOffset",
                IsTraceTitleHidden = false
            };
        }

        protected static ScaleType Force => ScaleType.Resolve (ScaleType.CrankAngleForceId);

        /// <summary>
        /// Crank-angle and PV waveform plots get their own gauge pressure scales, while any other
        /// plot type logs a warning and uses the trend gauge pressure scale.
        /// </summary>
        protected static ScaleType GetGaugePressureScaleType (PlotTypes plotType)
        {
            switch (plotType)
            {
                case PlotTypes.RecipThrowWaveform:
                    return ScaleType.Resolve (ScaleType.CrankAngleGaugePressureId);
                case PlotTypes.RecipThrowWaveformPv:
                    return ScaleType.Resolve (ScaleType.DisplacedVolumeGaugePressureId);
                default:
                    Core.Log.AtWarning ("defaulting to trend gauge pressure scale type!", "GaugePressure");
                    return ScaleType.Resolve (ScaleType.GaugePressureId);
            }
        }
    }

    public class RecipWaveformTraceFactory : RecipTraceFactory
    {
        private readonly PlotTypes plotType;

        /// <summary>
        /// Passing true to the base constructor means CreateTraces always calls Create, even when
        /// the throw reports no cylinder pressure.
        /// </summary>
        public RecipWaveformTraceFactory (PlotTypes pt) : base (true)
        {
            this.plotType = pt;
        }

        /// <summary>
        /// Related channels are treated as order 0 with the Other option, so they take the
        /// preferred-scale path in GetTrace, and channels without a synchronous waveform are
        /// skipped.
        /// </summary>
        public virtual IEnumerable<Trace> CreateTracesFromRelatedChannels (Location aThrow, IList<Location> relatedChannels, ScaleType xScaleType)
        {
            var traces = new List<Trace> ();

            foreach (var channel in relatedChannels)
            {
                var waveform = Tuple.Create (
                    channel,
                    RecipRelationshipExtensions.GetSyncWaveform (channel.AssetId), 0,
                    RecipChannelOptions.Other);
                if (waveform.Item2 == Guid.Empty)
                {
                    continue;
                }

                traces.Append (GetTrace (aThrow, waveform, xScaleType));
            }

            return traces;
        }

        protected override IEnumerable<Trace> Create (Location recipThrow, ScaleType xScaleType)
        {
            var traces = new List<Trace> ();
            // Passing true asks for missing-channel placeholders, which carry the Head option and
            // therefore survive the PV filter below.
            var allRecipThrowWaveforms = recipThrow.GetWaveforms (true);
            var gPressure = allRecipThrowWaveforms.Where (x =>
            {
                switch (x.Item4)
                {
                    case RecipChannelOptions.Head:
                    case RecipChannelOptions.Crank:
                        return true;
                    default:
                        return false;
                }
            }).ToList ();
            // A PV plot keeps only head and crank pressure channels, while the crank-angle plot
            // keeps every channel.
            var waveforms = plotType == PlotTypes.RecipThrowWaveformPv ? gPressure : allRecipThrowWaveforms;
            foreach (var waveformInfo in waveforms)
            {
                // Placeholders with no location pass this test and reach GetTrace, which returns
                // null for them.
                if(waveformInfo.Item1 == null || waveformInfo.Item1.IsSelected)
                    traces.Append (GetTrace (recipThrow, waveformInfo, xScaleType));
            }

            return traces;
        }

        protected Trace GetTrace (Location recipThrow, Tuple<Location, Guid<IAsset>, int, RecipChannelOptions> waveformInfo, ScaleType xScaleType)
        {
            var (point, waveformGuid, order, channelOptions) = waveformInfo;
            if (point == null)
            {
                return null;
            }

            var assetName = point.Name;
            // The relationship order is throw, the cylinder of the same order under the name
            // "Cylinder", the channel's waveform, and then a speed reference found from the end of
            // that list.
            var relationships = new List<Relationship> ().AppendThrow (recipThrow)
                                                         .AppendCylinder (recipThrow, order, "Cylinder")
                                                         .AppendWaveform (waveformInfo)
                                                         .AppendSpeed ();

            ScaleType scaleType;
            switch (channelOptions)
            {
                case RecipChannelOptions.Head:
                case RecipChannelOptions.Crank:
                    scaleType = GetGaugePressureScaleType (plotType);
                    break;
                case RecipChannelOptions.Cylinder:
                case RecipChannelOptions.Other:
                    // The first preferred scale type whose plot type matches is used; if none
                    // matches, a warning is logged and the gauge pressure scale for this plot type
                    // is used instead.
                    var scaleTypes = Container.Provider.GetPreferred (waveformGuid, "", PreferenceType.ScaleType);
                    scaleType = scaleTypes is IList<ScaleType> scales ? scales.FirstOrDefault (x => x.PlotTypes == plotType) : null;
                    if (scaleType == null)
                    {
                        var gaugePressureScale = GetGaugePressureScaleType (plotType);
                        Core.Log.AtWarning ($"Found no scale type for point {point} on plot of type {plotType}; using {gaugePressureScale.DisplayName} fallback instead!");
                        scaleType = gaugePressureScale;
                    }
                    break;
                default:
                    throw new NotImplementedException ("Unknown channel option " + channelOptions.ToString ());
            }

            // The title is reset to the bare asset name after CreateTrace, replacing the
            // name-and-path title it sets for a point.
            var trace = CreateTrace (recipThrow, point, Guid.Empty, assetName, relationships, scaleType.UnitId, xScaleType);
            trace.SubUnit = SubUnits.Cyclic;
            trace.Scale = Scale.CreateFromScaleType (scaleType);
            trace.ConverterTypeId = DataConverters.DataConverterReference.RecipTimeType;
            trace.TraceTitle = assetName;

            return trace;
        }
    }
}
