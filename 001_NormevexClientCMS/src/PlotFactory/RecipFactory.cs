/*
 * Builds reciprocating-compressor plots from the throws and channel points passed in
 * `FactoryLocations`, one set of plots per compressor. `RetrievePlots` hands
 * `BuildPlotsPerCompressor` to the base `GetOrCreateOrUpdate`. That method merges the given throws
 * with throws reached through a channel's "Recip Reference ID" attribute and groups them by parent
 * compressor. For the Recip type, a compressor gets one plot per vibration trace, each with a main
 * container and a segments container. The displaced-volume type, and a Recip compressor with no
 * vibration traces, get a single plot built by `BuildPlotWithoutSegments`. Traces come from the
 * injected trace factories, dispatched on their concrete type, and the plot type fixed in the
 * constructor decides the X scale, the force scale and `RelevantFlags`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.PlotFactory.Traces;
using Normevex.CoreDisplay.Factory.Traces;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.Plots;

namespace Normevex.Client.CMS.PlotFactory
{
    /// <summary>
    /// Accepts only the `Recip` and `RecipDisplacedVolume` plot types, and the type never changes
    /// after construction because `Type` has a private setter.
    /// </summary>
    public class RecipFactory : BaseFactory
    {
        /// <summary>
        /// Every plot-building method loops over all of these and picks what to do by each
        /// factory's concrete type.
        /// </summary>
        private readonly IEnumerable<ITraceFactory> traceFactories;
        /// <summary>
        /// Starts as Recip, but the constructor always overwrites it through the `Type` setter.
        /// </summary>
        private PlotTypes type = PlotTypes.Recip;

        /// <summary>
        /// Resolved anew on each access. A trace whose unit equals this unit is treated as a
        /// pressure trace, and any other trace from a waveform factory as a vibration trace.
        /// </summary>
        private ScaleType pressureScaleType => ScaleType.Resolve(ScaleType.CrankAngleGaugePressureId);

        public PlotTypes Type
        {
            get => type;
            // Keeps `RelevantFlags` in step with the type, so `RetrievePlots` only passes on
            // request flags that belong to this plot type.
            private set
            {
                type = value;
                RelevantFlags = (uint)value;
            }
        }

        /// <summary>
        /// Resolved into a `ScaleType` each time traces are created, so every trace of a plot
        /// shares this X axis.
        /// </summary>
        public Guid XScaleTypeId { get; private set; }

        public RecipFactory(IProvider provider, IStore preferenceStore, IStore locationStore,
            IEnumerable<ITraceFactory> traces, IActiveReferenceData references, PlotTypes type) : base(preferenceStore,
            provider, locationStore, references)
        {
            // `Type` and `RelevantFlags` are assigned before the switch, so an unsupported type
            // still sets them before the exception reports that value.
            Type = type;
            traceFactories = traces;

            // Recip plots use a crank-angle X axis and displaced-volume plots a displaced-volume X
            // axis.
            XScaleTypeId = type switch
            {
                PlotTypes.Recip => ScaleType.RecipCrankAngleId,
                PlotTypes.RecipDisplacedVolume => ScaleType.RecipDisplacedVolumeId,
                _ => throw new ArgumentException($"Invalid plot type '{Type}' ", nameof(type))
            };
        }

        /// <summary>
        /// Used as the overlay name for main-container traces; the segments overlay uses it with
        /// "_Segments" appended.
        /// </summary>
        public static readonly string RecipOverlayTraceName = "OverlayRecipTrace";

        /// <summary>
        /// Masks the requested flags with this factory's type bit. The builder lambda ignores its
        /// argument and always rebuilds from the current locations, context and original plots.
        /// </summary>
        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext,
            FactoryLocations locations, IList<Plot> originalPlots) =>
            GetOrCreateOrUpdate(plotFlags & RelevantFlags, _ => BuildPlotsPerCompressor(locations, currentContext, originalPlots), originalPlots);

        /// <summary>
        /// Maps each throw AssetId to the channels that reference it, and returns the distinct
        /// throws through the out parameter. A channel is skipped if its attribute is not a Guid or
        /// names no element. A channel that references a RecipElement is filed under that element's
        /// parent, and only when that parent is a Recip throw. A reference of any other type
        /// is ignored.
        /// </summary>
        private IDictionary<Guid<IAsset>, IList<Location>> GetThrowRelatedChannels(IEnumerable<Location> points, out IList<Location> throws)
        {
            // Keyed by the throw's AssetId. The lists hold channel locations, and a channel is
            // added once per pass.
            var pointsDictionary = new Dictionary<Guid<IAsset>, IList<Location>>();
            throws = new List<Location>();

            foreach (var point in points)
            {
                // The attribute value is untyped, so a non-Guid value is filtered out just below.
                var attribute = AssetProvider.GetAttributeValue(
                    point.AssetId,
                    "Recip Reference ID");

                // The type pattern fails both for null and for a value of another type.
                if (attribute is not Guid guid) continue;

                var relatedIdentity = Guid<IAsset>.FromRaw(guid);
                var relatedElement = AssetProvider.GetElement(relatedIdentity);

                if (relatedElement == null) continue;

                Log.AtInfo(
                    $"channel {point.NameAndPath} is related to {relatedElement.NameAndPath}");

                // For example, channel A refs throw T (type Recip) and channel B refs element E
                // whose parent is T. The result is {T: [A, B]}, with T added to throws twice.
                switch (relatedElement.AssetType)
                {
                    // A direct reference to a throw files the channel under that throw's own id.
                    case NormevexAFElementType.Recip:
                        AddToDictionary(pointsDictionary, relatedIdentity, point);
                        throws.Add(relatedElement);
                        break;

                    case NormevexAFElementType.RecipElement:
                        // A RecipElement is one level below its throw, so the channel is filed
                        // under the parent's AssetId.
                        var parentElement = AssetProvider.GetElement(relatedElement.ParentId);
                        if (parentElement is { AssetType: NormevexAFElementType.Recip })
                        {
                            AddToDictionary(pointsDictionary, parentElement.AssetId, point);
                            throws.Add(parentElement);
                        }
                        break;
                }
            }

            // Removes the duplicates built up above, keeping the first location seen for each
            // AssetId; in the example, [T, T] becomes [T].
            throws = throws.DistinctBy(x => x.AssetId).ToList();

            return pointsDictionary;
        }

        private static void AddToDictionary(IDictionary<Guid<IAsset>, IList<Location>> dictionary,
            Guid<IAsset> throwId, Location channel)
        {
            // Appends to the existing list for a known throw, otherwise starts a one-item list.
            if (dictionary.ContainsKey(throwId))
            {
                dictionary[throwId].Add(channel);
                return;
            }

            dictionary.Add(throwId, new List<Location> { channel });
        }

        /// <summary>
        /// Combines supplied and channel-related throws, finds their compressors, and builds each
        /// compressor's plots with the builder that matches `Type`.
        /// </summary>
        private IList<Plot> BuildPlotsPerCompressor(FactoryLocations locations, Location context, IList<Plot> originalPlots)
        {
            var plots = new List<Plot>();

            // These throws come before the related ones in the merge, so on a shared AssetId the
            // DistinctBy keeps this location.
            var recipThrows = locations.Throws.ToList();

            //find related Recipe locations
            var relatedThrowChannelsLookup = GetThrowRelatedChannels(locations.Points, out var relatedThrows);

            //create a list of all trows
            var completeListOfThrows = recipThrows.Append(relatedThrows).DistinctBy(x => x.AssetId).ToList();

            // For example, throws T1 and T2 under C1 and T3 under C2 give parent ids [C1, C2].
            var throwParentIds = completeListOfThrows.Select(t => t.ParentId).Distinct().ToList();
            // Compressors are found by scanning every location in the store. A throw whose parent
            // id matches no stored location produces no plot.
            var recipCompressors = LocationStore.All(new Location()).Where(p => throwParentIds.Contains(p.AssetId)).ToList();

            foreach (var compressor in recipCompressors)
            {
                // A failure is caught per compressor, so one bad compressor is logged and the rest
                // are still built.
                try
                {
                    var compressorThrows = completeListOfThrows.Where(p => p.ParentId == compressor.AssetId)
                        .ToList();
                    // Recip plots are split per vibration trace; displaced-volume plots get one
                    // plot per compressor.
                    if (Type == PlotTypes.Recip)
                        plots.Append(BuildCrankAnglePlots(compressor, compressorThrows,
                            relatedThrowChannelsLookup, context, originalPlots));
                    else
                        plots.Append(BuildPlotWithoutSegments(compressor, compressorThrows,
                            context, originalPlots));
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to create recip plot");
                }
            }

            // Every returned plot, whether reused or new, ends up with the current context's
            // location id.
            plots.ForEach(p => p.LocationId = context.Id);
            return plots;
        }

        /// <summary>
        /// Picks the Y scale for both containers from the plot type: force for crank angle, gauge
        /// pressure for displaced volume.
        /// </summary>
        private ScaleType ForceScaleType
        {
            get
            {
                switch (Type)
                {
                    case PlotTypes.Recip:
                        return ScaleType.Resolve(ScaleType.CrankAngleForceId);
                    case PlotTypes.RecipDisplacedVolume:
                        return ScaleType.Resolve(ScaleType.DisplacedVolumeGaugePressureId);
                }

                // Any other type logs a warning and falls back to the trend gauge-pressure scale.
                Log.AtWarning("defaulting to trend Gauge Pressure scale type!", "Gauge Pressure");
                return ScaleType.Resolve(ScaleType.GaugePressureId);
            }
        }

        /// <summary>
        /// Builds one plot per vibration trace of the compressor's throws. The shared pressure and
        /// force traces of all its throws are drawn with each vibration trace.
        /// </summary>
        private IList<Plot> BuildCrankAnglePlots(Location recipCompressor,
            IList<Location> recipThrows, IDictionary<Guid<IAsset>, IList<Location>> relatedThrowChannelsLookup, Location context,
            IList<Plot> originalPlots)
        {
            var newPlots = new List<Plot>();

            var tuple = CreateVibrationTraces(recipThrows, relatedThrowChannelsLookup);
            var vibrationTraces = tuple.Item1;
            var segmentsVibrationTraces = tuple.Item2;

            // With no vibration traces, the compressor still gets one combined plot, built as for
            // displaced volume.
            if (vibrationTraces.IsEmptyList())
            {
                var plotWithoutSegments = BuildPlotWithoutSegments(recipCompressor, recipThrows, context, originalPlots);
                // Returns null when that combined plot found no traces.
                return plotWithoutSegments?.ToSingleElementList();
            }

            // Read once so the main and segments containers of every plot in this call use the
            // same scale type.
            var lockedScaleType = ForceScaleType;

            foreach (var vibTrace in vibrationTraces)
            {
                // An earlier plot is reused when its type and AssetId match the vibration trace's
                // point.
                var newPlot = GetPlot(originalPlots, Type, vibTrace.PointId);
                if (newPlot == null)
                {
                    newPlot = new Plot(Type);

                    newPlot.Types = (int)Type;
                    newPlot.AssetId = vibTrace.PointId;
                    newPlot.LocationId = context.Id;
                    newPlot.NameId = Type.Name();
                    newPlot.Title = recipCompressor.NameAndPath;
                    newPlot.AssetPath = recipCompressor.NameAndPath;
                }

                // A Recip plot always gets a new Id, even when reused, and both containers below
                // take that Id as their `PlotId`.
                newPlot.Id = Type == PlotTypes.Recip ? Guid.NewGuid() : newPlot.Id;
                // The trace name is appended directly to the compressor path, with no separator.
                newPlot.Title = recipCompressor.NameAndPath + vibTrace.Name;

                // One `Scale` instance serves both the main and segments containers of this plot.
                var scale = Scale.CreateFromScaleType(lockedScaleType);

                var mainContainer = new Container
                {
                    Id = Guid.NewGuid(),
                    AssetId = vibTrace.PointId,
                    PlotId = newPlot.Id,
                    NameId = "RodLoadContainer",
                    NumberOfMajorTicks = 4,
                    Type = Type,
                    Name = recipCompressor.Name,
                    Title = recipCompressor.NameAndPath,
                    ChildId = vibTrace.PointId,
                    Scale = scale,
                    UnitId = lockedScaleType.UnitId
                };

                // Rebuilt for each vibration trace, so the re-pointing by `GroupTraces` below
                // applies to this iteration's list.
                var sharedTraces = CreateSharedTraces(recipThrows);

                // Only the pressure-unit shared traces take on the vibration trace's point id,
                // name and path. Force and other shared traces keep their own.
                var traces = sharedTraces.Where(x => x.ScaleType.UnitId == pressureScaleType.UnitId).ToList();

                GroupTraces(traces, vibTrace);

                // The main container is added to the components, then the shared traces, then the
                // vibration trace.
                newPlot.PlotComponents
                    .Append(mainContainer)
                    .Append(sharedTraces)
                    .Append(vibTrace);

                newPlot.Containers.Add(mainContainer);

                // The same traces go into the main container, so the container and the plot's
                // components list them in the same order.
                var mainTraces = new List<Trace>();
                mainTraces.Append(sharedTraces).Append(vibTrace);
                mainContainer.Traces.Append(mainTraces);

                foreach (var trace in mainTraces)
                {
                    trace.ContainerId = mainContainer.Id;
                    newPlot.PlotComponents.Append(trace.Relationships);

                    // Unlike `BuildPlotWithoutSegments`, adiabatic traces are not excluded from
                    // overlays here.
                    if(IsOverlayOn)
                        AddOverlayTrace(newPlot, mainContainer, trace, RecipOverlayTraceName);
                }

                // Segment traces are matched by NameId; for a vibration trace with NameId "X",
                // this looks for "X_Segments" and, below, "X_SegmentDangerLimit" and
                // "X_SegmentAlertLimit".
                var segmentTrace = segmentsVibrationTraces.FirstOrDefault(s => s.NameId == vibTrace.NameId + "_Segments");

                if (Type == PlotTypes.Recip)
                {
                    var segmentsContainer = new Container
                    {
                        Id = Guid.NewGuid(),
                        AssetId = vibTrace.PointId,
                        PlotId = newPlot.Id,
                        NameId = "Segments",
                        NumberOfMajorTicks = 4,
                        Type = Type,
                        Name = recipCompressor.Name + "_Segments",
                        Title = recipCompressor.NameAndPath,
                        ChildId = vibTrace.PointId,
                        Scale = scale,
                        UnitId = lockedScaleType.UnitId
                    };

                    // Marks the vibration trace as the primary trace of this plot.
                    vibTrace.IsPrimary = true;

                    // The limit traces and the segments overlay are only looked for when the
                    // segment trace itself exists.
                    if (segmentTrace != null)
                    {
                        newPlot.PlotComponents.Append(segmentsContainer);
                        AppendTraceToPlot(newPlot, segmentsContainer, segmentTrace);

                        var segmentsDangerLimitTrace = segmentsVibrationTraces.FirstOrDefault(s => s.NameId == vibTrace.NameId + "_SegmentDangerLimit");

                        if (segmentsDangerLimitTrace != null)
                        {
                            AppendTraceToPlot(newPlot, segmentsContainer, segmentsDangerLimitTrace);
                        }

                        var segmentsAlertLimitTrace = segmentsVibrationTraces.FirstOrDefault(s => s.NameId == vibTrace.NameId + "_SegmentAlertLimit");

                        if (segmentsAlertLimitTrace != null)
                        {
                            AppendTraceToPlot(newPlot, segmentsContainer, segmentsAlertLimitTrace);
                        }

                        if(IsOverlayOn)
                            AddOverlayTrace(newPlot, segmentsContainer, segmentTrace, RecipOverlayTraceName + "_Segments");
                    }
                    else
                    {
                        // Without a segment trace, the segments container is still added, just
                        // empty.
                        newPlot.PlotComponents.Append(segmentsContainer);
                    }

                    // The segments container goes into `Containers` in both branches, after the
                    // main container.
                    newPlot.Containers.Add(segmentsContainer);
                }

                newPlots.Add(newPlot);
            }
            return newPlots;
        }

        /// <summary>
        /// Uses the same order as the main-container loop: assign the container, register the trace
        /// in the plot and the container, then add its relationships.
        /// </summary>
        private void AppendTraceToPlot(Plot newPlot, Container container,Trace trace)
        {
             trace.ContainerId = container.Id;
             newPlot.PlotComponents.Append(trace);
             container.Traces.Append(trace);
             newPlot.PlotComponents.Append(trace.Relationships);
        }

        /// <summary>
        /// Returns vibration traces (Item1) and segment traces (Item2). Both kinds come from each
        /// throw's own channels, plus any channels linked to it through `relatedChannelsLookup`.
        /// </summary>
        private Tuple<List<Trace>, List<Trace>> CreateVibrationTraces(IList<Location> recipThrows,
            IDictionary<Guid<IAsset>, IList<Location>> relatedChannelsLookup)
        {
            var crankLoadTraces = new List<Trace>();
            var segmentsTraces = new List<Trace>();

            // Resolved once here, since the X scale type does not change during the loop.
            var scaleType = ScaleType.Resolve(XScaleTypeId);

            foreach (var throwLocation in recipThrows)
            {
                foreach (var traceFactory in traceFactories)
                {
                    try
                    {
                        // Segment factories are checked first, and the `continue` stops a segment
                        // factory from also being handled as a waveform factory.
                        if (traceFactory is SegmentsTraceFactory segmentsTraceFactory)
                        {
                            var trace = segmentsTraceFactory.CreateTraces(throwLocation, scaleType);
                            segmentsTraces.Append(trace);

                            // Related-channel traces are added only when `GetThrowRelatedChannels`
                            // found channels for this throw.
                            if (!relatedChannelsLookup.ContainsKey(throwLocation.AssetId)) continue;
                            var relatedChannelTraces = relatedChannelsLookup[throwLocation.AssetId];
                            var relatedSegmentTrace = segmentsTraceFactory.CreateTracesFromRelatedChannels(throwLocation, relatedChannelTraces, scaleType);
                            segmentsTraces.Append(relatedSegmentTrace);

                            continue;
                        }

                        // Factories that are neither segment nor waveform factories add nothing
                        // here; `CreateSharedTraces` uses them.
                        if (traceFactory is RecipWaveformTraceFactory recipWaveformTraceFactory)
                        {
                            var trace = recipWaveformTraceFactory.CreateTraces(throwLocation, scaleType);
                            crankLoadTraces.Append(trace);

                            if (!relatedChannelsLookup.ContainsKey(throwLocation.AssetId)) continue;
                            var relatedChannelTraces = relatedChannelsLookup[throwLocation.AssetId];
                            var relatedRodLoadTraces =
                                recipWaveformTraceFactory.CreateTracesFromRelatedChannels(throwLocation,
                                    relatedChannelTraces, scaleType);
                            crankLoadTraces.Append(relatedRodLoadTraces);

                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception loses both this throw's own traces and its related traces
                        // from this factory, while other factories and throws carry on.
                        ex.Log("Failed to build trace");
                    }
                }
            }

            // Keeps the first trace per point and drops pressure-unit ones. For example, two
            // throws yielding a pressure trace and a vibration trace on point P keep a single P
            // vibration trace.
            var vibTraces = crankLoadTraces.DistinctBy(x => x.PointId)
                .Where(x => x.ScaleType.UnitId != pressureScaleType.UnitId).ToList();

            // Segment traces are not de-duplicated; `BuildCrankAnglePlots` picks the first match
            // by NameId.
            return Tuple.Create(vibTraces, segmentsTraces);
        }

        ///always shared
        ///  Gas Force
        ///  Gas Pressure
        ///  validation trace
        ///  inertial load   
        private List<Trace> CreateSharedTraces(IList<Location> recipThrows)
        {
            // Collects, across all throws, the traces drawn with every vibration trace of a
            // compressor.
            var pressureTraces = new List<Trace>();

            foreach (var throwLocation in recipThrows)
            {
                var waveforms = throwLocation.GetWaveforms(true);

                foreach (var traceFactory in traceFactories)
                {
                    try
                    {
                        // Resolved on every iteration; the X scale type does not change during the
                        // call.
                        var scaleType = ScaleType.Resolve(XScaleTypeId);

                        // Segment traces only go into the segments container, so they are never
                        // shared.
                        if (traceFactory is SegmentsTraceFactory)
                        {
                            continue;
                        } 
                        // Takes the pressure-unit part of the waveform output, the complement of
                        // what `CreateVibrationTraces` keeps as vibration traces.
                        if (traceFactory is RecipWaveformTraceFactory)
                        { 
                            pressureTraces.Append(traceFactory.CreateTraces(throwLocation, scaleType)
                                .Where(x => x.ScaleType.UnitId == pressureScaleType.UnitId).ToList());
                        }
                        else if (CheckShowEnabled(traceFactory))
                        {
                            // Gas force, inertial load and rod load factories contribute only when
                            // their preference is selected; other factories always contribute.
                            pressureTraces.Append(traceFactory.CreateTraces(throwLocation, scaleType));
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Failed to build shared trace");
                    }
                }
            }

            return pressureTraces;
        }

        /// <summary>
        /// Copies the main trace's point id, asset name and asset path onto each given trace, so
        /// the group reports under one point.
        /// </summary>
        private void GroupTraces(List<Trace> pressureTraces, Trace mainTrace)
        {
            foreach (var trace in pressureTraces)
            {
                trace.PointId = mainTrace.PointId;
                trace.AssetName = mainTrace.AssetName;
                trace.AssetPath = mainTrace.AssetPath;
            }
        }

        /// <summary>
        /// Builds one plot per compressor holding every enabled trace of all its throws in one main
        /// container. Segments are not split out per trace.
        /// </summary>
        private Plot BuildPlotWithoutSegments(Location recipCompressor, IList<Location> recipThrows, 
            Location context, IList<Plot> originalPlots)
        {
            //In Rod load the Id is the throw ID
            var firstThrow = recipThrows.FirstOrDefault()?.ChildLocations.FirstOrDefault();
            // Displaced-volume plots key on the first child of the first throw when one exists;
            // otherwise, and always for Recip, they key on the compressor.
            var assetId = recipCompressor.AssetId;

            if (Type == PlotTypes.RecipDisplacedVolume && firstThrow != null)
                assetId = firstThrow.AssetId;

            // Looks up an earlier plot by type and the chosen key, or creates one.
            var newPlot = GetPlot(originalPlots, Type, assetId) ?? new Plot(Type)
                {
                    Types = (int)Type,
                    AssetId = assetId,
                    LocationId = context.Id,
                    NameId = Type.Name(),
                    Title = recipCompressor.NameAndPath,
                    AssetPath = recipCompressor.NameAndPath
                 };

            // As in the per-trace builder, Recip plots get a fresh Id while displaced-volume plots
            // keep their existing one.
            newPlot.Id = Type != PlotTypes.Recip ? newPlot.Id : Guid.NewGuid();
            newPlot.Title = recipCompressor.NameAndPath;

            var lockedScaleType = ForceScaleType;

            var scale = Scale.CreateFromScaleType(lockedScaleType);

            // The container points at the compressor, not at a single channel.
            var mainContainer = new Container
            {
                Id = Guid.NewGuid(),
                AssetId = recipCompressor.AssetId,
                PlotId = newPlot.Id,
                NameId = "RodLoadContainer",
                NumberOfMajorTicks = 4,
                Type = Type,
                Name = recipCompressor.Name,
                Title = recipCompressor.NameAndPath,
                ChildId = recipCompressor.AssetId,
                Scale = scale,
                UnitId = lockedScaleType.UnitId
            };

            // This local has the same scale id as the class property of the same name.
            var pressureScaleType = ScaleType.Resolve(ScaleType.CrankAngleGaugePressureId);

            var recipChannelTraces = new List<Trace>();

            foreach (var throwLocation in recipThrows)
            {
                foreach (var traceFactory in traceFactories)
                {
                    try
                    {
                        var scaleType = ScaleType.Resolve(XScaleTypeId);

                        // Every factory runs here, segment and waveform factories included,
                        // subject only to the preferences in `CheckShowEnabled`.
                        if (CheckShowEnabled(traceFactory))
                        {
                            recipChannelTraces.Append(traceFactory.CreateTraces(throwLocation, scaleType));
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Failed to build trace");
                    }
                }
            }

            // With no traces, no plot is returned for this compressor.
            if (recipChannelTraces.Count == 0)
                return null;

            var pressureTraces = recipChannelTraces
                .Where(x => x.ScaleType.UnitId == pressureScaleType.UnitId).ToList();
            // Pressure traces are grouped under the first pressure trace. If no trace has the
            // pressure unit, no grouping is done.
            if (pressureTraces.Count > 0)
                GroupTraces(pressureTraces, pressureTraces.First());

            // The container is added first and then all traces, mirroring the order in
            // `Containers` and the container's trace list.
            newPlot.PlotComponents
                .Append(mainContainer)
                .Append(recipChannelTraces);

            newPlot.Containers.Add(mainContainer);

            mainContainer.Traces.Append(recipChannelTraces);

            foreach (var trace in recipChannelTraces)
            {
                trace.ContainerId = mainContainer.Id;
                newPlot.PlotComponents.Append(trace.Relationships);

                // Adiabatic traces, recognised by their name postfix, never get an overlay.
                if(IsOverlayOn && !IsAdiabaticTrace(trace))
                    AddOverlayTrace(newPlot, mainContainer, trace, RecipOverlayTraceName);
            }

            if (Type == PlotTypes.Recip)
            {
                // For Recip, an empty segments container is still added after the main container,
                // sharing its scale.
                var segmentsContainer = new Container
                {
                    Id = Guid.NewGuid(),
                    AssetId = recipCompressor.AssetId,
                    PlotId = newPlot.Id,
                    NameId = "Segments",
                    NumberOfMajorTicks = 4,
                    Type = Type,
                    Name = recipCompressor.Name + "_Segments",
                    Title = recipCompressor.NameAndPath,
                    ChildId = recipCompressor.AssetId,
                    Scale = scale,
                    UnitId = lockedScaleType.UnitId
                };

                newPlot.PlotComponents.Append(segmentsContainer);

                newPlot.Containers.Add(segmentsContainer);
            }

            return newPlot;
        }

        /// <summary>
        /// Matches by name: the trace name must end with the postfix reported by
        /// `AdiabaticPressureTraceFactory`.
        /// </summary>
        private bool IsAdiabaticTrace(Trace trace)
        {
            return trace.Name.EndsWith(AdiabaticPressureTraceFactory.GetPostfix());
        }

        private static bool CheckShowEnabled(ITraceFactory traceFactory)
        {
            // A missing preference counts as not selected, so gas force, inertial load and rod
            // load traces stay hidden; any other factory type is always shown.
            var showTrace = traceFactory switch
            {
                GasForceTraceFactory gasForce => ControlPreference.GetPreferenceOrDefault("ShowCrankAngleGasForce")
                    ?.IsSelected ?? false,
                InertialLoadTraceFactory inertial => ControlPreference
                    .GetPreferenceOrDefault("ShowCrankAngleInertialForce")?.IsSelected ?? false,
                RodLoadTraceFactory rodLoad => ControlPreference.GetPreferenceOrDefault("ShowCrankAngleRodLoad")
                    ?.IsSelected ?? false,
                _ =>
                    true
            };
            return showTrace;
        }
    }
}
