/*
 * Builds one shaft centerline plot per bearing by pairing the bearing's two measurement points and
 * their gap data streams. RetrievePlots hands GetShaftCenterlinePlots to GetOrCreateOrUpdate, and
 * for each bearing GetPlot finds the two points. BuildXY then decides which point is the X channel
 * and which is the Y channel, and IsGap picks a gap data stream under each. Next it assembles the
 * relationships, a plot reused from originalPlots or newly created, a main container with one
 * position trace, and one container per channel. Bearings missing a point or a gap stream are
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.Converters;
using Normevex.Client.CMS.DataConverters;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF.Asset;
using Setpoint.Core;
using Normevex.CoreDisplay.Plots;

namespace Normevex.Client.CMS.PlotFactory
{
    /// <summary>
    /// Creates a Shaft Center Line plot.
    /// </summary>
    public class ShaftCenterLineFactory : BaseFactory
    {
        public override bool IsSortSupported => true;

        public ShaftCenterLineFactory(IProvider assetProvider, IStore preferencesConfig, IStore locationStore, IActiveReferenceData references) 
            : base(preferencesConfig, assetProvider, locationStore, references)
        {
            RelevantFlags = (uint)PlotTypes.ShaftCenterline;
        }

        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> originalPlots)
        {
            // Bearings and points become lists once and are shared by the lookup for every
            // bearing.
            return GetOrCreateOrUpdate((uint)PlotTypes.ShaftCenterline, _ => GetShaftCenterlinePlots(locations.Bearings.ToList(), locations.Points.ToList(), currentContext, originalPlots), originalPlots);
        }

        private IList<Plot> GetShaftCenterlinePlots (IList<Location> bearingLocations, IList<Location> pointLocations, Location context, IList<Plot> originalPlots)
        {
            var plots = new List<Plot>();
            // Bearings for which GetPlot returns null are left out, so the result can be shorter
            // than the bearing list, or empty.
            foreach (var bearing in bearingLocations)
            {
                var plot = GetPlot(pointLocations, context, bearing, originalPlots);
                if (plot != null)
                    plots.Add(plot);
            }

            return plots;
        }
        private Plot GetPlot (IList<Location> pointLocations, Location context, Location bearing, IList<Plot> originalPlots)
        {
            // The provider version selects how a bearing refers to its points. Versions up to 2
            // hold element references in X and Y attributes, and later ones hold raw ids in
            // BearingFirstId and BearingSecondId.
            var version = AssetProvider.GetVersion();

            Location point1, point2;

            var serverTime = AssetProvider.GetServerTime();

            if (version <= 2)
            {
                // The attribute is cast to AFElement and its ID is matched against the flat point
                // list, whereas the newer branch searches the bearing's child locations.
                point1 = pointLocations.FirstOrDefault(tbl => tbl.AssetId == ((AFElement)AssetProvider.GetAttributeValue(bearing.AssetId, "X", serverTime)).ID);
                point2 = pointLocations.FirstOrDefault(tbl => tbl.AssetId == ((AFElement)AssetProvider.GetAttributeValue(bearing.AssetId, "Y", serverTime)).ID);
            }
            else
            {
                var secondChannelId = (Guid)AssetProvider.GetAttributeValue(bearing.AssetId, "BearingSecondId", serverTime);
                var firstChannelId = (Guid)AssetProvider.GetAttributeValue(bearing.AssetId, "BearingFirstId", serverTime);

                // point1 takes the second channel id and point2 the first; BuildXY, not this
                // order, later decides which one is X.
                point1 = bearing.ChildLocations.FirstOrDefault(tbl => tbl.AssetId == secondChannelId);
                point2 = bearing.ChildLocations.FirstOrDefault(tbl => tbl.AssetId == firstChannelId);
            }

            // If either point was not found, the bearing gets no plot.
            if (point1 == null || point2 == null)
                return null;

            // BuildXY assigns X and Y from orientation and direction, so the title order below can
            // differ from the X/Y assignment.
            BuildXY (point1, point2, out var xLocation, out var yLocation);

            // Only the first data stream whose Measurement Type is gap counts. With none,
            // FirstOrDefault yields the empty id and the bearing gets no plot.
            var xLocation_dataStreamId = AssetProvider.GetGuids(xLocation.AssetId,NormevexAFElementType.DataStream).
                FirstOrDefault(id => IsGap(id));

            var yLocation_dataStreamId = AssetProvider.GetGuids(yLocation.AssetId, NormevexAFElementType.DataStream).
                FirstOrDefault(id => IsGap(id));

            if (xLocation_dataStreamId == Guid.Empty || yLocation_dataStreamId == Guid.Empty)
                return null;

            var gapDataStreamIds = new List<Guid<IAsset>>();
            gapDataStreamIds.Add(xLocation_dataStreamId);
            gapDataStreamIds.Add(yLocation_dataStreamId);
            // The speed reference relationships of both streams, with duplicates removed, form the
            // base list that the plot-specific relationships join.
            var speedRelationships = BaseFactory.GetSpeedReferenceRelationships(gapDataStreamIds).Distinct().ToList();

            // The timing pair ties the X stream to HasManyValuesA and the Y stream to
            // HasManyValuesB, and both read scaled data.
            var timingONE = new Relationship
            {
                Id = Guid.NewGuid(),
                ChildId = xLocation_dataStreamId,
                TypeId = DataReference.HasManyValuesA,
                RelationshipType = RelationshipTypes.XChannel,
                Name = "oner",
                ChildSource = DataReference.ChildSourceScaledData
            };
            var timingTWO = new Relationship
            {
                Id = Guid.NewGuid(),
                ChildId = yLocation_dataStreamId,
                TypeId = DataReference.HasManyValuesB,
                RelationshipType = RelationshipTypes.YChannel,
                Name = "twor",
                ChildSource = DataReference.ChildSourceScaledData,
            };

            // The gap references point at the same streams as the timing pair, but as amplitude
            // values with Order 4.
            var gapReferenceA = new Relationship
            {
                Id = Guid.NewGuid(),
                ChildId = xLocation_dataStreamId,
                TypeId = DataReference.HasAmplitudeA,
                RelationshipType = RelationshipTypes.XChannel,
                Name = "GapReferenceA",
                ChildSource = DataReference.ChildSourceScaledData,
                Order = 4
            };
            var gapReferenceB = new Relationship
            {
                Id = Guid.NewGuid(),
                ChildId = yLocation_dataStreamId,
                TypeId = DataReference.HasAmplitudeB,
                RelationshipType = RelationshipTypes.YChannel,
                Name = "GapReferenceB",
                ChildSource = DataReference.ChildSourceScaledData,
                Order = 4
            };

            // Inserting at 0 twice leaves timingTWO first and timingONE second. With speed
            // relationships S1 and S2 the list becomes TWO, ONE, S1, S2, and the two Adds then
            // append GapReferenceA and GapReferenceB.
            speedRelationships.Insert(0, timingONE);
            speedRelationships.Insert(0, timingTWO);

            speedRelationships.Add(gapReferenceA);
            speedRelationships.Add(gapReferenceB);
            speedRelationships.Append(GetUserEventRelationship(xLocation_dataStreamId));

            var description = GetDescription(point1.AssetId);
            // The title joins the point names in lookup order; points named P1 and P2 give "P1
            // P2".
            var title = point1.Name + " " + point2.Name;
            // An existing plot matching the bearing and description is reused. Otherwise a new
            // half plot is created with the bearing's path and the context's location id.
            var plot = GetPlot(originalPlots, PlotTypes.ShaftCenterline, bearing.AssetId,description) ??
                       new Plot(PlotTypes.ShaftCenterline)
                       {
                           Id = Guid.NewGuid(),
                           AssetId = bearing.AssetId,
                           IsHalfPlot = true,
                           LocationId = context.Id,
                           Description = description,
                           AssetPath = bearing.NameAndPath,
                           NameId = "ShaftCenterline"
                       };
            // These are reassigned so a reused plot also picks up the current bearing path and
            // title.
            plot.AssetPath = bearing.NameAndPath;
            plot.Title = title;

            // The scale type is derived from the assembled relationships, so it is computed only
            // after the list is complete.
            var scaleType = GetScaleType(speedRelationships, PlotTypes.ShaftCenterline, true, true);
            var scale = Scale.CreateFromScaleType(scaleType);


            // The main container is registered both as a plot component and in Containers. Its
            // Scale instance is shared with both channel containers below, while the trace gets
            // its own instance built from the same scale type.
            var container = new Container
            {
                Id = Guid.NewGuid(),
                PlotId = plot.Id,
                NameId = "ShaftCenterline",
                PadAutoScale = false,
                Name = bearing.Name,
                Title = bearing.NameAndPath,
                NumberOfMajorTicks = 8,
                ChildId = bearing.AssetId,
                Scale = scale,
                UnitId = scaleType.UnitId,
                Type = PlotTypes.ShaftCenterline
            };

            plot.PlotComponents.Add(container);
            plot.Containers.Add(container);

            var scaleOfTrace = Scale.CreateFromScaleType(scaleType);

            // The machine is looked up from the X gap stream, and when none is found the trace's
            // MachineName is empty.
            var machine = AssetProvider.FindMachine(new Guid<IAsset> (xLocation_dataStreamId.RawGuid));

            var trace = new Trace
            {
                Id = Guid.NewGuid(),
                ContainerId = container.Id,
                ParentId = container.Id,
                AssetPath = bearing.NameAndPath,
                TraceTitle = Strings.Position,
                NameId = "ShaftCenterlineTrace",
                IsTraceTitleHidden = false,
                Scale = scaleOfTrace,
                UnitId = scaleType.UnitId,
                Unit = scaleType.Unit,
                XPath = "Double",
                YPath = "NullY",
                PointId = bearing.AssetId,
                Relationships = speedRelationships,
                ConverterTypeId = DataConverterReference.ShaftCenterlineType,
                Active = true,
                SubUnitId = 3,
                SupportsNoData = true,
                IsReversed = false,
                MachineName = machine?.Name ?? string.Empty
            };

            container.Traces.Add(trace);

            plot.PlotComponents.Add(trace);

            // Every relationship, the speed ones included, is parented to the trace, so the trace
            // must be built first to have its generated Id.
            speedRelationships.ForEach(r => r.ParentId = trace.Id);

            plot.PlotComponents.Append(speedRelationships);

            // Each channel gets its own container, keyed by the channel location's asset id,
            // parented to the plot and sharing the main scale.
            var xCylinderContainer = new Container
            {
                Id = Guid.NewGuid(),
                PlotId = plot.Id,
                ParentId = plot.Id,
                ChildId = xLocation.AssetId,
                NameId = "one",
                Scale = scale,
                UnitId = scale.ScaleType.UnitId
            };

            plot.PlotComponents.Add(xCylinderContainer);
            plot.Containers.Add(xCylinderContainer);

            var yCylinderContainer = new Container
            {
                Id = Guid.NewGuid(),
                PlotId = plot.Id,
                ParentId = plot.Id,
                ChildId = yLocation.AssetId,
                NameId = "two",
                Scale = scale,
                UnitId = scale.ScaleType.UnitId
            };

            plot.PlotComponents.Add(yCylinderContainer);
            plot.Containers.Add(yCylinderContainer);

            // An overlay trace is added only when overlay mode is on, and it reuses the main
            // container and trace.
            if (IsOverlayOn)
                AddOverlayTrace(plot, container, trace, "OverlaySCLTrace");

            return plot;
        }

        private static void BuildXY (Location point1, Location point2, out Location x, out Location y)
        {
            // A missing orientation or direction defaults to 0 before IsYChannel compares the two
            // points.
            var orientation1 = (float?)(Container.Provider.ResolvePath(point1, "Orientation")) ?? 0F;
            var direction1 = Container.Provider.ResolvePath(point1, "Direction") ?? 0;

            var orientation2 = (float?)(Container.Provider.ResolvePath(point2, "Orientation")) ?? 0F;
            var direction2 = Container.Provider.ResolvePath(point2, "Direction") ?? 0;

            var isPoint1Y = DataConverterHelpers.IsYChannel(orientation1, (OrientationDirection)direction1,
                orientation2, (OrientationDirection)direction2);

            // When point1 is judged to be the Y channel the pair is swapped; otherwise point1
            // stays X.
            if (isPoint1Y)
            {
                y = point1;
                x = point2;
            }
            else
            {
                y = point2;
                x = point1;
            }
        }

        private bool IsGap(in Guid<IAsset> elementId)
        {
            var measurementType = AssetProvider.GetAttributeValue(elementId, "Measurement Type", AssetProvider.GetServerTime());
            // A null attribute does not count as gap. The comparison ignores case with the
            // invariant culture, so "Gap" and "GAP" both match.
            return measurementType != null && ((string) measurementType).Equals("gap", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
