/*
 * Builds air-gap plots for hydro machines from the hydro-channel points among the factory's
 * locations. RetrievePlots checks the flags, then sets isOverlayOn. It then hands CreatePlots to
 * the base GetOrCreateOrUpdate as a callback. CreatePlots groups the channels by parent machine
 * and asks BuildAirGapPlot, and through it CreateAirGapPlot, for one plot per machine. That plot
 * holds one container with a trace per synchronous waveform, plus a speed-reference channel trace
 * and up to one alert and one danger limit trace. isOverlayOn is the only state written here and
 * read later, so it must be set before the callback runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Client.CMS.DataConverters;
using Normevex.CoreDisplay.Plots;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Client.CMS.PlotFactory;

namespace Normevex.CoreDisplay.Factory {
    #region AirGap Factory


  public class AirGapFactory : BaseFactory
    {
        /// <summary>
        /// Combined with the base IsOverlayOn in RetrievePlots, so overlay traces appear only when
        /// both are true; the constructor starts it as true.
        /// </summary>
        public bool OverlayApplies { get; set; }

        /// <summary>
        /// Fixed to AirGap; it gates the incoming flags and supplies the plot type and its name.
        /// </summary>
        private readonly PlotTypes containerType;

        /// <summary>
        /// Recomputed on each RetrievePlots call and read in the CreateAirGapPlot trace loop.
        /// </summary>
        private bool isOverlayOn;

        public AirGapFactory(IProvider provider, IStore preferenceStore, IStore locationStore, IActiveReferenceData references)
            : base(preferenceStore, provider, locationStore, references) {
            OverlayApplies = true;
            containerType = PlotTypes.AirGap;
            RelevantFlags = (uint) PlotTypes.AirGap;
        }

        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext,
            FactoryLocations locations, IList<Plot> origPlots) {

            if (!plotFlags.HasFlag(containerType)) {
                return new List<Plot>();
            }

            IList<Location> airgapLocations = new List<Location>();

            List<Location> waveformLocations = locations.Waveforms.ToList();
            // Keeps only the bits of plotFlags that are also in RelevantFlags, which the
            // constructor sets to the AirGap value.
            var types = plotFlags & RelevantFlags;
            isOverlayOn = IsOverlayOn && OverlayApplies;
            // CreatePlots runs inside the callback, so it sees the isOverlayOn value assigned just
            // above.
            return GetOrCreateOrUpdate(types,
                                       c => CreatePlots(currentContext, locations, origPlots, types, airgapLocations,
                                                        waveformLocations), origPlots);
        }

        private IList<Plot> CreatePlots(Location currentContext, FactoryLocations locations, IList<Plot> origPlots,
            uint types, IList<Location> airGapLocations, List<Location> waveformLocations) {

            var retVal = new List<Plot>();

            // Without any hydro channel there is nothing to group, so an empty list is returned
            // and logged.
            var hydroChannels = locations.Points.Where(IsHydroChannel).ToList();
            if (!hydroChannels.Any()) {
                Log.AtInfo("Found no hydro channels!");
                return retVal;
            }

            // Distinct collapses channels sharing a machine, so four channels under one parent
            // yield one parent id and one plot.
            var hydroChanParentIds = hydroChannels.Select(x => x.ParentId).Distinct().ToList();

            foreach (var id in hydroChanParentIds) {
                var parent = AssetProvider.GetElement(id);
                // A parent id the asset provider cannot resolve is logged and skipped; other
                // machines still get plots.
                if (parent == null) {
                    Log.AtInfo("Failed to find parent in hierarchy");
                    continue;
                }
                // The name passed is the container type's name, so the "Time" default of
                // BuildAirGapPlot is not used here.
                foreach (var plot in BuildAirGapPlot(types, parent, containerType,
                                                          origPlots, containerType.Name())) {
                    // The plot is tied to the current context's location, not to the machine it
                    // shows.
                    plot.LocationId = currentContext.Id;
                    retVal.Add(plot);
                }
            }

            return retVal;
        }


        /// <summary>
        /// Returns an empty list or a list with one plot; any exception while building is logged
        /// and yields the empty list.
        /// </summary>
        private List<Plot> BuildAirGapPlot(uint types, Location point, PlotTypes containerType, IList<Plot> origPlots,          
            string name = "Time")
        {
            var retVal = new List<Plot>();
            try {
                var plot = CreateAirGapPlot(point, containerType, name, 
                                            IsCompensated(types, true), origPlots);
                if (plot != null) {
                    var container = plot.ContainerPlotComponents.FirstOrDefault();
                    // A plot with just one component, no container, or a container in voltage
                    // units is dropped rather than returned.
                    if (plot.PlotComponents.Count == 1 || container == null ||  container.UnitId == Unit.VoltageId) return retVal;
                    retVal.Add(plot);
                }
            } catch (Exception e) {
                e.Log("BuildAirGapPlots failed");
            }

            return retVal;
        }

        /// <summary>
        /// True only when the Compensated flag is set and isWfSync is true; the only caller passes
        /// true.
        /// </summary>
        private bool IsCompensated(uint types, bool isWfSync) {
            if (types.HasFlag(PlotTypes.Compensated)) {
                return isWfSync;
            }
            return false;
        }

        /// <summary>
        /// Returns the first Measurement child whose "Is Synchronous" attribute converts to true at
        /// server time, or null if there is none or the channel is null.
        /// </summary>
        private Location GetSyncWaveform(Location channel) {
            if (channel == null) return null;
                var measurements = AssetProvider.GetElements(channel.AssetId, NormevexAFElementType.Measurement).ToList();
                return measurements.FirstOrDefault(
                        meas =>
                        Convert.ToBoolean(AssetProvider.GetAttributeValue(meas.AssetId, "Is Synchronous",
                                                                          AssetProvider.GetServerTime())));
        }

        /// <summary>
        /// A location counts as a hydro channel only when its category strings contain the exact
        /// category id below; null locations and null categories are rejected.
        /// </summary>
        private static bool IsHydroChannel(Location chan) {
            if (chan == null) return false;
            if (chan.CategoryStrings == null) return false;
            var hyroID = "Setpoint.Category.Element.HydroChannel";
            return chan.CategoryStrings.Contains(hyroID);
        }


        #region Create Plot, Component, Components of Components


        private Plot CreateAirGapPlot(Location hydroAsset, PlotTypes plotType, string name,
            bool isCompensated, IList<Plot> originalPlots) {

            // Channels are re-read as children of the machine, so the plot covers every hydro
            // channel under it, not only those in the factory's locations.
            var hydroChannels = AssetProvider.GetChildren(hydroAsset).Where(IsHydroChannel).ToList();
            
            var wfPlot = 
                hydroChannels
                    .Select(GetSyncWaveform)
                    .Where(wf => wf != null)
                    .ToList();

            // Without a synchronous waveform no plot is built, and BuildAirGapPlot then returns an
            // empty list.
            if (!wfPlot.Any()) return null;

            var relationships = new List<Relationship>();
            // Each waveform gets two relationships, one to the waveform and one to its parent
            // channel; the trace loop later selects them by ChildId.
            foreach (var x in wfPlot) {
                relationships.Add(new Relationship {
                    Id = Guid.NewGuid(),
                    ChildId = x.AssetId,
                    TypeId = DataReference.HasTimebaseWaveform,
                    Order = 0,
                    RelationshipType = RelationshipTypes.Measurement,
                    Name = "Waveform"
                });
                relationships.Add(new Relationship {
                    Id = Guid.NewGuid(),
                    ChildId = x.ParentId,
                    TypeId = DataReference.HasAsset,
                    Order = 0,
                    RelationshipType = RelationshipTypes.Measurement,
                    Name = "AirGapChannel"
                });
                relationships.Append(GetUserEventRelationship(x.AssetId));
            }
            var machineOrder = AssetProvider.GetMachineOrder(hydroAsset.AssetId);
            // An existing plot matching type, machine and machine order is reused; otherwise a new
            // one is built with the machine order as its description.
            var plot = GetPlot(originalPlots, plotType, hydroAsset.AssetId, machineOrder) ??
                        new Plot(plotType) {
                            Id = Guid.NewGuid(),
                            AutoX = true,
                            AssetId = hydroAsset.AssetId,
                            Title = hydroAsset.Name,
                            AssetPath = hydroAsset.NameAndPath,
                            NameId = plotType.Name(),
                            Description = machineOrder
                        };
            plot.IsCompensated = isCompensated;
            // The title is overwritten with the full path even on a reused plot.
            plot.Title = hydroAsset.NameAndPath;
            // Reusing the old container id keeps the container's identity stable when a plot is
            // rebuilt.
            var containerId = GetOldOrNewContainerId(plot);

            var scaleType = GetScaleType(relationships, PlotTypes.AirGap);
            var yscale = Scale.CreateFromScaleType(scaleType);

            var container = new Container {
                Id = containerId,
                PlotId = plot.Id,
                NameId = name + "Container",
                NumberOfMajorTicks = 4,
                Type = plotType,
                Name = hydroAsset.Name,
                Title = hydroAsset.NameAndPath,
                ChildId = hydroAsset.AssetId,
                Scale = yscale,
                UnitId = scaleType.UnitId
            };
            var converterTypeId = DataConverterReference.AirGapType;
            foreach (var waveform in wfPlot) {
                // Every waveform came from one of these channels, so a channel with the waveform's
                // parent id exists.
                var point = hydroChannels.First(x => x.AssetId == waveform.ParentId);
                // For waveform W under channel C this trace receives only the two relationships
                // whose ChildId is W or C.
                var trace = CreateTrace(point.AssetId, container.Id, point, null,
                                        "AirGapTrace",
                                        relationships.Where(
                                            x =>
                                            x.ChildId == waveform.AssetId ||
                                            x.ChildId == waveform.ParentId).ToList(),
                                        yscale);
                trace.LineStyle = 0;
                trace.ChildId = waveform.AssetId;
                trace.TraceTitle = waveform.Name;
                trace.SupportsNoData = false;
                trace.XPath = "Frequency";
                trace.ConverterTypeId = converterTypeId;
                trace.SubUnitId = (int) GetElementSubUnit(waveform.AssetId, string.Empty);
                AddSpeedReferenceForDynamicPlots(waveform.AssetId, trace, false, ChartExtensions.Is3DPlot(plotType));
                plot.IsCompensated = isCompensated;
                plot.IsIntegrated = false;
                plot.PlotComponents.Append(trace.Relationships);
                plot.PlotComponents.Add(trace);
                container.Traces.Add(trace);
                // With overlay on, each air-gap trace gets its own rotor-profile overlay trace in
                // the same container.
                if (isOverlayOn)
                {
                    AddOverlayTrace(plot, container, trace, "OverlayRotorProfileTrace");
                }
            }
            // The container is added after its traces, so PlotComponents lists the traces first.
            plot.PlotComponents.Add(container);
            
            // The speed reference is read from the first hydro channel in child order only.
            var assocSpeedMeas = GetAssociatedSpeedMeasurement(hydroChannels.First().AssetId);
            var speedAsset = AssetProvider.GetElement(assocSpeedMeas.ParentId);          

            // The channel trace is built on the speed measurement's parent asset and carries no
            // relationships.
            var channelTrace=CreateTrace(speedAsset.AssetId, container.Id,speedAsset, null,
                "ChannelTrace",new List<Relationship>(), yscale);
            channelTrace.TraceTitle = "Channel Trace";
            channelTrace.SupportsNoData = false;
            channelTrace.XPath = "Double";
            channelTrace.LineStyle = 8;
            channelTrace.ConverterTypeId = converterTypeId;
            plot.PlotComponents.Append(channelTrace.Relationships);
            plot.PlotComponents.Add(channelTrace);
            container.Traces.Add(channelTrace);

            // Channels are tried in path order and the loop stops at the first one that yields a
            // limit, so at most one alert trace is added; the danger loop below works the same
            // way.
            foreach (var hydroChannel in hydroChannels.OrderBy(x => x.NameAndPath)) {
                var added = AddLimitTrace(plot, container, hydroChannel.AssetId, converterTypeId, yscale,
                                          "Alert Method");
                if (added) break;
            }

            foreach (var hydroChannel in hydroChannels.OrderBy(x => x.NameAndPath)) {
                var added = AddLimitTrace(plot, container, hydroChannel.AssetId, converterTypeId, yscale,
                                          "Danger Method");
                if (added) break;
            }

            return plot;
        }

      /// <summary>
      /// Looks among the channel's Input elements for a minimum-air-gap measurement whose given
      /// setpoint method is LimitValuesFromAlertDanger; returns false and adds nothing when none
      /// matches.
      /// </summary>
      private bool AddLimitTrace(Plot plot, Container container, Guid<IAsset> hydroChannelId, Guid<IDataConverter> converterTypeId, Scale yScale, string setpointMethodName)
        {
            var serverTime = AssetProvider.GetServerTime();
            var measurements = AssetProvider.GetElements(hydroChannelId, NormevexAFElementType.Input).ToList();
            var minAirGapMeas = measurements.FirstOrDefault(meas =>
                (Guid) AssetProvider.GetAttributeValue(meas.AssetId, "Measurement Type Id", serverTime) ==
                MeasurementType.MinimumAirGapTypeId &&
                (SetpointMethod) AssetProvider.GetAttributeValue(meas.AssetId, setpointMethodName,
                    serverTime) == SetpointMethod.LimitValuesFromAlertDanger);

            if (minAirGapMeas == null) return false;

            // Only the exact text "Danger Method" selects the danger limit; any other method name
            // is treated as alert.
            bool isDanger = setpointMethodName == "Danger Method";
            var limitName = isDanger ? "Danger Under" : "Alert Under";
            // A measurement shown as "Gap1" gives "Gap1_Danger Under" or "Gap1_Alert Under".
            var traceName = string.Format("{0}_{1}", minAirGapMeas.DisplayName, limitName);
            var trace = CreateTrace(minAirGapMeas.AssetId, container.Id, minAirGapMeas, null, traceName, new List<Relationship>(),yScale, true);
            trace.ChildId = minAirGapMeas.AssetId;
            trace.TraceTitle = limitName;
            trace.SupportsNoData = false;
            trace.XPath = "Double";
            // Danger and alert lines get distinct styles, 9 and 10.
            trace.LineStyle = isDanger ? 9 : 10; 
            trace.ConverterTypeId = converterTypeId;
            plot.PlotComponents.Add(trace);
            container.Traces.Add(trace);
            return true;
        }
      /// <summary>
      /// Returns the id of the plot's first container when there is one, else a new Guid.
      /// </summary>
      private Guid GetOldOrNewContainerId(Plot oldPlot)
        {
            var id = Guid.NewGuid();
            if (oldPlot.IsNotNull() && oldPlot.ContainerPlotComponents != null &&
                oldPlot.ContainerPlotComponents.Any()) {
                id = oldPlot.ContainerPlotComponents.First().Id;
            }
            return id;
        }

        /// <summary>
        /// Reads the "Speed Reference ID" attribute and resolves it to an element; returns null
        /// when the attribute is null or an empty Guid.
        /// </summary>
        private Location GetAssociatedSpeedMeasurement(Guid<IAsset> assetId) {
            Location assocMeasurement = null;
            var assocMeasurementId = AssetProvider.GetAttributeValue(assetId, "Speed Reference ID",AssetProvider.GetServerTime());
            if (assocMeasurementId != null && !assocMeasurementId.Equals(Guid.Empty)) {
                assocMeasurement = AssetProvider.GetElement((Guid<IAsset>)(Guid) assocMeasurementId);
            }
            return assocMeasurement;
        }
        #endregion      
    }
    #endregion

}
