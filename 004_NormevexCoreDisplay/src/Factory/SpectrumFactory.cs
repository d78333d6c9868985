/*
 * Builds spectrum-family plot models for a context's bearings, points and waveforms: single
 * spectra, cascade waterfalls or 3D waterfalls, chosen by the container type fixed at
 * construction. RetrievePlots masks the requested flags down to the ones this instance handles,
 * may force full spectrum on from the stored preference, and hands a per-type builder to
 * GetOrCreateOrUpdate. CreatePlots then walks three sources in a fixed order: bearing probe pairs
 * give full-spectrum plots, remaining points give one plot per chosen waveform, and leftover
 * waveforms give plots for their parent element. Lists of handled locations are shared between
 * those steps so that no point is plotted twice. isOverlayOn is set by RetrievePlots and read by
 * the plot builders, so those builders see the value from the latest RetrievePlots call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Model;
using Normevex.CoreDisplay.Plots;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using Normevex.Core.Logging;
using Normevex.Core.Client.Helpers;
using Normevex.CoreDisplay.DataConverters;

namespace Normevex.CoreDisplay.Factory
{

    public class SpectrumFactory : BaseFactory
    {
        /// <summary>
        /// Fixed at construction; it picks RelevantFlags and the X scale family, decides whether
        /// multi-waveform references and multi-spectrum converters are used, and is the type given
        /// to new plots and containers.
        /// </summary>
        private readonly PlotTypes containerType;
        /// <summary>
        /// Recomputed on every RetrievePlots call; CreateSpectrumPlot is public, so a direct caller
        /// gets whatever the last RetrievePlots left, which is false before any call.
        /// </summary>
        private bool isOverlayOn;
        public bool OverlayApplies { get; set; }

        public SpectrumFactory(IProvider provider, IStore preferenceStore, IStore locationStore, PlotTypes containerType, IActiveReferenceData references)
            : base(preferenceStore, provider, locationStore, references)
        {
            // Defaults to true, so the overlay then depends only on IsOverlayOn until a caller
            // clears this.
            OverlayApplies = true;
            this.containerType = containerType;
            // Only the Spectrum mask keeps SpectralAsync; for both waterfall kinds that flag is
            // dropped from the masked value RetrievePlots hands on.
            if (this.containerType == PlotTypes.Spectrum)
            {
                RelevantFlags = (uint)(PlotTypes.Spectrum | PlotTypes.Compensate |
                                PlotTypes.FullSpectrum | PlotTypes.Integrate |
                                PlotTypes.SpectralAsync);
            }
            else if (this.containerType == PlotTypes.CascadeWaterfall)
            {
                RelevantFlags = (uint)(PlotTypes.CascadeWaterfall | PlotTypes.Compensate |
                                PlotTypes.FullSpectrum | PlotTypes.Integrate);
            }
            else 
            {
                // Any container type other than Spectrum and CascadeWaterfall lands here and gets
                // the 3D waterfall mask.
                RelevantFlags = (uint)(PlotTypes.WaterfallSpectrum3D | PlotTypes.Compensate |
                                PlotTypes.FullSpectrum | PlotTypes.Integrate);
            }
        }
        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> origPlots)
        {
            // Returns an empty list rather than null when the request doesn't include this
            // factory's container type, so callers can merge results without a null check.
            if (!plotFlags.HasFlag(containerType))
            {
                return new List<Plot>();
            }

            // Both lists are created once per call and captured by the builder lambda, so entries
            // added during one CreatePlots invocation stay visible to any later invocation made
            // within the same GetOrCreateOrUpdate call.
            IList<Location> fullSpectrumLocations = new List<Location>();
            IList<Location> spectrumLocations = new List<Location>();
            // Copied into a List once so every builder invocation walks the same snapshot.
            List<Location> waveformLocations = locations.Waveforms.ToList();

            // Example: a request of Spectrum | Integrate | a flag outside RelevantFlags leaves
            // types = Spectrum | Integrate.
            uint types = plotFlags & RelevantFlags;
            // FirstOrDefault can give null when no preference is stored, hence the IsNotNull check
            // below.
            var spectrumPreference = All.AllStores[Stores.Preference].All(new SpectrumPreference()).FirstOrDefault();
            isOverlayOn = IsOverlayOn && OverlayApplies;
            // When IgnorePreferenceSetting is set the stored preference is skipped entirely;
            // otherwise a "show full spectrum" preference adds the flag even if the caller didn't
            // ask for it.
            if (!IgnorePreferenceSetting && spectrumPreference.IsNotNull() && spectrumPreference.IsShowFullSpectrum)
            {
                types |= (uint)PlotTypes.FullSpectrum;
            }
            // The base passes the type as a uint, which the lambda casts back to PlotTypes before
            // building.
            return GetOrCreateOrUpdate(types, type => CreatePlots(currentContext, locations, origPlots, (PlotTypes)type, fullSpectrumLocations, spectrumLocations, waveformLocations), origPlots);
        }

        /// <summary>
        /// The order of the three loops matters: full spectra come first so their probes are in
        /// fullSpectrumLocations before points are checked, and the points loop fills
        /// spectrumLocations before the waveform loop reads it.
        /// </summary>
        private IList<Plot> CreatePlots(Location currentContext, FactoryLocations locations, IList<Plot> origPlots, PlotTypes types, IList<Location> fullSpectrumLocations, IList<Location> spectrumLocations, List<Location> waveformLocations)
        {
            var plots = new List<Plot>();
            // Create plots for "Full Spectrum"
            if (types.HasFlag(PlotTypes.FullSpectrum))
            {

                // A bearing with no children makes First() throw InvalidOperationException; with a
                // single child, First and Last are the same location, so both probes are that one
                // point.
                foreach (Location bearing in locations.Bearings)
                {
                    Location point1 = bearing.ChildLocations.First();
                    Location point2 = bearing.ChildLocations.Last();

                    // Both probes must pass HasSyncWaveform before a full spectrum is attempted;
                    // otherwise the points fall through to single spectra below.
                    if (point1 != null && point2 != null &&
                        HasSyncWaveform(point1) && HasSyncWaveform(point2))
                    {
                        // A null result means the pair has no full spectrum (a voltage scale, or
                        // no waveform of the wanted kind); the points then fall through to single
                        // spectra below.
                        Plot fullplot = CreateFullSpectrumPlot(types, bearing, point1, point2, origPlots, containerType.Name());

                        if (fullplot != null)
                        {
                            // Full-spectrum plots take an unbounded sample count that the user
                            // can't change.
                            fullplot.SampleCount = int.MaxValue;
                            fullplot.AllowSampleCountChange = false;
                            // LocationId is the current context, not the bearing, so all plots
                            // built in one call share it.
                            fullplot.LocationId = currentContext.Id;
                            plots.Add(fullplot);
                            // Both probes are recorded so that the points loop skips them.
                            fullSpectrumLocations.Add(point1);
                            fullSpectrumLocations.Add(point2);
                        }
                    }
                }
            }

        foreach (Location location in locations.Points)
        {
            // The match is by AssetId rather than by reference, so a different Location object for
            // the same asset still counts as already plotted.
            bool alreadyIncluded =
                fullSpectrumLocations.Any(l => l.AssetId == location.AssetId);

            if (!alreadyIncluded)
            {
                // Recorded even when BuildSpectrumPlots yields nothing, so the waveform loop still
                // treats waveforms under this point as handled.
                spectrumLocations.Add(location);

                foreach (Plot plot in BuildSpectrumPlots(types, location,
                    containerType, origPlots, containerType.Name()))
                {
                    plot.LocationId = currentContext.Id;
                    plots.Add(plot);
                }
            }
        }

        foreach (Location location in waveformLocations)
        {
            // A waveform whose parent was already plotted, either as a single spectrum or as a
            // full-spectrum probe, is skipped.
            Guid wfParentId = AssetProvider.GetParent(location.AssetId);
            bool needFull =
                spectrumLocations.Any(l => l.AssetId == wfParentId) ||
                fullSpectrumLocations.Any(l => l.AssetId == wfParentId);
            if (!needFull)
            {
                // GetElement may return nothing for the parent; the waveform is then ignored.
                Location elementFromWaveformLocationParent = AssetProvider.GetElement(wfParentId);
                if (elementFromWaveformLocationParent.IsNotNull())
                {
                    // Adding the parent here keeps later waveforms of the same parent from
                    // building it again. Example: two waveforms under an unlisted point P; the
                    // first adds P and builds its plots, and the second finds P and is skipped.
                    spectrumLocations.Add(elementFromWaveformLocationParent);
                    foreach (Plot plot in BuildSpectrumPlots(types, elementFromWaveformLocationParent,
                        containerType, origPlots, containerType.Name()))
                    {
                        plot.LocationId = currentContext.Id;
                        plots.Add(plot);
                    }
                }
            }
        }

        return plots;
    }
        /// <summary>
        /// True for either waterfall kind; callers pass either containerType or a plot's own type.
        /// </summary>
        private bool HasManyWaveforms(PlotTypes types)
        {
            return types.HasFlag(PlotTypes.CascadeWaterfall) ||
                types.HasFlag(PlotTypes.WaterfallSpectrum3D);
        }

        /// <summary>
        /// Multi-waveform references are used only for waterfall containers with the Time source.
        /// Example: a cascade container with TimeSources.Speed gives HasSpectralWaveformA.
        /// </summary>
        private Guid WaveformReferenceA(TimeSources source)
        {
            if (HasManyWaveforms(containerType) && source == TimeSources.Time)
            {
                return DataReference.HasManyWaveformsA;
            }
            return DataReference.HasSpectralWaveformA;
        }

        /// <summary>
        /// Same rule as WaveformReferenceA, for the B side of a probe pair.
        /// </summary>
        private Guid WaveformReferenceB(TimeSources source)
        {
            if (HasManyWaveforms(containerType) && source == TimeSources.Time)
            {
                return DataReference.HasManyWaveformsB;
            }
            return DataReference.HasSpectralWaveformB;
        }

        /// <summary>
        /// Cascade wins over 3D when both flags are set, and anything else, including a plain
        /// Spectrum flag, maps to Spectrum; only these three values can come back.
        /// </summary>
        private static PlotTypes GetSpectralCategory(PlotTypes types)
        {
            if (types.HasFlag(PlotTypes.CascadeWaterfall))
            {
                return PlotTypes.CascadeWaterfall;
            }
            if (types.HasFlag(PlotTypes.WaterfallSpectrum3D))
            {
                return PlotTypes.WaterfallSpectrum3D;
            }
            return PlotTypes.Spectrum;
        }


        /// <summary>
        /// Returns null in two cases: either probe lacks a waveform of the wanted sync kind, or the
        /// preferred scale is in voltage. The name argument becomes the prefix of the container's
        /// NameId.
        /// </summary>
        private Plot CreateFullSpectrumPlot(PlotTypes types, Location bearing, Location point1, Location point2, IList<Plot> originalPlots, string name = "Time")
        {
            bool wantSync = WantsSync(types);
            // Compensation needs both the Compensate flag and a synchronous choice.
            bool isCompensated = IsCompensated(types, wantSync);
            // A pair without a waveform of the wanted kind on both probes has no full spectrum.
            Tuple<Guid, Guid> waveforms = GetWaveforms(point1, point2, wantSync);
            if (waveforms.Item1 == Guid.Empty || waveforms.Item2 == Guid.Empty)
            {
                return null;
            }

            // The returned plot holds the container just added to its PlotComponents, which the
            // next line picks up as the first container component.
            Plot newPlot = MakeFullSpectrumBasePlot(bearing, isCompensated, wantSync, name, originalPlots);

            Container container = newPlot.ContainerPlotComponents.First();
            // The container is also put in Containers, the collection UpdateClonedPlots walks.
            newPlot.Containers.Add(container);
            // The trace is created without a container id, so the id is set on the next line.
            Trace trace = MakeFullSpectrumTrace(point1, point2, types, bearing, wantSync, TimeSources.Time, "SpectrumTrace", new Palette());
            trace.ContainerId = container.Id;
            container.Traces.Add(trace);
            newPlot.PlotComponents.Add(trace);
            // The trace's relationships join the plot's components, which lets the scale lookup
            // below find the first Relationship.
            newPlot.PlotComponents.Append(trace.Relationships);

            PlotTypes spectralCategory = GetSpectralCategory(types);
            // The scale type comes from the first Relationship among the plot components, which
            // for a new plot is the first waveform reference of the pair.
            ScaleType scaleType = GetPreferredScaleType(newPlot.PlotComponents.OfType<Relationship>().FirstOrDefault(), spectralCategory);

            // Full spectra aren't shown on a voltage scale; a null here makes CreatePlots leave
            // the probes to the single-spectrum path.
            if (scaleType.UnitId == Unit.VoltageId)
            {
                return null;
            }
            // IsIntegrated follows the Integrate flag and the scale, matching the trace's
            // converters.
            newPlot.IsIntegrated = types.HasFlag(PlotTypes.Integrate) && IsIntegrable(scaleType);
            if (newPlot.IsIntegrated)
            {
                // Example: an acceleration scale becomes the matching velocity scale, and a
                // velocity scale becomes displacement.
                scaleType = ConvertToIntegratedUnit(scaleType);
            }
            Scale scale = Scale.CreateFromScaleType(scaleType);
            container.Scale = scale;
            container.UnitId = scaleType.UnitId;
            // Each trace gets its own Scale instance built from the same scale type rather than
            // sharing the container's.
            container.Traces.Each(t =>
            {
                Scale scale1 = Scale.CreateFromScaleType(scaleType);
                t.Scale = scale1;
                t.UnitId = scaleType.UnitId;
                if (newPlot.IsIntegrated)
                {
                    t.SubUnitId = scaleType.SpectrumSubUnitId;
                }
            });

            // The overlay is added to full spectra of every container type, unlike single spectra,
            // where waterfalls are excluded.
            if (isOverlayOn)
            {
                AddOverlayTrace(newPlot, container, trace, "OverlayTimeTrace");
            }
            return newPlot;
        }

        /// <summary>
        /// Lookup key: container type, bearing asset and a description of the machine order string,
        /// Sync or Async, and "true"; the "true" suffix keeps full-spectrum plots apart from single
        /// ones, which end in "false".
        /// </summary>
        private Plot MakeFullSpectrumBasePlot(Location bearing, bool isCompensated, bool wantSync, string name, IList<Plot> oldPlots)
        {
            string typeName = GetWaveformTypeName(wantSync, bearing.AssetId);
            string description = typeName + "true";
            Plot oldPlot = GetPlot(oldPlots, containerType, bearing.AssetId, description);
            // Reusing the old container id keeps the container's identity stable across rebuilds
            // of the same plot.
            Guid containerId = GetOldOrNewContainerId(oldPlot);
            if (oldPlot == null)
            {
                oldPlot = new Plot(containerType)
                {
                    Id = Guid.NewGuid(),
                    AutoX = true,
                    AssetId = bearing.AssetId,
                    IsFull = true,
                    AssetPath = bearing.NameAndPath,
                    NameId = containerType.Name(),
                    Description = description
                };
            }

            // Set on reused plots as well as new ones, so these values always reflect the current
            // call.
            oldPlot.IsFull = true;
            oldPlot.IsCompensated = isCompensated;
            oldPlot.Title = bearing.Name;
            // A fresh container is built on every call, even for a reused plot, and added to its
            // components below.
            var container = new Container
            {
                Id = containerId,
                PlotId = oldPlot.Id,
                NameId = name + "Container",
                Name = bearing.NameAndPath,
                Title = bearing.Name,
                Traces = new System.Collections.ObjectModel.ObservableCollection<Trace>(),
                NumberOfMajorTicks = 4,
                Type = containerType,
                ChildId = bearing.AssetId
            };

            oldPlot.PlotComponents.Add(container);

            return oldPlot;
        }

        /// <summary>
        /// Takes the first waveform on each point whose "Is Synchronous" attribute, read at server
        /// time, matches wantSync; a point with no match gives Guid.Empty, the default for Guid in
        /// FirstOrDefault.
        /// </summary>
        private Tuple<Guid, Guid> GetWaveforms(Location point1, Location point2, bool wantSync)
        {
            IList<Guid> wfs1 = AssetProvider.GetGuids(point1.AssetId, NormevexAFElementType.Waveform);
            IList<Guid> wfs2 = AssetProvider.GetGuids(point2.AssetId, NormevexAFElementType.Waveform);
            Guid wf1, wf2;
            if (wantSync)
            {
                wf1 = wfs1.FirstOrDefault(wf => Convert.ToBoolean(AssetProvider.GetAttributeValue(wf, "Is Synchronous", AssetProvider.GetServerTime())));
                wf2 = wfs2.FirstOrDefault(wf => Convert.ToBoolean(AssetProvider.GetAttributeValue(wf, "Is Synchronous", AssetProvider.GetServerTime())));
            }
            else
            {
                wf1 = wfs1.FirstOrDefault(wf => !Convert.ToBoolean(AssetProvider.GetAttributeValue(wf, "Is Synchronous", AssetProvider.GetServerTime())));
                wf2 = wfs2.FirstOrDefault(wf => !Convert.ToBoolean(AssetProvider.GetAttributeValue(wf, "Is Synchronous", AssetProvider.GetServerTime())));
            }
            return Tuple.Create(wf1, wf2);
        }

        private Trace MakeFullSpectrumTrace(Location point1, Location point2, PlotTypes types, Location bearing, bool wantSync, TimeSources source, string name, Palette palette)
        {
            // Orientation and direction of both probes decide whether the pair is treated as the Y
            // channel.
            double orientation = (float)AssetProvider.GetAttributeValue(point1.AssetId, "Orientation", AssetProvider.GetServerTime());
            var direction = AssetProvider.GetAttributeValue(point1.AssetId, "Direction", AssetProvider.GetServerTime());
            double orientation2 = (float)AssetProvider.GetAttributeValue(point2.AssetId, "Orientation", AssetProvider.GetServerTime());
            var direction2 = AssetProvider.GetAttributeValue(point2.AssetId, "Direction", AssetProvider.GetServerTime());
            bool isY = DataConverterHelpers.IsYChannel(orientation, (OrientationDirection)direction, orientation2, (OrientationDirection)direction2);

			var directionOfRotation = (DirectionOfRotation)AssetProvider.GetAttributeValue(point1.AssetId, "Direction Of Rotation", AssetProvider.GetServerTime());
			// True for counter-clockwise rotation on the Y channel or clockwise rotation off it;
			// the flag is passed as the first-is-reference argument and swaps the A and B
			// references.
			var isCounterClockwise = (directionOfRotation == DirectionOfRotation.CounterClockwise && isY) ||
                                (directionOfRotation == DirectionOfRotation.Clockwise && !isY);

            // Same selection rule as in CreateFullSpectrumPlot, which has already returned null if
            // either id was empty.
            Tuple<Guid, Guid> waveforms = GetWaveforms(point1, point2, wantSync);
            Guid wf1 = waveforms.Item1;
            Guid wf2 = waveforms.Item2;
            List<Relationship> relationshipList = CreatePairReferences(isCounterClockwise, wf1, wf2, source);

            relationshipList.Append(GetUserEventRelationship(new List<Guid>() { wf1 }));

            bool integrate = false;

            bool isCompensated = IsCompensated(types, wantSync);
            PlotTypes spectralCategory = GetSpectralCategory(types);
            // The Y scale comes from the first relationship, which is the wf1 reference.
            ScaleType yScaleType = GetPreferredScaleType(relationshipList.FirstOrDefault(), spectralCategory);

            // The sync choice picks an orders X scale and the async choice a frequency X scale,
            // within the container's spectral category.
            ScaleType xScaleType = ScaleType.Resolve(GetXScaleTypeId(wantSync, types));
            if (types.HasFlag(PlotTypes.Integrate) && IsIntegrable(yScaleType))
            {
                integrate = true;
            }
            // Converters for a full spectrum container.
            //   Note, these are different from the converters for a regular spectrum container, so can't use GetContainerConverter below.
            Guid converters = containerType == PlotTypes.Spectrum ? DataConverterReference.SpectrumType : DataConverterReference.MultiSpectrumType;
            if (isCompensated)
            {
                // Compensation adds a second pair built with the Speed source; its Order value,
                // (int)Speed, sets it apart from the Time pair.
                relationshipList.Append(CreatePairReferences(isCounterClockwise, wf1, wf2, TimeSources.Speed));
                converters = integrate ? DataConverterReference.SpectrumIntegratedCompType : DataConverterReference.SpectrumCompType;
                // For waterfall containers a compensated full spectrum always uses
                // MultiSpectrumType, integrated or not.
                if (HasManyWaveforms(containerType))
                {
                    converters = DataConverterReference.MultiSpectrumType;
                }
            }
            else if (integrate)
            {
                converters = containerType == PlotTypes.Spectrum ? DataConverterReference.SpectrumIntegratedType : DataConverterReference.MultiSpectrumIntegratedType;
            }

            var scale = Scale.CreateFromScaleType(yScaleType);
            // Created with an empty container id, because the caller assigns ContainerId
            // afterwards.
            var trace = CreateTrace(bearing.AssetId, Guid.Empty, bearing, palette, name,
                relationshipList, scale, true);

            trace.TraceTitle = "Gen_FullSpectrum".Translate();
            trace.SupportsNoData = false;
            trace.XPath = "Frequency";
            trace.Active = true;
            trace.XScaleTypeId = xScaleType.Id;
            trace.XScaleType = xScaleType;
            trace.ConverterTypeId = converters;
            // The sub unit is taken from wf1, the first probe's waveform.
            trace.SubUnitId = (int)GetElementSubUnit(wf1, true);
            if (xScaleType.IsNotNull())
            {
                trace.XScaleUnitId = xScaleType.UnitId;
            }

            // The Is3DPlot argument comes from the container type, so it's the same for every
            // trace this factory builds.
            AddSpeedReferenceForDynamicPlots(wf1, trace, false, containerType.Is3DPlot(), source);
            return trace;
        }

        /// <summary>
        /// Static because it reads only the static IgnorePreferenceSetting and the store. Example:
        /// a stored preference with OrderOfRunningSpeed false gives async whatever the flags are;
        /// with no preference, it's sync unless SpectralAsync is set.
        /// </summary>
        private static bool WantsSync(PlotTypes types)
        {
            if (IgnorePreferenceSetting) // We do not have a preference available, so use current context.
            {
                return !types.HasFlag(PlotTypes.SpectralAsync);
            }
            // Order of running speed, then direct speed determines wantSync.
            var preference = All.AllStores[Stores.Preference].All(new SpectrumPreference()).FirstOrDefaultRecord<SpectrumPreference>();
            return preference.IsNotNull() ? preference.OrderOfRunningSpeed : !types.HasFlag(PlotTypes.SpectralAsync);
        }

        /// <summary>
        /// GetSpectralCategory only returns the three cases handled here, so the default branch
        /// can't be reached through it.
        /// </summary>
        public static Guid GetXScaleTypeId(bool wantSync, PlotTypes plotType)
        {
            switch (GetSpectralCategory(plotType))
            {
                case PlotTypes.Spectrum:
                    return wantSync ? ScaleType.SpectrumOrdersId : ScaleType.SpectrumFrequencyId;
                case PlotTypes.WaterfallSpectrum3D:
                    return wantSync ? ScaleType.WaterfallOrdersId : ScaleType.WaterfallFrequencyId;
                case PlotTypes.CascadeWaterfall:
                    return wantSync ? ScaleType.CascadeOrdersId : ScaleType.CascadeFrequencyId;
                default:
                    throw new ArgumentOutOfRangeException("plotType");
            }
        }

        /// <summary>
        /// Both references get Order = (int)source. When the flag is true, wf1 takes the B
        /// reference and wf2 the A reference; when it's false, wf1 takes A and wf2 takes B.
        /// </summary>
        private List<Relationship> CreatePairReferences(bool wf_1_is_reference, Guid wf1, Guid wf2, TimeSources source)
        {
            var relationshipList = new List<Relationship>
            {
                new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = wf1,
                    TypeId = wf_1_is_reference
                        ? WaveformReferenceB(source)
                        : WaveformReferenceA(source),
                    Order = (int)source,
                    RelationshipType = RelationshipTypes.StaticReference,
                    Name = "Waveform"
                },
                new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = wf2,
                    TypeId = wf_1_is_reference
                        ? WaveformReferenceA(source)
                        : WaveformReferenceB(source),
                    Order = (int)source,
                    RelationshipType = RelationshipTypes.StaticReference,
                    Name = "Waveform"
                }
            };
            return relationshipList;
        }

        /// <summary>
        /// Returns an empty list for a point without waveforms. Examples of the filter below: with
        /// one sync and one async waveform, wantSync true keeps only the sync one and false only
        /// the async one; with only async waveforms, all are kept; a single waveform is always
        /// kept; with two sync waveforms and wantSync false, none are kept.
        /// </summary>
        private List<Plot> BuildSpectrumPlots(PlotTypes types, Location point, PlotTypes containerType, IList<Plot> origPlots, string name = "Time")
        {
            var generatedPlots = new List<Plot>();
            IList<Guid> waveforms = AssetProvider.GetGuids(point.AssetId, NormevexAFElementType.Waveform);
            if (waveforms == null || !waveforms.Any())
            {
                return generatedPlots;
            }
            try
            {
                // The sync attribute is read with DateTime.MaxValue as the time argument here,
                // unlike GetWaveforms, which passes the server time.
                bool hasAnySynchWaveform = waveforms.Any(wf => Convert.ToBoolean(
                    AssetProvider.GetAttributeValue(wf, "Is Synchronous", DateTime.MaxValue)));

                foreach (Guid waveform in waveforms)
                {
                    bool wfIsSync = Convert.ToBoolean(
                        AssetProvider.GetAttributeValue(waveform, "Is Synchronous", DateTime.MaxValue));

                    // WantsSync is evaluated again for each waveform, against the same types
                    // value.
                    bool wantSync = WantsSync(types);
                    if (wantSync && wfIsSync ||
                        waveforms.Count == 1 ||
                        !hasAnySynchWaveform ||
                        hasAnySynchWaveform && !wantSync && !wfIsSync)
                    {
                        // A waveform is compensated only when it is itself synchronous and the
                        // Compensate flag is set.
                        Plot spectrumPlot = CreateSpectrumPlot(types, point, containerType, name, IsCompensated(types, wfIsSync), waveform, wfIsSync, origPlots);

                        if (spectrumPlot != null)
                        {
                            Container container = spectrumPlot.ContainerPlotComponents.FirstOrDefault();
                            // A plot is kept only if its component count isn't exactly one, it has
                            // a first container, and that container's unit isn't voltage; null
                            // results, such as a cascade without speed references, are dropped.
                            if (spectrumPlot.PlotComponents.Count != 1 && container != null && container.UnitId != Unit.VoltageId)
                            {
                                generatedPlots.Add(spectrumPlot);
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Any exception in the loop is logged, and the plots built before it are still
                // returned.
                err.Log("Yo", "");
            }
            return generatedPlots;
        }

        private bool IsCompensated(PlotTypes types, bool isWfSync)
        {
            // Asynchronous waveforms are never compensated, even when the Compensate flag is set.
            if (types.HasFlag(PlotTypes.Compensate))
            {
                return isWfSync;
            }
            return false;
        }

        /// <summary>
        /// Returns null only for a cascade plot that gets no speed reference records; otherwise it
        /// returns a reused or new plot holding a container, the data trace, marker traces and,
        /// where allowed, an overlay.
        /// </summary>
        public Plot CreateSpectrumPlot(PlotTypes types, Location point, PlotTypes plotType, string name, bool isCompensated, Guid wf, bool isWfSync, IList<Plot> originalPlots)
        {
            string typeName = GetWaveformTypeName(isWfSync, wf);
            // The "false" suffix marks single-spectrum plots in the reuse lookup, apart from full
            // spectra ending in "true".
            string description = typeName + "false";
            // The waveform's own element keys the reuse lookup and the plot's asset, while the
            // point supplies the container's names.
            var wfLocation = AssetProvider.GetElement(wf);
            var relationshipList = new List<Relationship> {
                new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = wf,
                    TypeId = HasManyWaveforms(plotType) ? DataReference.HasManyWaveforms : DataReference.HasSpectralWaveform,
                    Order = 0,
                    RelationshipType = RelationshipTypes.StaticReference,
                    Name = "Waveform"
                }
            };

            relationshipList.Append(GetUserEventRelationship(new List<Guid>() { wf }));

            // A matching plot from the previous list is reused, which keeps its Id and, through
            // GetOldOrNewContainerId, its container id.
            Plot plot =GetPlot(originalPlots, plotType, wfLocation.AssetId, description);

            if (plot == null)
            {
                plot = new Plot(plotType)
                {
                    Id = Guid.NewGuid(),
                    AutoX = true,
                    AssetId = wfLocation.AssetId,
                    AssetPath = wfLocation.NameAndPath,
                    NameId = plotType.Name(),
                    SampleCount = int.MaxValue,
                    AllowSampleCountChange = false,
                    Description = description
                };
            }

            plot.IsCompensated = isCompensated;
            plot.Title = point.Name + "\\" + wfLocation.Name;
            var containerId = GetOldOrNewContainerId(plot);
            // Unlike the full-spectrum path, the scale lookup here is given plotType itself rather
            // than its spectral category.
            ScaleType yScaleType = GetPreferredScaleType(relationshipList.FirstOrDefault(), plotType);
            bool integrate = types.HasFlag(PlotTypes.Integrate) && IsIntegrable(yScaleType);
            if (integrate)
            {
                yScaleType = ConvertToIntegratedUnit(yScaleType);
            }
            var yScale = Scale.CreateFromScaleType(yScaleType);
            // The X scale follows the waveform's own sync state, not the WantsSync preference.
            var xScaleType = ScaleType.Resolve(GetXScaleTypeId(isWfSync, plotType));
            var container = new Container
            {
                Id = containerId,
                PlotId = plot.Id,
                NameId = name + "Container",
                NumberOfMajorTicks = 4,
                Type = plotType,
                Name = point.Name,
                Title = point.NameAndPath,
                ChildId = point.AssetId,
                Scale = yScale,
                UnitId = yScaleType.UnitId
            };

            Guid converters = plotType == PlotTypes.Spectrum ? DataConverterReference.SpectrumType : DataConverterReference.MultiSpectrumType;

            if (isCompensated)
            {
                // Compensation adds a second reference to the same waveform and picks a
                // compensated converter for the plot type.
                converters = AddCompensation(plotType, wf, relationshipList, integrate, converters);
            }
            else if (integrate)
            {
                converters = plotType == PlotTypes.Spectrum ? DataConverterReference.SpectrumIntegratedType : DataConverterReference.MultiSpectrumIntegratedType;
            }

            // The trace is created with this call's new container id.
            Trace trace = CreateTrace(point.AssetId, container.Id, point, new Palette(),
                "SpectrumTrace", relationshipList, yScale, true);
            trace.TraceTitle = wfLocation.Name;
            trace.SupportsNoData = false;
            trace.XPath = "Frequency";
            trace.XScaleTypeId = xScaleType.Id;
            trace.XScaleType = xScaleType;
            trace.ConverterTypeId = converters;
            trace.SubUnitId = (int)GetElementSubUnit(wfLocation.AssetId, true);
            if (xScaleType.IsNotNull())
            {
                trace.XScaleUnitId = xScaleType.UnitId;
            }
            // The returned records are kept because a cascade plot needs at least one of them.
            var speedReferenceForDynamicPlotsRecords = AddSpeedReferenceForDynamicPlots(wf, trace, false, plotType.Is3DPlot(), TimeSources.Time);

            // Returning here happens before the trace or container is added to the plot's
            // components.
            if ((plotType == PlotTypes.CascadeWaterfall) && (speedReferenceForDynamicPlotsRecords.IsNull() || !speedReferenceForDynamicPlotsRecords.Any()))
            {
                return  null;
            }
            plot.IsCompensated = isCompensated;
            plot.IsIntegrated = integrate;
            plot.PlotComponents.Append(trace.Relationships);
            plot.PlotComponents.Add(trace);
            container.Traces.Add(trace);   
            // Marker traces go in after the data trace and before the container is added to the
            // plot.
            AppendAssetMarkerTraces(plot, container, point, trace);
            plot.PlotComponents.Add(container);

            // For integrated plots this replaces the sub unit set from the element with the
            // integrated scale's spectrum sub unit.
            container.Traces.Each(t =>
            {
                if (plot.IsIntegrated)
                {
                    t.SubUnitId = yScaleType.SpectrumSubUnitId;
                }
            });

            // Waterfall plots get no overlay trace on this path.
            if (isOverlayOn && !HasManyWaveforms(plot.Type))
            {
                AddOverlayTrace(plot, container, trace, "OverlayTimeTrace");
            }
            return plot;
        }

        /// <summary>
        /// Adds dashed marker traces for setpoint frequencies found under the point's parent, but
        /// only while the "ShowRebMarkersToggle" control preference is selected; if that preference
        /// is missing, an error is logged and nothing is added.
        /// </summary>
        private void AppendAssetMarkerTraces(Plot plot, Container container, Location point, Trace dataTrace)
        {
            var controlPreference = PreferenceStore.All(new ControlPreference()).FirstOrDefault(x => x.Name == "ShowRebMarkersToggle");

            if (controlPreference == null)
            {
                "Control preference 'ShowRebMarkersToggle' not found".AtError();
                return;
            }

            if (controlPreference.IsSelected)
            {
                var parentId = AssetProvider.GetParent(point.AssetId);

                // Elements in the "Setpoint Frequency" category under the parent; finding none is
                // logged, and the loop then does nothing.
                var setpointFrequencies = AssetProvider.GetElements(parentId, "Setpoint Frequency");
                if (setpointFrequencies.Count == 0)
                {
                    $"Found no elements with category '{"Setpoint Frequency"}'".AtInfo();
                }

                foreach (var setpointFrequency in setpointFrequencies)
                {
                    var attributes = AssetProvider.GetAttributes(setpointFrequency.AssetId, false);
                    if (attributes.Count == 0)
                    {
                        $"Found no attributes in asset '{setpointFrequency.Name}'".AtInfo();
                        continue;
                    }

                    // The first attribute in the "Setpoint Speed" category is shared by every
                    // marker of this element; an element without one is skipped.
                    var setpointSpeedAttribute = attributes.FirstOrDefault(x => x.CategoryStrings.Contains("Setpoint Speed"));
                    if (setpointSpeedAttribute == null)
                    {
                        $"Found no attribute with category '{"Setpoint Speed"}' in asset {setpointFrequency.Name}".AtInfo();
                        continue;
                    }

                    // One marker trace per "Setpoint Frequency" attribute. Example: an element
                    // with two frequency attributes and one speed attribute yields two traces,
                    // both referencing that speed attribute.
                    foreach (var attribute in attributes.Where(x => x.CategoryStrings.Contains("Setpoint Frequency")))
                    {
                        var waveformRelationship = new Relationship()
                        {
                            Id = Guid.NewGuid(),
                            ChildId = setpointFrequency.AssetId,
                            ChildSource = attribute.Name,
                            TypeId = DataReference.HasSpectralWaveform,
                            RelationshipType = RelationshipTypes.StaticReference

                        };

                        var setpointSpeedRelation = new Relationship()
                        {
                            Id = Guid.NewGuid(),
                            ChildId = setpointFrequency.AssetId,
                            ChildSource = setpointSpeedAttribute.Name,
                            TypeId = DataReference.HasSpeed,
                            RelationshipType = RelationshipTypes.StaticReference

                        };
                        // The speed reference comes before the waveform reference in this list.
                        var relations = new List<Relationship>()
                                            {
												setpointSpeedRelation,
                                                waveformRelationship,
                                                
                                            };

                        // The markers take the data trace's scale type, so they share its Y scale.
                        var trace = CreateTrace(setpointFrequency.Id, container.Id, setpointFrequency, attribute.Name, relations, dataTrace.ScaleType);

                        trace.LineStyle = 5;
                        trace.ConverterTypeId = DataConverterReference.AssetMarkerType;
                        // X and Y paths are set the other way round from the data trace, whose X
                        // path is "Frequency".
                        trace.XPath = "Double";
                        trace.YPath = "Frequency";
                        trace.TraceTitle = setpointFrequency.Name;
                        // The markers also reuse the data trace's X scale type, so both line up on
                        // the same axis.
                        trace.XScaleTypeId = dataTrace.XScaleType.Id;
                        trace.XScaleType = dataTrace.XScaleType;

                        plot.PlotComponents.Append(trace.Relationships);
                        plot.PlotComponents.Add(trace);
                        // HasBearings is set only once at least one marker trace has been added.
                        plot.HasBearings = true;

                        container.Traces.Add(trace);
                    }
                           
                                       
                }
            }
        }


        // Reuse the Guid for any prior plot that has the plottype and assetId.
        private Guid GetOldOrNewContainerId(Plot oldPlot)
        {
            // A null plot, or one without container components, gets a fresh id.
            Guid guid = Guid.NewGuid();
            if (oldPlot.IsNotNull() && oldPlot.ContainerPlotComponents!=null && oldPlot.ContainerPlotComponents.Any())
            {
                guid = oldPlot.ContainerPlotComponents.First().Id;
            }
            return guid;
        }

        private string GetWaveformTypeName(bool isWfSync, Guid assetId)
        {
            // The machine order string for the asset plus "Sync" or "Async", used as the start of
            // the reuse description.
            string wfOrder = AssetProvider.GetMachineOrder(assetId);
            return wfOrder + (isWfSync ? "Sync" : "Async");
        }

        private static Guid AddCompensation(PlotTypes containerType, Guid wf, List<Relationship> relationshipList, bool isIntegrated, Guid converters)
        {
            // A second reference to the same waveform, with Order 1 to set it apart from the
            // first, which has Order 0.
            relationshipList.Add(new Relationship
            {
                Id = Guid.NewGuid(),
                ChildId = wf,
                TypeId = DataReference.HasSpectralWaveform,
                Order = 1,
                RelationshipType = RelationshipTypes.StaticReference,
                Name = "Waveform"
            });
            if (containerType == PlotTypes.Spectrum)
                converters = isIntegrated ? DataConverterReference.SpectrumIntegratedCompType : DataConverterReference.SpectrumCompType;
            else if (containerType == PlotTypes.CascadeWaterfall || containerType == PlotTypes.WaterfallSpectrum3D)
                converters = isIntegrated ? DataConverterReference.MultiSpectrumIntegratedCompType : DataConverterReference.MultiSpectrumCompType;
            else $"Plot type '{containerType}' cannot be handled in SpectrumFactory".AtWarning();
            return converters;
        }

        private bool IsIntegrable(ScaleType scaleType)
        {
            // Only velocity and acceleration scales can be integrated; displacement and every
            // other unit set can't.
            return scaleType.UnitSetId == UnitSet.VelocitySetId || scaleType.UnitSetId == UnitSet.AccelerationSetId;
        }

        private ScaleType ConvertToIntegratedUnit(ScaleType scaleType)
        {
            // Acceleration maps to velocity and any other set to displacement; callers only reach
            // here after IsIntegrable, so in practice velocity maps to displacement.
            Guid integratedUnitSetId = scaleType.UnitSetId == UnitSet.AccelerationSetId ?
                UnitSet.VelocitySetId : UnitSet.DisplacementSetId;
            // Looks for a stored scale type for the same plot types in the target unit set; if
            // none exists, the error is logged and the input scale type is returned unchanged.
            var integratedScale =
                PreferenceStore.All(new ScaleType()).FirstOrDefault(
                    s => s.PlotTypes == scaleType.PlotTypes && s.UnitSetId == integratedUnitSetId);
            if (integratedScale == null)
            {
                $"Could not determine integrated scale type for plot '{scaleType.PlotTypes}' using unit set '{scaleType.UnitSet.Name}': Unknown integrated scale type id '{integratedUnitSetId}'".AtError();
                return scaleType;
            }
            return integratedScale;
        }
        protected override void UpdateClonedPlots(List<Plot> clonedPlots)
        {
            // The base handling runs first; the loop below then resets each trace's sub unit from
            // its scale type's spectrum sub unit.
            base.UpdateClonedPlots(clonedPlots);

            foreach (var plot in clonedPlots)
            {
                foreach (var container in plot.Containers)
                {
                    foreach (var trace in container.Traces)
                    {
                        trace.SubUnitId = trace.ScaleType.SpectrumSubUnitId;
                    }
                }
            }
        }
    }
}
