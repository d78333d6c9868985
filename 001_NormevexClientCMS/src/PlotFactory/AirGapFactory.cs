/*
 * Builds air gap plots for the hydro channels found among a request's point locations.
 * RetrievePlots returns nothing unless the air gap bit is set, masks the flags, records the
 * overlay state and hands CreatePlots to the base GetOrCreateOrUpdate as the builder. CreatePlots
 * keeps the hydro channels whose "Channel Type" attribute is "Air Gap", groups them by distinct
 * parent, resolves each parent through AssetProvider and builds at most one plot per parent
 * through BuildAirGapPlot. The remaining helpers read asset attributes at the server time to find
 * synchronous waveforms, add limit traces and choose container ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.Services;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;

namespace Normevex.Client.CMS.PlotFactory
{
    /// <summary>
    /// Creates air gap plots.
    /// </summary>
    public partial class AirGapFactory : BaseFactory
    {
        /// <summary>
        /// Set to AirGap in the constructor; it serves as the flag test in RetrievePlots and as
        /// both the container type and the name passed to BuildAirGapPlot.
        /// </summary>
        private readonly PlotTypes containerType;
        /// <summary>
        /// Recomputed on each RetrievePlots call as the base IsOverlayOn combined with
        /// OverlayApplies, so it reflects the most recent request.
        /// </summary>
        private bool isOverlayOn;

        /// <summary>
        /// Defaults to true; setting it to false turns the overlay off from the next RetrievePlots
        /// call, whatever the base setting.
        /// </summary>
        public bool OverlayApplies { get; set; }

        /// <summary>
        /// Constructs a new instance of the <see cref="AirGapFactory"/> class.
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="preferenceStore"></param>
        /// <param name="locationStore"></param>
        /// <param name="references"></param>
        public AirGapFactory(IProvider provider, IStore preferenceStore, IStore locationStore, IActiveReferenceData references)
            : base(preferenceStore, provider, locationStore, references)
        {
            OverlayApplies = true;
            containerType = PlotTypes.AirGap;
            // Masking with this value in RetrievePlots keeps only the bits shared with AirGap.
            RelevantFlags = (uint)PlotTypes.AirGap;
        }

        /// <summary>
        /// Creates or updates an Air Gap plot with the appropriate data
        /// </summary>
        /// <param name="plotFlags"></param>
        /// <param name="rootLocation"></param>
        /// <param name="currentContext"></param>
        /// <param name="locations"></param>
        /// <param name="originalPlots"></param>
        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> originalPlots)
        {
            // Requests without the air gap bit return an empty list before any asset lookups are
            // made.
            if (!plotFlags.HasFlag(containerType))
            {
                return new List<Plot>();
            }

            uint types = plotFlags & RelevantFlags;
            isOverlayOn = IsOverlayOn && OverlayApplies;

            // The delegate ignores its argument and builds from the captured context, locations,
            // original plots and masked types.
            return GetOrCreateOrUpdate(types, _ => CreatePlots(currentContext, locations, originalPlots, types), originalPlots);
        }

        private IList<Plot> CreatePlots(Location currentContext, FactoryLocations locations, IList<Plot> origPlots, uint types)
        {
            //Arrange
            var results = new List<Plot>();

            // IsHydroChannel returns false for null points or points without categories, so they
            // are dropped here.
            var hydroChannels = locations.Points.Where(IsHydroChannel).ToList();
            var selectedHydroChannels = AirGapFilter(hydroChannels);
            if (!selectedHydroChannels.Any()) //this filters by air gap channel type
            {
                Log.AtInfo("Found no hydro channels!");
                return results;
            }

            // Channels are grouped by parent, so four air gap channels under two assets lead to
            // two BuildAirGapPlot calls, not four.
            var parents = selectedHydroChannels.Select(x => x.ParentId).Distinct().ToList();
            foreach (Guid<IAsset> parentId in parents)
            {
                Guid<IAsset> parent = parentId;
                // A foreach iteration variable cannot be passed by ref, which is why the id is
                // first copied into a local.
                Location parentLocation = AssetProvider.GetElement(ref parent);
                if (parentLocation == null)
                {
                    Log.AtInfo("Failed to find parent in hierarchy");
                    // A parent missing from the hierarchy is skipped; later parents are still
                    // built.
                    continue;
                }

                List<Plot> updatedPlots = BuildAirGapPlot(types, parentLocation, containerType, origPlots, containerType.Name());
                foreach (Plot plot in updatedPlots)
                {
                    // Every plot is tagged with the viewing context's id rather than its parent's,
                    // so plots from different parents all belong to the same context.
                    plot.LocationId = currentContext.Id;
                    results.Add(plot);
                }
            }

            return results;
        }

        private List<Location> AirGapFilter(List<Location> allHydroChannels)
        {
            List<Location> airGapHydroChannels = new List<Location>();
            foreach (Location channel in allHydroChannels)
            {// filter out wear ring gaps, only keep air gaps
                // The copy is needed because the attribute call takes the id by ref; a value that
                // is not a string becomes null through the "as" cast and is excluded.
                Guid<IAsset> canalId = channel.AssetId;
                var channelType =
                        AssetProvider.GetAttributeValue(ref canalId, "Channel Type",
                            AssetProvider.GetServerTime()) as string;
                // The comparison is exact and case-sensitive, so any other spelling of the type is
                // filtered out.
                if (channelType == "Air Gap")
                {
                    airGapHydroChannels.Add(channel);
                }
            }

            return airGapHydroChannels;
        }

        private List<Plot> BuildAirGapPlot(uint types, Location point, PlotTypes containerType, IList<Plot> origPlots, string name = "Time")
        {
            var results = new List<Plot>();
            try
            {
                // Because isWfSync is passed as true, compensation depends only on the
                // TimePlotCompensated bit in the masked types.
                var plot = CreateAirGapPlot(point, containerType, name, IsCompensated(types, true), origPlots);
                if (plot == null)
                    return results;
                var container = plot.ContainerPlotComponents.FirstOrDefault();
                // Plots with exactly one component, with no container, or whose first container is
                // in voltage units are dropped and give an empty list.
                if ((plot.PlotComponents.Count == 1) || (container == null) || (container.UnitId == Unit.VoltageId))
                    return results;
                results.Add(plot);
            }
            catch (Exception e)
            {
                // Exceptions are logged and an empty list is returned, so a failure for one parent
                // does not stop CreatePlots from building the others.
                e.Log("BuildAirGapPlots failed");
            }
            return results;
        }


        private static bool IsCompensated(uint types, bool isWfSync)
        {
            return types.HasFlag(PlotTypes.TimePlotCompensated) && isWfSync;
        }

        private Location GetSyncWaveform(Location channel)
        {
            if (channel == null)
                return null;
            Guid<IAsset> channelId = channel.AssetId;
            // Returns the first waveform whose "Is Synchronous" attribute converts to true, or
            // null when none does or the channel is null.
            var allMeasurements = AssetProvider.GetElements(ref channelId, NormevexAFElementType.Waveform).ToList();
            var syncMeasurement = allMeasurements.FirstOrDefault(meas =>
            {
                Guid<IAsset> measId = meas.AssetId;
                return Convert.ToBoolean(AssetProvider.GetAttributeValue(ref measId, "Is Synchronous", AssetProvider.GetServerTime()));
            });
            return syncMeasurement;
        }

        private static bool IsHydroChannel(Location chan)
        {
            if (chan?.CategoryStrings == null)
            {
                return false;
            }

            // Membership depends on this exact category string.
            bool retVal = chan.CategoryStrings.Contains("Setpoint.Category.Element.HydroChannel");
            return retVal;
        }


        /// <summary>
        /// Adds limit trace from Hydro Percent VS Rpm Method
        /// </summary>
        /// <param name="plot"></param>
        /// <param name="container"></param>
        /// <param name="hydroChannelId"></param>
        /// <param name="converterTypeId"></param>
        /// <param name="yScale"></param>
        /// <param name="setpointMethodName"></param>
        /// <returns></returns>
        private bool AddLimitTrace(Plot plot, Container container, in Guid<IAsset> hydroChannelId, in Guid<IDataConverter> converterTypeId, Scale yScale, string setpointMethodName)
        {
            // A single server timestamp is used for every attribute read in the search below, so
            // all the measurements are judged at the same moment.
            DateTime serverTime = AssetProvider.GetServerTime();
            Guid<IAsset> channelId = hydroChannelId;
            var measurements = AssetProvider.GetElements(ref channelId, NormevexAFElementType.Measurement).ToList();
            // Picks the first measurement of the minimum air gap type whose attribute named by
            // setpointMethodName equals HydroPercentVsRpm; if none matches, no trace is added and
            // false is returned.
            var limitMeasurement = measurements.FirstOrDefault(meas =>
            {
                Guid<IAsset> measId = meas.AssetId;
                if ((Guid)AssetProvider.GetAttributeValue(ref measId, "Measurement Type Id", serverTime) != MeasurementType.MinimumAirGapTypeId)
                    return false;
                return (SetpointMethod)AssetProvider.GetAttributeValue(ref measId, setpointMethodName, serverTime) == SetpointMethod.HydroPercentVsRpm;
            });
            if (limitMeasurement == null)
                return false;

            // Only the exact name "Danger Method" selects danger; for a measurement "M1" with
            // "Alert Method", the name is "M1_Alert Under" and the line style is 10.
            bool isDanger = setpointMethodName == "Danger Method";
            string traceTitle = isDanger ? "Danger Under" : "Alert Under";
            string traceName = string.Format("{0}_{1}", limitMeasurement.DisplayName, traceTitle);
            Guid<IAsset> limitId = limitMeasurement.AssetId;
            Trace trace = CreateTrace(in limitId, container.Id, limitMeasurement, null, traceName, new List<Relationship>(), yScale, true);
            trace.ChildId = limitMeasurement.AssetId;
            trace.TraceTitle = traceTitle;
            trace.SupportsNoData = false;
            trace.XPath = "Double";
            trace.LineStyle = isDanger ? 9 : 10;
            trace.ConverterTypeId = converterTypeId;
            // The trace is added both to the plot's components and to the container's traces, so
            // the two lists stay in step.
            plot.PlotComponents.Add(trace);
            container.Traces.Add(trace);
            return true;
        }

        private static Guid GetOldOrNewContainerId(Plot oldPlot)
        {
            // A fresh id is used when there is no old plot or it has no containers; otherwise the
            // first container's id is reused so a rebuilt plot keeps its container identity.
            Guid containerId = Guid.NewGuid();
            if (oldPlot?.ContainerPlotComponents != null && oldPlot.ContainerPlotComponents.Any())
            {
                containerId = oldPlot.ContainerPlotComponents.First().Id;
            }
            return containerId;
        }
    }
}
