/*
 * Builds orbit and time-waveform plots for a set of bearings and measurement points, reusing plots
 * already on screen where a match is found. RetrievePlots masks the requested flags and hands
 * BuildPlots to the base class, which decides whether to build or update. BuildPlots first makes
 * one orbit plot per bearing through AddOrbits and BuildOrbits, trying synchronous waveforms and
 * then, if none qualified or the preference asks for it, asynchronous ones. It then makes time
 * plots through BuildTimeContainers and BuildTime for points that are not recips and whose asset
 * ids are not in the orbit id list. Speed-reference relationships are attached to every X, Y and
 * time trace, and overlays are added while IsOverlayOn is set.
 */
using Normevex.Client.CMS.DataConverters;
using Normevex.Client.CMS.PlotFactory.Traces;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Client.CMS.PlotFactory
{
    public class OrbitTimebaseFactory: BaseFactory
    {
        /// <summary>
        /// Builds the combined orbit trace, and its relationship set is also used to pick the scale
        /// type for orbit and filtered time plots.
        /// </summary>
        protected OrbitTraceFactory OrbitTraceFactory { get; set; }
        /// <summary>
        /// X and Y are created as OrbitTimebaseTraceFactory instances but held through the base
        /// type, so Create dispatches to whatever that subclass defines.
        /// </summary>
        protected OrbitTraceFactory XTraceFactory { get; set; }
        protected OrbitTraceFactory YTraceFactory { get; set; }
        /// <summary>
        /// Relationship types whose child is taken as the X channel's waveform, used only to name
        /// the orbit trace when it is not filtered.
        /// </summary>
        private static readonly Guid[] XWaveformRelationshipTypes = new[] { DataReference.HasTimebaseWaveformA, DataReference.HasRawTimebaseWaveformA };
        /// <summary>
        /// Is false whenever IgnorePreferenceSetting is set, so the global show-all preference is
        /// then ignored and asynchronous waveforms are only used as a fallback.
        /// </summary>
        private static bool ShowAllWaveforms             => !IgnorePreferenceSetting && SpectrumPreference.GetGlobalPreference().IsShowAllWaveforms;

        /// <summary>
        /// Being true, BuildOrbits builds new plot descriptions from the first probe point's asset
        /// id instead of the bearing's, which matches the key AddOrbits uses when it looks up
        /// existing plots.
        /// </summary>
        public override bool IsSortSupported => true;

        public OrbitTimebaseFactory(IProvider provider, IStore preferenceStore, IStore locationStore, IActiveReferenceData references)
            : base(preferenceStore, provider, locationStore, references)
        {
            // Mask of the plot types this factory answers to; RetrievePlots ANDs incoming flags
            // against it, so any other bit is dropped before building.
            RelevantFlags = (uint)(PlotTypes.Time | PlotTypes.Orbit | PlotTypes.Max | PlotTypes.FilterCompensated | PlotTypes.MaxFilteredTimebase | PlotTypes.ObjectNoDataOrbit);
            OrbitTraceFactory = new OrbitTraceFactory(provider, OrbitTraceTypes.Orbit, "Double", "Y", true);
            XTraceFactory = new OrbitTimebaseTraceFactory(provider, OrbitTraceTypes.X, "X");
            YTraceFactory = new OrbitTimebaseTraceFactory(provider, OrbitTraceTypes.Y, "Y");
        }

        /// <summary>
        /// Entry point from the base class; the flags are narrowed before any building so later
        /// HasFlag checks only see bits this factory handles.
        /// </summary>
        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> originalPlots)
        {
            uint plotTypes = plotFlags & RelevantFlags;

            // Max stands for the full orbit-plus-time view: a request carrying only Max becomes
            // Max|Orbit|Time, so BuildPlots makes both orbit and time plots and AddOrbits looks
            // plots up as Max.
            if (((PlotTypes)plotTypes).HasFlag(PlotTypes.Max)) 
                plotTypes = plotTypes | (uint) PlotTypes.Orbit | (uint) PlotTypes.Time;

            // The builder lambda ignores its argument and closes over the already widened
            // plotTypes.
            return GetOrCreateOrUpdate(plotTypes, _ => BuildPlots(currentContext, locations, originalPlots, (PlotTypes)plotTypes), originalPlots);
        }

        /// <summary>
        /// Orbits are built before time plots because the time step excludes every channel whose
        /// asset id is in orbitLocations.
        /// </summary>
        private IList<Plot> BuildPlots(Location currentContext, FactoryLocations locations, IList<Plot> origPlots, PlotTypes types)
        {
            List<Plot> plots = new();
            List<Location> chanList = locations.Points.ToList();
            List<Guid<IAsset>> orbitLocations = new();

            if (types.HasFlag(PlotTypes.Orbit))
            {
                // Synchronous orbits come first; their channel ids feed the check that follows.
                orbitLocations.Append(AddOrbits(plots, origPlots, locations.Bearings.ToList(), types, WaveformSyncType.Synchronous));

                bool hasSyncOrbits = orbitLocations.Any();

                // Asynchronous orbits are only tried when no synchronous orbit channel was
                // recorded, unless show-all is on, in which case both kinds can appear for one
                // bearing.
                if (!hasSyncOrbits || ShowAllWaveforms)
                {
                    orbitLocations.Append(AddOrbits(plots, origPlots, locations.Bearings.ToList(), types, WaveformSyncType.Asynchronous));
                }
            }

            if (types.HasFlag(PlotTypes.Time))
            {
                // Points are kept only if their asset id is not an orbit channel and they are not
                // one of the recip locations, so no channel is drawn twice.
                var nonOrbitChannels = chanList.Where(l => orbitLocations.All(f => f != l.AssetId) && locations.Recips.All(e => e != l));
                BuildTimeContainers(origPlots.ToList(), plots, nonOrbitChannels.ToList(), locations.Waveforms.ToList(), types, false, GeneralPreference.GetGlobalPreference().NX);
            }

            // Every plot, whether reused or new, is tagged with the current context so the caller
            // can tell which location produced it.
            plots.ForEach( p => p.LocationId = currentContext.Id);

            return plots;
        }

        /// <summary>
        /// Returns the asset ids of both probe channels of each bearing that got an orbit plot;
        /// bearings skipped for any reason add nothing.
        /// </summary>
        private IList<Guid<IAsset>> AddOrbits(IList<Plot> plots, IList<Plot> origPlots, IList<Location> bearingLocations, PlotTypes flags, WaveformSyncType waveformType)
        {
            var orbitLocations = new List<Guid<IAsset>>();

            foreach (var bearingLocation in bearingLocations)
            {
                // The first and last child locations are taken as the two probe channels. Both
                // are null when the bearing has no children. With a single child, both points are
                // the same location.
                var location1 = bearingLocation.ChildLocations.FirstOrDefault();
                var location2 = bearingLocation.ChildLocations.LastOrDefault();

                // A bearing needs at least one child; in synchronous mode both channels must also
                // have a synchronous waveform, while asynchronous mode accepts any waveforms.
                if (location1 != null && location2 != null && !(waveformType == WaveformSyncType.Synchronous && (!HasSyncWaveform(location1) || !HasSyncWaveform(location2))))
                {
                    var orbitType = PlotTypes.Orbit;

                    // When time plots are also requested the orbit plot is stored as Max, so the
                    // lookup must use Max to find an existing plot of that kind.
                    if (flags.HasFlag(PlotTypes.Time))
                    {
                        orbitType = PlotTypes.Max;
                    }

                    // The key is the bearing's asset id plus the first channel's description,
                    // suffixed " Async" for asynchronous orbits, so sync and async plots for one
                    // bearing stay separate.
                    var orbitPlot = GetPlot(origPlots,
                                            orbitType, 
                                            bearingLocation.AssetId, 
                                            GetDescriptionDiscriminator(waveformType, location1.AssetId));

                    var orbitContainers = BuildOrbitTimebaseContainers(orbitPlot, bearingLocation, location1, location2, flags, waveformType);
                    
                    // An orbit is only shown when every trace in every container of the built plot
                    // has a speed reference; otherwise the bearing is logged and skipped, and its
                    // channels are not added to the returned ids, so they can still get time
                    // plots.
                    bool allContainersHaveSpeed = orbitContainers.All(p => p.Containers.All(c => c.Traces.All(t => t.HasSpeed)));
                    if (!allContainersHaveSpeed)
                    {
                        Log.AtInfo($"Suppressing orbit for bearing '{bearingLocation.Name}' because not all channels have a speed reference");
                        continue;
                    }
                    
                    plots.Append(orbitContainers);
                    orbitLocations.Add(location1.AssetId);
                    orbitLocations.Add(location2.AssetId);
                }
            }

            return orbitLocations;
        }

        /// <summary>
        /// Wraps BuildOrbits' single plot in a list so AddOrbits can check and add it like a plot
        /// collection.
        /// </summary>
        private List<Plot> BuildOrbitTimebaseContainers(Plot plot, Location bearing, Location point1, Location point2, PlotTypes plotTypes, WaveformSyncType waveformType)
        {
            var plots = new List<Plot>();
            plots.Add(BuildOrbits(plot, bearing, point1, point2, plotTypes, waveformType));
            return plots;
        }

        /// <summary>
        /// Assembles one orbit plot: a combined orbit trace in its own container, plus X and Y
        /// traces in two more containers. Returns null only when either probe point is null. A
        /// passed-in plot is updated in place; a null plot is replaced by a new one.
        /// </summary>
        public Plot BuildOrbits(Plot plot, Location bearing, Location point1, Location point2, PlotTypes plotFlags,
            WaveformSyncType waveformType = WaveformSyncType.Synchronous)
        {
            if (point1 == null || point2 == null)
                return null;

            // Filtering and compensation are dropped for asynchronous waveforms, so these plots
            // never get filtered titles, filtered speed references or filter flags.
            if (waveformType == WaveformSyncType.Asynchronous)
                plotFlags = plotFlags.RemoveFlag(PlotTypes.MaxFilteredTimebase).RemoveFlag(PlotTypes.FilterCompensated);

            var scaleTypeLocation = point1.AssetId;
            var isSynchronous = waveformType == WaveformSyncType.Synchronous;

            var nxFilter = GeneralPreference.GetGlobalPreference().NX;
            // The relationships built for the first point, using the global NX filter, decide the
            // scale type shared by all three traces.
            var relationshipTuple = OrbitTraceFactory.RelationshipBuilder(AssetProvider, plotFlags, point1.AssetId, nxFilter, true, true);
            var scaleType = GetScaleType(relationshipTuple.Item2, plotFlags, true);
            // The user-event relationship is passed as a delegate, so it is only fetched if the
            // factory asks for it, and it always comes from the first point.
            var xTrace = XTraceFactory.Create(plotFlags, bearing, point1, point2, () => GetUserEventRelationship(scaleTypeLocation, true), source: TimeSources.Default, isRecipTimebase: isSynchronous ,  scaleType: scaleType);
            var yTrace = YTraceFactory.Create(plotFlags, bearing, point1, point2, () => GetUserEventRelationship(scaleTypeLocation, true), source: TimeSources.Default, isRecipTimebase: isSynchronous, scaleType: scaleType);
            
            var orbitTrace = OrbitTraceFactory.Create(plotFlags, bearing, point1, point2, () => GetUserEventRelationship(scaleTypeLocation, true), source: TimeSources.Default, isRecipTimebase: isSynchronous, scaleType: scaleType);
            
            var plotTraces = new List<Trace> { orbitTrace, xTrace, yTrace };
            var isFiltered = plotFlags.HasFlag(PlotTypes.MaxFilteredTimebase);

            string xWaveformAsset = string.Empty;
            if (xTrace != null)
            {
                // Finds the first X relationship of either listed waveform type; with none,
                // Guid.Empty is passed to GetName.
                var xWaveformId = xTrace.Relationships.FirstOrDefault(r => XWaveformRelationshipTypes.Contains(r.TypeId))?.ChildId;
                xWaveformAsset = isFiltered ? nxFilter.ConvertToString() + "X Filtered" : AssetProvider.GetName(Guid<IAsset>.FromRaw(xWaveformId ?? Guid.Empty));
            }

            // Filtered orbits are titled from the filter setting followed by "X Filtered", others
            // by the X waveform's name; compensation appends " Comp", giving for example "...X
            // Filtered Comp".
            orbitTrace.TraceTitle = isFiltered ? nxFilter.ConvertToString() + "X Filtered" : xWaveformAsset;
            var isCompensated = plotFlags.HasFlag(PlotTypes.FilterCompensated);

            if (isCompensated)
                orbitTrace.TraceTitle += " Comp";

            var orbitType = PlotTypes.Orbit;
            var plotName = "Orbit";
            var isRecip = false;

            // The recip rod-position flag marks a full-size plot with a different name and type,
            // and it changes how BuildXYContainers assigns the X and Y channels.
            if (plotFlags.HasFlag(PlotTypes.ObjectReciprocatingRodPositionOrbitEnvelope))
            {
                isRecip = true;
                orbitType = PlotTypes.ObjectReciprocatingRodPositionOrbitEnvelope;
                plotName = "RecipRodPosition";
            }

            // Time overrides the recip type for the plot's type, so a recip request with Time
            // still becomes Max, though isRecip stays true.
            if (((PlotTypes)plotFlags).HasFlag(PlotTypes.Time)) 
                orbitType = PlotTypes.Max;

            // Asynchronous orbits carry the no-data flag in their type, for example
            // Orbit|ObjectNoDataOrbit or Max|ObjectNoDataOrbit.
            if (waveformType == WaveformSyncType.Asynchronous)
                orbitType |= PlotTypes.ObjectNoDataOrbit;

            var plotTitle = point1.Name + " " + point2.Name;
            var assetId = IsSortSupported ? point1.AssetId : bearing.AssetId;

            // Only new plots get a type, id, asset and description; a reused plot keeps its own,
            // while the fields below are refreshed on both.
            if (plot == null)
            {
                plot = new Plot(orbitType)
                {
                    Id = Guid.NewGuid(),
                    AssetId = bearing.AssetId,
                    Description = GetDescriptionDiscriminator(waveformType, in assetId),
                    AssetPath = bearing.NameAndPath,
                    NameId = plotName
                };
            }

            plot.IsCompensated = isCompensated;
            plot.IsFiltered = isFiltered;
            // For points "P1" and "P2" the title is "P1 P2" when synchronous and "P1 P2 (Async)"
            // otherwise.
            plot.Title = plotTitle + (isSynchronous ? "" : " (Async)");
            plot.AssetPath = bearing.NameAndPath;

            var scale = Scale.CreateFromScaleType(orbitTrace.ScaleType);
            // Points are passed by ref because BuildXYContainers may swap them so the first is the
            // X channel.
            var containers = BuildXYContainers(ref point1, ref point2, orbitType, scale, plot.Id, bearing.Name,
                isRecip);
            var containerTypeOrbit = containers.Item1;
            var containerTypeTime = containers.Item2;

            var containerOrbit = new Container
            {
                Id = Guid.NewGuid(),
                PlotId = plot.Id,
                NameId = plotName,
                ChildId = bearing.AssetId,
                Scale = scale,
                UnitId = scale.ScaleType.UnitId,
                PadAutoScale = true,
                Type = (int)orbitType == (int)PlotTypes.Max ? PlotTypes.Orbit : orbitType,
                NumberOfMajorTicks = 4,
                Name = bearing.Name,
                Title = bearing.Path
            };

            orbitTrace.AssetName = plotTitle;
            orbitTrace.NameId = "OrbitTrace";
            containerOrbit.Traces.Add(orbitTrace);
            orbitTrace.ContainerId = containerOrbit.Id;

            containerTypeOrbit.Traces.Add(xTrace);
            xTrace.ContainerId = containerTypeOrbit.Id;

            containerTypeTime.Traces.Add(yTrace);
            yTrace.ContainerId = containerTypeTime.Id;
            orbitTrace.ContainerId = containerOrbit.Id;

            // Without time traces the plot is half size; recip plots always use full size.
            plot.IsHalfPlot = !plotFlags.HasFlag(PlotTypes.Time);

            if (isRecip)
                plot.IsHalfPlot = false;

            // Plot components get the traces, then every relationship of each trace, then the X, Y
            // and orbit containers; only the orbit container goes into Containers.
            plot.PlotComponents.Append(plotTraces);
            plotTraces.Each(t => plot.PlotComponents.Append(t.Relationships));
            plot.PlotComponents.Add(containerTypeOrbit);
            plot.PlotComponents.Add(containerTypeTime);

            plot.PlotComponents.Add(containerOrbit);
            plot.Containers.Add(containerOrbit);

            // Recip rod-position plots get no speed reference; the others get speed references for
            // the X and Y points, which are also attached to those traces.
            if (plot.Type != PlotTypes.ObjectReciprocatingRodPositionOrbitEnvelope)
            {
                plot.PlotComponents.Append(AddSpeedReferenceForDynamicPlots(xTrace.PointId, xTrace, isFiltered));
                plot.PlotComponents.Append(AddSpeedReferenceForDynamicPlots(yTrace.PointId, yTrace, isFiltered));
            }

            // Each of the three traces gets an overlay named after its NameId plus "Overlay" in
            // its own container.
            if (IsOverlayOn)
            {
                AddOverlayTrace(plot, containerOrbit, orbitTrace, $"{orbitTrace.NameId}Overlay");
                AddOverlayTrace(plot, containerTypeOrbit, xTrace, $"{xTrace.NameId}Overlay");
                AddOverlayTrace(plot, containerTypeTime, yTrace, $"{yTrace.NameId}Overlay");
            }

            return plot;
        }
        
        /// <summary>
        /// Returns the X container first and the Y container second. Both share the scale and plot
        /// id, and an Orbit request gives them type Max. The orientation and direction attributes
        /// read at server time decide whether the two points have to swap.
        /// </summary>
        private Tuple<Container, Container> BuildXYContainers(ref Location point1, ref Location point2, PlotTypes containerType, Scale scale, Guid plotId, string name, bool isRecip)
        {
            var containerType1 = new Container
            {
                Id = Guid.NewGuid(),
                PlotId = plotId,
                ChildId = point1.AssetId,
                Scale = scale,
                UnitId = scale.ScaleType.UnitId,
                PadAutoScale = true,
                Type = containerType == PlotTypes.Orbit ? PlotTypes.Max : containerType,
                NumberOfMajorTicks = 4,
                ParentId = plotId
            };

            var containerType2 = new Container
            {
                Id = Guid.NewGuid(),
                PlotId = plotId,
                ChildId = point2.AssetId,
                Scale = scale,
                UnitId = scale.ScaleType.UnitId,
                PadAutoScale = true,
                Type = containerType == PlotTypes.Orbit ? PlotTypes.Max : containerType,
                NumberOfMajorTicks = 4,
                ParentId = plotId
            };

            float xChannelOrientationX = (float)AssetProvider.GetAttributeValue(containerType1.AssetId, "Orientation", AssetProvider.GetServerTime());
            var xChannelDirection = AssetProvider.GetAttributeValue(containerType1.AssetId, "Direction", AssetProvider.GetServerTime());
            var xChannelOrientationY = (float)AssetProvider.GetAttributeValue(containerType2.AssetId, "Orientation", AssetProvider.GetServerTime());
            var xChannelDirectionY = AssetProvider.GetAttributeValue(containerType2.AssetId, "Direction", AssetProvider.GetServerTime());

            Container outContainerType;
            Container outContainerType2;

            // For recip plots only the first channel's orientation counts: exactly 90 keeps the
            // order, any other value swaps containers and points.
            if (isRecip)
            {
                if(xChannelOrientationX == 90)
                {
                    outContainerType = containerType1;
                    outContainerType2 = containerType2;
                }
                else
                {
                    outContainerType = containerType2;
                    outContainerType2 = containerType1;

                    (point1, point2) = (point2, point1);
                }
            }
            else if (DataConverterHelpers.IsYChannel(xChannelOrientationX, (OrientationDirection)xChannelDirection, xChannelOrientationY, (OrientationDirection)xChannelDirectionY))
            {
                outContainerType = containerType2;
                outContainerType2 = containerType1;
                (point2, point1) = (point1, point2);
            }
            else
            {
                outContainerType = containerType1;
                outContainerType2 = containerType2;
            }

            // Names are set after the swap, so "X Point" always marks the container that ended up
            // first.
            outContainerType.NameId = "X Point";
            outContainerType.Name = name;

            outContainerType2.NameId = "Y Point";
            outContainerType2.Name = name;

            return Tuple.Create(outContainerType, outContainerType2);
        }

        /// <summary>
        /// Builds time plots for each waveform under each point, then for loose waveforms not
        /// already seen. Null results from BuildTime are dropped at the end. isRecipTimebase is
        /// passed unchanged to every BuildTime call.
        /// </summary>
        private void BuildTimeContainers(List<Plot> originalPlots, List<Plot> plots, IList<Location> points, IList<Location> waveformList, PlotTypes plotFlags, bool isRecipTimebase, NXFilters nxFilter)
        {
            var timePlots = new List<Plot>();
            var usedPoints = new List<Guid<IAsset>>();
            foreach (var point in points)
            {
                var wfs = AssetProvider.GetGuids(point.AssetId, NormevexAFElementType.Measurement);
                // Each measurement's "Is Synchronous" attribute is read once and stored by asset
                // id, so the loop below and allAsync use the same values.
                var waveformSyncStatusByAssetId = wfs.ToDictionary(wf => wf, wf => Convert.ToBoolean(AssetProvider.GetAttributeValue(wf, "Is Synchronous", AssetProvider.GetServerTime())));

                // A point with no measurements counts as all-async, since All over an empty set is
                // true.
                var allAsync = waveformSyncStatusByAssetId.Values.All(isSync => !isSync);
                var isNoDataOrbit = plotFlags.HasFlag(PlotTypes.ObjectNoDataOrbit);

                foreach (var wf in wfs)
                {
                    var usedPoint = false;

                    // Filtered or compensated variants are tried only for synchronous waveforms,
                    // and only when the request is not a no-data orbit.
                    if (waveformSyncStatusByAssetId[wf] && !isNoDataOrbit)
                    {
                        if (plotFlags.HasFlag(PlotTypes.MaxFilteredTimebase))
                        { 
                            // The filter path sends only filter bits, with no Time bit, so
                            // BuildTime takes its relationship-builder branch and picks a filtered
                            // converter; for example MaxFilteredTimebase|FilterCompensated gives
                            // the filtered, compensated converter.
                            var filterTypes = PlotTypes.MaxFilteredTimebase;

                            if (plotFlags.HasFlag(PlotTypes.FilterCompensated))
                                filterTypes |= PlotTypes.FilterCompensated;

                            // If the point has no amplitude element for the current NX filter, no
                            // filtered plot is made and the code below falls back to an unfiltered
                            // plot with the full flags.
                            if (HasAmplitudeForFilter(point.AssetId, nxFilter))
                            {
                                timePlots.Add(BuildTime(originalPlots, wf, allAsync, point, filterTypes, nxFilter, isRecipTimebase));
                                usedPoint = true;
                            }
                        }
                        else if (plotFlags.HasFlag(PlotTypes.FilterCompensated))
                        {
                            timePlots.Add(BuildTime(originalPlots, wf, allAsync, point, PlotTypes.FilterCompensated, nxFilter, isRecipTimebase));
                            usedPoint = true;
                        }
                    }

                    if (!usedPoint)
                    {
                        timePlots.Add(BuildTime(originalPlots, wf, allAsync, point, plotFlags, nxFilter, isRecipTimebase));
                    }
                    // Every waveform met here is recorded, whether or not BuildTime returned a
                    // plot, so the second loop never repeats it.
                    usedPoints.Add(wf);
                }
            }

            // Waveforms not under any point handled above get a plot under their parent element,
            // with useAnyWaveforms set so asynchronous ones are not filtered out; waveforms whose
            // parent element is missing are skipped.
            foreach (var wf in waveformList)
            {
                if (!usedPoints.Any(u => u == wf.AssetId))
                {
                    var parentId = AssetProvider.GetParent(wf.AssetId);
                    var point = AssetProvider.GetElement(parentId);

                    if (point != null)
                        timePlots.Add(BuildTime(originalPlots, wf.AssetId, true, point, plotFlags, nxFilter, isRecipTimebase));
                }
            }
        
            plots.Append(timePlots.Where(c => c != null));
        }

        /// <summary>
        /// Builds one time plot for a single waveform, or returns null when the waveform must not
        /// be shown. The converter is chosen from sync status and flags, and an existing plot is
        /// reused when found in originalPlots.
        /// </summary>
        public Plot BuildTime(List<Plot> originalPlots, in Guid<IAsset> wf, bool useAnyWaveforms, Location point, PlotTypes plotTypes, NXFilters nxFilter, bool isRecipTimebase = false)
        {
            bool isSyncWaveform = Convert.ToBoolean(AssetProvider.GetAttributeValue(wf, "Is Synchronous", AssetProvider.GetServerTime()));

            // Default relationship: the waveform itself as timebase waveform at order 0; it is
            // kept unless the synchronous, non-Time branch replaces it.
            var wfRelationship = new Tuple<Guid<IAsset>, List<Relationship>>(wf,
                new List<Relationship>
                {
                    new()
                    {
                        Id = Guid.NewGuid(),
                        ChildId = wf,
                        TypeId = DataReference.HasTimebaseWaveform,
                        Order = 0
                    }
                });

            bool filtered = false;
            bool compensated = false;

            if (!isSyncWaveform)
            {
                // Strip out filtering flags
                plotTypes = plotTypes.RemoveFlag(PlotTypes.MaxFilteredTimebase).RemoveFlag(PlotTypes.FilterCompensated);
            }

            var isNoDataWaveform = plotTypes.HasFlag(PlotTypes.ObjectNoDataOrbit);

            // A no-data request only applies to asynchronous waveforms, so a synchronous waveform
            // gets no plot.
            if (isNoDataWaveform && isSyncWaveform)
            {
                return null;
            }

            // An asynchronous waveform on a normal request is only shown when the show-all
            // preference is on or the caller allows any waveform.
            if (!isNoDataWaveform && !isSyncWaveform && !ShowAllWaveforms && !useAnyWaveforms)
            {
                return null;
            }
            
            var converterType = DataConverterReference.TimeType;

            // Only synchronous waveforms requested without Time go through the relationship
            // builder; with Time set the plain time converter and default relationship stay.
            if (isSyncWaveform && !plotTypes.HasFlag(PlotTypes.Time))
            {
                wfRelationship = OrbitTraceFactory.RelationshipBuilder(AssetProvider, plotTypes, point.AssetId, nxFilter, true, true);

                if (wfRelationship != null)  
                { 
                    filtered = plotTypes.HasFlag(PlotTypes.MaxFilteredTimebase);

                    // Converters: filtered plus compensated gives TimeFilterCompFilter, filtered
                    // alone TimeFilter, compensated alone TimeCompFilter, and nothing gives the
                    // plain Time converter.
                    if (filtered)
                    {
                        converterType = DataConverterReference.TimeFilterType;

                        if (plotTypes.HasFlag(PlotTypes.FilterCompensated))
                        {
                            converterType = DataConverterReference.TimeFilterCompFilterType;
                            compensated = true;
                        }
                    }
                    else if (plotTypes.HasFlag(PlotTypes.FilterCompensated))
                    {
                        converterType = DataConverterReference.TimeCompFilterType;
                        compensated = true;
                    }
                }
                
            }

            // A recip timebase always uses the recip converter, overriding any filter choice
            // above, though the filtered and compensated flags stay set.
            if (isRecipTimebase)  
            {
                converterType = DataConverterReference.RecipTimeType;
            }

            // A null result from the relationship builder means no plot is made.
            if (wfRelationship != null)
            {
                wfRelationship.Item2.Append(GetUserEventRelationship(wf, true));

                // The description carries " Async" for asynchronous waveforms, which keeps their
                // plots apart from synchronous ones when looking them up by waveform asset id.
                var descriptionDiscriminator = GetDescriptionDiscriminator(isSyncWaveform ? WaveformSyncType.Synchronous : WaveformSyncType.Asynchronous, point.AssetId);
                var wfLoc = AssetProvider.GetElement(wf);
                var plot = GetPlot(originalPlots, PlotTypes.Time, wfLoc.AssetId, descriptionDiscriminator);

                // New plots for asynchronous waveforms get type Time|ObjectNoDataOrbit, plain Time
                // otherwise; reused plots keep their type.
                if (plot == null)
                    plot = new Plot(isSyncWaveform ? PlotTypes.Time : PlotTypes.Time | PlotTypes.ObjectNoDataOrbit)
                    {
                        Id = Guid.NewGuid(),
                        AssetId = wfLoc.AssetId,
                        Description = descriptionDiscriminator,
                        AssetPath = wfLoc.NameAndPath,
                        NameId = "Time"
                    };

                plot.IsFiltered = filtered;
                plot.IsCompensated = compensated;
                // Title joins point and waveform names with a backslash, for example
                // "Point\Waveform".
                plot.Title = point.Name + @"\" + wfLoc.Name;

                var isHydro = IsHydroChannel(point);

                // The scale type is always worked out as for Max, with the hydro flag from the
                // point's category.
                var scaleType = GetScaleType(wfRelationship.Item2, PlotTypes.Max, true, isHydro: isHydro);
                var containerOrbit = new Container();
                containerOrbit.Id = Guid.NewGuid();
                containerOrbit.PlotId = plot.Id;
                containerOrbit.NameId = "TimeContainer";
                containerOrbit.Name = point.Name;
                containerOrbit.Title = point.Path;
                containerOrbit.PadAutoScale = true;
                containerOrbit.Type = PlotTypes.Time;
                containerOrbit.NumberOfMajorTicks = 4;
                containerOrbit.ChildId = point.AssetId;
                containerOrbit.Scale = Scale.CreateFromScaleType(scaleType);
                containerOrbit.UnitId = scaleType.UnitId;
                
                var pointType = CreateTrace(wfRelationship.Item1, containerOrbit.Id, point, new Palette(), "TimeTrace", wfRelationship.Item2, Scale.CreateFromScaleType(scaleType), defaultIfFailed: false);

                pointType.IsHydro = IsHydroChannel(point);
                // The trace takes its X values from the TimeOffset field.
                pointType.XPath = "TimeOffset";
                pointType.SupportsNoData = false;
                containerOrbit.Traces.Add(pointType);

                // The title uses the filter string followed by "X Filtered" when the plot is
                // filtered, the waveform name otherwise.
                pointType.TraceTitle = !plot.IsFiltered ? wfLoc.Name : $"{nxFilter.ConvertToString()}X Filtered";
                pointType.ConverterTypeId = converterType;

                // Recip timebase traces use a crank-angle X scale instead of time.
                if (isRecipTimebase)
                {
                    pointType.XScaleTypeId = ScaleType.RecipCrankAngleId;
                }
                
                pointType.SubUnitId = GetFillHeaderSubunit(scaleType);
                plot.PlotComponents.Add(containerOrbit);
                plot.Containers.Add(containerOrbit);
                plot.PlotComponents.Add(pointType);

                var parentId = AssetProvider.GetParent(wfRelationship.Item1);
                // The speed reference comes from the waveform's parent and is merged into the
                // trace's relationships, so it must run before those relationships are added to
                // the plot below.
                AddSpeedReferenceForDynamicPlots(parentId, pointType, filtered);

                plot.PlotComponents.Append(pointType.Relationships);
                if (IsOverlayOn)
                {
                    AddOverlayTrace(plot, containerOrbit, pointType, $"{pointType.NameId}Overlay");
                }
                return plot;
            }
            return null;
        }

        /// <summary>
        /// Null-safe: a null location or category list yields false.
        /// </summary>
        private static bool IsHydroChannel(Location chan)
        {
            return chan?.CategoryStrings != null && chan.CategoryStrings.Contains("Setpoint.Category.Element.HydroChannel");
        }

        /// <summary>
        /// Appends " Async" to the asset's description for asynchronous waveforms, so "D" becomes
        /// "D Async" while synchronous stays "D".
        /// </summary>
        private string GetDescriptionDiscriminator(WaveformSyncType waveformType, in Guid<IAsset> assetId)
        {
            return GetDescription(assetId) + (waveformType == WaveformSyncType.Synchronous ? "" : " Async");
        }

        /// <summary>
        /// Returns 1 when the scale's unit set is acceleration or velocity, 0 for any other unit
        /// set.
        /// </summary>
        public static int GetFillHeaderSubunit(ScaleType scaleType)
        {
            var unitSetId = Guid<UnitSet>.FromRaw(scaleType.UnitSetId);

            return UnitSet.IsAcceleration(ref unitSetId) || UnitSet.IsVelocity(ref unitSetId) ? 1 : 0;
        }

        /// <summary>
        /// True only when an amplitude element for this filter exists, meaning its id is not empty.
        /// </summary>
        private bool HasAmplitudeForFilter(in Guid<IAsset> assetId, NXFilters nxFilter)
        {
            var nxxAmplitudeId = GetNxAmplitudeElementId(AssetProvider, assetId, nxFilter);
            return (Guid)nxxAmplitudeId != Guid.Empty;
        }

        /// <summary>
        /// Gets speed-reference relationships for the single measurement, re-types them as trace
        /// speed references owned by the trace, and sets the trace's relationships to a new list
        /// that adds them to the old ones. The same relationships are returned so callers can also
        /// add them to the plot's components.
        /// </summary>
        private static IEnumerable<Relationship> AddSpeedReferenceForDynamicPlots(in Guid<IAsset> measurementId, Trace trace, bool isFiltered = false, bool hasMany = false)
        {
            var speedReferenceRelationships = GetSpeedReferenceRelationships(new List<Guid<IAsset>> { measurementId }, hasMany, isFiltered).ToList();

            speedReferenceRelationships.Each(s =>
            {
                s.RelationshipType = RelationshipTypes.TraceSpeedReference;
                s.ParentId = trace.Id;
            });

            trace.Relationships = new List<Relationship>(trace.Relationships).Append(speedReferenceRelationships).ToList();
            
            return speedReferenceRelationships;
        }
    }
}
