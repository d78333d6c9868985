/*
 * Builds rotor profile plots for hydro channels whose asset has a "Channel Type" attribute equal
 * to "Air Gap". RetrievePlots keeps only the rotor profile flag and hands BuildPlots to
 * GetOrCreateOrUpdate as the builder. BuildPlots filters the channels, then BuildProfileContainers
 * walks the event frame guids under each channel and calls BuildRotorProfile for each one.
 * BuildRotorProfile returns null for non-synchronous waveforms. Otherwise it reuses a matching
 * original plot, or creates a new one, and fills it with one container holding one rotor profile
 * trace. Every attribute read goes through AssetProvider at the current server time.
 */
using Autofac.Features.OwnedInstances;
using Normevex.Client.CMS.DataConverters;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Normevex.CoreDisplay.Plots;

namespace Normevex.Client.CMS.PlotFactory
{
    public class RotorProfileFactory : BaseFactory
    {
        public override bool IsSortSupported => true;

        public RotorProfileFactory(IProvider provider, IStore preferenceStore, IStore locationStore, IActiveReferenceData references)
            : base(preferenceStore, provider, locationStore, references)
        {
            // RetrievePlots ANDs the requested flags with this mask, so only the RotorProfile bit
            // reaches BuildPlots.
            RelevantFlags = (uint)PlotTypes.RotorProfile;
        }

        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> originalPlots)
        {
            // If plotFlags has RotorProfile plus other bits, types keeps only RotorProfile; if
            // RotorProfile is absent, types is 0.
            uint types = plotFlags & RelevantFlags;
            // The builder ignores its argument; originalPlots is passed along so existing plots
            // can be matched and reused.
            return GetOrCreateOrUpdate(types, _ => BuildPlots(currentContext,locations, originalPlots, (PlotTypes)types), originalPlots);
        }

        private IList<Plot> BuildPlots(Location currentContext ,FactoryLocations locations, IList<Plot> origPlots, PlotTypes types)
        {
            var plots = new List<Plot>();
            var HydroChannels = locations.Points.Where(IsHydroChannel).ToList();
            var AirGapChannels = AirGapFilter(HydroChannels);
            BuildProfileContainers(origPlots.ToList(), plots, AirGapChannels, types);

            // Every returned plot, reused or new, has its LocationId overwritten with the current
            // context.
            plots.ForEach(p => { p.LocationId = currentContext.Id; });

            return plots;
        }

        private List<Location> AirGapFilter(List<Location> allHydroChannels)
        {
            var hydroChannels = new List<Location>();
            foreach (Location loc in allHydroChannels)
            {
                var ChannelAssetGuid = loc.AssetId;
                // The `as string` cast gives null for a missing or non-string value, which
                // excludes the channel; the comparison with "Air Gap" is exact and case-sensitive.
                string channelType = AssetProvider.GetAttributeValue(ref ChannelAssetGuid, ("Channel Type"), AssetProvider.GetServerTime(), null, false) as string;
                if (channelType == "Air Gap")
                {
                    hydroChannels.Add(loc);
                }
            }
            return hydroChannels;
        }

        private void BuildProfileContainers(List<Plot> originalPlots, List<Plot> plots, IList<Location> points, PlotTypes plotFlags)
        {
            List<Plot> rotorProfiles = new List<Plot>();
            List<Guid<IAsset>> wfGuids = new List<Guid<IAsset>>();
            foreach (var point in points)
            {
                // Each event frame guid under the channel is treated as one waveform candidate.
                var assetGuidsByType = AssetProvider.GetGuids(point.AssetId, NormevexAFElementType.EventFrame);

                foreach (var wf in assetGuidsByType)
                {
                    rotorProfiles.Add(BuildRotorProfile(originalPlots, wf, point, plotFlags));
                    wfGuids.Add(wf);
                }
            }
            plots.Append(rotorProfiles.Where(c => c != null));
        }

        public Plot BuildRotorProfile(List<Plot> originalPlots, in Guid<IAsset> wf, Location point, PlotTypes plotTypes)
        {
            // Convert.ToBoolean turns a null attribute value into false, so a waveform without "Is
            // Synchronous" is skipped.
            bool isSyncWaveform = Convert.ToBoolean(AssetProvider.GetAttributeValue(in wf, ("Is Synchronous"), AssetProvider.GetServerTime(), null, false));

            // The relationship list starts with the timebase waveform link at order 0; the asset
            // and user event links are added below.
            var result = new Tuple<Guid<IAsset>, List<Relationship>>
            (wf, new List<Relationship> {
               new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = wf,
                    TypeId = DataReference.HasTimebaseWaveform,
                    Order = 0
                }
            });

            // Asynchronous waveforms return before any plot, container or trace is created.
            if (isSyncWaveform == false)
            {
                return null;
            }

            var rotorProfileConverter = DataConverterReference.RotorProfileType;

            if (result != null)
            {
                result.Item2.Append(new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = point.AssetId,
                    TypeId = DataReference.HasAsset,
                    Order = 0,
                    RelationshipType = RelationshipTypes.System,
                    Name = "HydroChannel"

                });
                result.Item2.Append(GetUserEventRelationship(in wf, true));
                // Only synchronous waveforms reach this point, so this yields Synchronous and the
                // discriminator gets no " Async" suffix.
                var m_WaveformType = isSyncWaveform == false ? WaveformSyncType.Asynchronous : WaveformSyncType.Synchronous;
                string discriminator = GetDescriptionDiscriminator(m_WaveformType, point.AssetId);
                var datavalue = AssetProvider.GetElement(in wf);

                // A plot is matched by type, element asset and description; if none matches, a new
                // one gets a fresh Id. In both cases the title is then reset.
                var plot = GetPlot(originalPlots, PlotTypes.RotorProfile, datavalue.AssetId, discriminator) ??
                           new Plot(PlotTypes.RotorProfile) { Id = Guid.NewGuid(), AssetId = datavalue.AssetId, Description = discriminator, AssetPath = datavalue.NameAndPath, NameId = "RotorProfile" };
                plot.Title = point.Name + "\\" + datavalue.Name;

                var IsHydro = IsHydroChannel(point);

                // The scale is derived from the waveform relationships, using Timebase as the plot
                // type.
                var scale = GetScaleType(result.Item2, PlotTypes.Timebase, true, IsHydro);

                var container = new Container()
                {
                    Id = Guid.NewGuid(),
                    PlotId = plot.Id,
                    NameId = ("RotorProfileContainer"),
                    Name = point.Name,
                    Title = point.Path,
                    PadAutoScale = true,
                    Type = PlotTypes.RotorProfile,
                    NumberOfMajorTicks = 4,
                    ChildId = point.AssetId,
                    Scale = Scale.CreateFromScaleType(scale),
                    UnitId = scale.UnitId
                };

                // The trace gets its scale from a second CreateFromScaleType call on the same
                // scale type.
                var plotScale = Scale.CreateFromScaleType(scale);

                var trace = CreateTrace(result.Item1, container.Id, point, new Palette(), "RotorProfile Trace", result.Item2, plotScale, false);
                trace.IsHydro = IsHydroChannel(point);
                trace.XPath = "TimeOffset";
                trace.SupportsNoData = false;

                container.Traces.Add(trace);

                trace.TraceTitle = datavalue.Name;
                trace.ConverterTypeId = rotorProfileConverter;
                // This is 1 for acceleration or velocity unit sets and 0 otherwise.
                trace.SubUnitId = GetFillHeaderSubunit(scale);


                // The container goes into both PlotComponents and Containers, and the trace is
                // added to PlotComponents after it.
                plot.PlotComponents.Add(container);
                plot.Containers.Add(container);
                plot.PlotComponents.Add(trace);

                // The waveform's parent asset is passed on for the speed reference of the dynamic
                // plot.
                var parent = AssetProvider.GetParent(result.Item1);

                AddSpeedReferenceForDynamicPlots(parent, trace);

                plot.PlotComponents.Append(trace.Relationships);

                // An overlay trace is added only while IsOverlayOn is set, and it is named after
                // the trace's NameId.
                if (IsOverlayOn)
                {
                    AddOverlayTrace(plot, container, trace, trace.NameId + "Overlay");
                }

                return plot;
            }

            return null;
        }

        private static bool IsHydroChannel(Location chan)
        {
            // A null location or a null category list counts as not a hydro channel.
            if (chan?.CategoryStrings == null)
            {
                return false;
            }
            return chan.CategoryStrings.Contains("Tordator.Category.Element.HydroChannel");
        }

        private string GetDescriptionDiscriminator(WaveformSyncType waveformType, in Guid<IAsset> assetId)
        {
            // For a description "D", a synchronous waveform gives "D" and any other type gives "D
            // Async".
            return GetDescription(in assetId) + (waveformType == WaveformSyncType.Synchronous ? "" : " Async");
        }

        public static int GetFillHeaderSubunit(ScaleType scaleType)
        {
            int fillWithSubUnit = 0;
            // Example: an acceleration or velocity unit set changes the result from 0 to 1.
            var unitSet = Guid<UnitSet>.FromRaw(scaleType.UnitSetId);


            bool autoscaleAcceleration = UnitSet.IsAcceleration(ref unitSet);
            bool autoscaleVelocity = UnitSet.IsVelocity(ref unitSet);

            if (autoscaleAcceleration || autoscaleVelocity)
            {
                fillWithSubUnit = 1;
            }
            return fillWithSubUnit;
        }
    }
}
