/*
 * Builds one stator profile plot per hydro generator from the air-gap channels found among the
 * location store's units. The base class calls RetrievePlots, which keeps only the stator profile
 * flag and passes BuildPlotPerGenerator as the builder. That method filters the store's units down
 * to hydro channels whose "Channel Type" is "Air Gap" and groups them by their "Hydro Name"
 * attribute. It then matches each group to a generator element and hands the pair to
 * BuildStatorProfile. BuildStatorProfile finds each channel's synchronous measurement and wires
 * those measurements into one container and one trace.
 */
using Normevex.Client.CMS.DataConverters;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.CoreDisplay.Plots;

namespace Normevex.Client.CMS.PlotFactory
{
    public class StatorProfileFactory : BaseFactory
    {
        private readonly IStore locationStore;

        public StatorProfileFactory(IProvider provider, IStore preferenceStore, IStore locationStore, IActiveReferenceData references)
            : base(preferenceStore, provider, locationStore, references)
        {
            // Restricting the factory to the stator profile bit lets RetrievePlots mask away any
            // other plot types requested in the same flag set.
            RelevantFlags = (uint)PlotTypes.StatorProfile;
            this.locationStore = locationStore;
        }

        public override bool IsSortSupported => true;

        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> originalPlots)
        {
            uint types = plotFlags & RelevantFlags;
            // The builder lambda ignores its argument and instead uses the root location, the
            // factory locations and the original plots captured here.
            return GetOrCreateOrUpdate(types, x => BuildPlotPerGenerator(rootLocation, locations, originalPlots, (PlotTypes)(int)types), originalPlots);
        }

        private IList<Plot> BuildPlotPerGenerator(Location rootLocation, FactoryLocations locations, IList<Plot> origPlots, PlotTypes types)
        {
            var plots = new List<Plot>();
            var allLocations = locationStore.All<Location>(new Location()).ToList();
            // Generators and units are both taken from the one list read above, so the store is
            // queried once per build.
            var allGenerators = allLocations.Where(x => x.AssetType == NormevexAFElementType.GeneratorElement).ToList();
            var allUnits = allLocations.Where(x => x.AssetType == NormevexAFElementType.Unit).ToList();
            var allHydroChannels = allUnits.Where(x => IsHydroChannel(x)).ToList();
            var hydroChannelsRaw = AirGapFilter(allHydroChannels);
            var hydroChannelsByGenerator = GroupHydroChannelsByGenerator(hydroChannelsRaw);
            foreach (var oneGeneratorBatch in hydroChannelsByGenerator)
            {
                // Every channel in a batch was grouped by this same attribute, so reading it from
                // the first channel is enough to name the whole batch.
                string generatorName = AssetProvider.GetAttributeValue(oneGeneratorBatch.First().AssetId, "Hydro Name", AssetProvider.GetServerTime(), null, false) as string;

                if (generatorName != null)
                {
                    var generator = (allGenerators.Any()) ? allGenerators.FirstOrDefault(g => generatorName.Equals(AssetProvider.GetAttributeValue(g.AssetId, "ConfiguredName", AssetProvider.GetServerTime(), null, false) as string, StringComparison.InvariantCultureIgnoreCase)) :
                        new Location { AssetId = new Guid<IAsset>(), Name = generatorName, DisplayName = generatorName, Path = oneGeneratorBatch.FirstOrDefault().Path };
                    if (generator == null) continue;
                    // A batch is skipped only when the generator and every one of its channels are
                    // unselected, so selecting a single channel is enough to produce the plot.
                    if (generator.IsSelected == false)
                    {
                        if (oneGeneratorBatch.All(c => c.IsSelected == false))
                        { continue; }
                    }

                    var plot = BuildStatorProfile(generator, oneGeneratorBatch, origPlots);
                    if (plot != null)
                    {
                        plots.Add(plot);
                    }
                }
            }
            return plots;
        }
        private static bool IsHydroChannel(Location chan)
        {
            if (chan?.CategoryStrings == null) return false;

            return chan.CategoryStrings.Contains("Setpoint.Category.Element.HydroChannel");
        }
        private List<Location> AirGapFilter(List<Location> allHydroChannels)
        {
            var airGapFilter = new List<Location>();
            foreach (var measLocation in allHydroChannels)
            {
                string channelType = AssetProvider.GetAttributeValue(measLocation.AssetId, "Channel Type", AssetProvider.GetServerTime(), null, false) as string;
                // The match is exact and case-sensitive, and a missing or non-string attribute
                // yields null, so that channel is excluded.
                if (channelType == "Air Gap")
                {
                    airGapFilter.Add(measLocation);
                }
            }
            return airGapFilter;
        }
        private List<List<Location>> GroupHydroChannelsByGenerator(List<Location> allHydroChannels)
        {
            // Channels whose "Hydro Name" is null or empty are dropped. Each remaining group
            // becomes its own list, in the order its key first appears.
            List<List<Location>> hydroChannelsByGenerator = allHydroChannels
                .GroupBy(u => AssetProvider.GetAttributeValue(u.AssetId, "Hydro Name", AssetProvider.GetServerTime(), null, false) as string)
                .Where(g => !String.IsNullOrEmpty(g.Key))
                .Select(g => g.ToList())
                .ToList();
            return hydroChannelsByGenerator;
        }
        public Plot BuildStatorProfile(Location generator, List<Location> hydroChannels, IList<Plot> origPlots)
        {
            var attributeName = String.Empty;
            var currentAssetGuid = hydroChannels.FirstOrDefault().AssetId;
            // A plot from the earlier set is reused when its type, first-channel asset id and
            // empty description match. A new plot is created only when no such plot is found.
            var plot = BaseFactory.GetPlot(origPlots, PlotTypes.StatorProfile, currentAssetGuid, attributeName) ??
                       new Plot(PlotTypes.StatorProfile) { Id = Guid.NewGuid(), AssetId = currentAssetGuid, Description = attributeName, AssetPath = hydroChannels.FirstOrDefault().Path, NameId = "StatorProfile" };

            var waveforms = hydroChannels
                .Select(GetSyncWaveform)
                .Where(wf => wf != null)
                .ToList();
            // When no channel has a synchronous measurement, the plot is returned with no
            // container or trace added.
            if (!waveforms.Any()) return plot;
            var relationshipsForWaveform = new List<Relationship>();
            foreach (Location w in waveforms)
            {
                // Each waveform gets two relationships, one as the timebase waveform source and
                // one tying it to its parent asset by ParentId.
                relationshipsForWaveform.Add(new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = w.AssetId,
                    TypeId = DataReference.HasTimebaseWaveform,
                    Order = 0,
                    RelationshipType = RelationshipTypes.ReferencedBy,
                    Name = "Waveform"
                });

                relationshipsForWaveform.Add(new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = w.AssetId,
                    TypeId = DataReference.HasAsset,
                    Order = 0,
                    ParentId = w.ParentId,
                    RelationshipType = RelationshipTypes.ReferencedBy,
                    Name = w.ParentId.ToString()
                });
                relationshipsForWaveform.Append(GetUserEventRelationship(w.AssetId));
            }
            // This scale type drives both the container's scale and a separate x-axis scale
            // instance, and it also supplies the container's unit.
            var scType = GetScaleType(relationshipsForWaveform, PlotTypes.StatorProfile, false, true);
            plot.Title = generator.Name;
            var container = new Container
            {
                Id = Guid.NewGuid(),
                PlotId = plot.Id,
                NameId = "StatorProfileContainer",
                Name = generator.Name,
                Title = generator.Path,
                PadAutoScale = true,
                Type = PlotTypes.StatorProfile,
                NumberOfMajorTicks = 4,
                ChildId = generator.AssetId,
                Scale = Scale.CreateFromScaleType(scType),
                UnitId = scType.UnitId
            };
            var xAxisScale = Scale.CreateFromScaleType(scType);
            var trace = CreateTrace(generator.AssetId, container.Id, generator, new Palette(), "StatorProfile Trace", relationshipsForWaveform, xAxisScale, false);
            trace.IsHydro = true;
            // TimeOffset is the property the trace reads for its x values.
            trace.XPath = "TimeOffset";
            trace.SupportsNoData = false;
            container.Traces.Add(trace);
            trace.TraceTitle = "StatorProfile".Translate();
            trace.ConverterTypeId = DataConverterReference.StatorProfileType;
            trace.SubUnitId = GetFillHeaderSubunit(scType);
            // No connecting line is drawn between the trace's points.
            trace.LineStyle = (int)LineStyle.NoLine;
            plot.PlotComponents.Add(container);
            plot.Containers.Add(container);
            plot.PlotComponents.Add(trace);
            BaseFactory.AddSpeedReferenceForDynamicPlots(currentAssetGuid, trace);
            plot.PlotComponents.Append(trace.Relationships);
            // The overlay trace is named after this trace's NameId with "Overlay" appended.
            if (IsOverlayOn)
            {
                AddOverlayTrace(plot, container, trace, trace.NameId + "Overlay");
            }
            return plot;
        }

        private Location GetSyncWaveform(Location channel)
        {
            if (channel == null) return null;
            var allM = AssetProvider.GetElements(channel.AssetId, NormevexAFElementType.Measurement).ToList();
            // Convert.ToBoolean gives false for a null value and throws FormatException for a
            // string other than "True" or "False". The first measurement flagged synchronous is
            // returned, or null when none is.
            return allM.FirstOrDefault(meas => Convert.ToBoolean(AssetProvider.GetAttributeValue(meas.AssetId, "Is Synchronous", AssetProvider.GetServerTime(), null, false)));
        }
    }
}
