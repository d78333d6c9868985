/*
 * Builds one shaft centerline plot per bearing location. RetrievePlots gives GetOrCreateOrUpdate a
 * delegate that calls AddShaftCenterlines, and AddShaftCenterlines calls GetPlot once per bearing.
 * GetPlot finds the bearing's two measurement points and orders them into X and Y with BuildXY. It
 * then picks a gap tag on each point with IsGap and builds the relationship list, a plot, a main
 * container holding one trace, and one container per channel. AssetProvider and IsOverlayOn come
 * from BaseFactory and are shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.Model;
using Normevex.CoreDisplay.Plots;

namespace Normevex.CoreDisplay.Factory
{
    public class ShaftCenterLineFactory : BaseFactory
    {
        /// <summary>
        /// The arguments are passed to the base constructor in a different order: preferencesConfig
        /// comes first and assetProvider second. RelevantFlags is set to the ShaftCenterline flag
        /// alone.
        /// </summary>
        public ShaftCenterLineFactory(IProvider assetProvider, IStore preferencesConfig, IStore locationStore, IActiveReferenceData references) : base(preferencesConfig, assetProvider, locationStore, references)
        {
            RelevantFlags = (uint) PlotTypes.ShaftCenterline;
        }

        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> originalPlots)
        {
            // The delegate ignores its parameter. The bearing and point sequences are copied with
            // ToList before each call, so AddShaftCenterlines works on fixed lists.
            return GetOrCreateOrUpdate((uint)PlotTypes.ShaftCenterline, c => AddShaftCenterlines(locations.Bearings.ToList(), locations.Points.ToList(), currentContext, originalPlots), originalPlots);
        }

        private IList<Plot> AddShaftCenterlines(IList<Location> bearingLocations, IList<Location> pointLocations, Location context, IList<Plot> originalPlots)
        {
            List<Plot> workingPlots = new List<Plot>();
            // Produces one plot per bearing, in bearing order. An empty bearing list yields an
            // empty result.
            foreach (Location bearing in bearingLocations)
            {
                Plot plot = GetPlot(pointLocations, context, bearing, originalPlots);
                workingPlots.Add(plot);
            }
            return workingPlots;
        }

        private Plot GetPlot(IList<Location> pointLocations, Location context, Location bearing, IList<Plot> originalPlots)
        {
            // Version and server time are read once per bearing, so the X and Y attribute lookups
            // below both use the same timestamp.
            int version = AssetProvider.GetVersion();
            DateTime serverTime = AssetProvider.GetServerTime();
            Location pointX;
            Location pointY;
            // At version 2 or below, the bearing's X and Y attributes hold AF elements, and their
            // IDs are matched against all point locations. Above version 2, the attributes hold
            // Guids, which are matched only against the bearing's own child locations.
            if (version <= 2)
            {
                pointX = pointLocations.FirstOrDefault(tbl => tbl.AssetId == ((OSIsoft.AF.Asset.AFElement)AssetProvider.GetAttributeValue(bearing.AssetId, "X", serverTime)).ID);
                pointY = pointLocations.FirstOrDefault(tbl => tbl.AssetId == ((OSIsoft.AF.Asset.AFElement)AssetProvider.GetAttributeValue(bearing.AssetId, "Y", serverTime)).ID);
            }
            else
            {
                Guid secondChannelId = (Guid)AssetProvider.GetAttributeValue(bearing.AssetId, "BearingSecondId", serverTime);
                Guid firstChannelId = (Guid)AssetProvider.GetAttributeValue(bearing.AssetId, "BearingFirstId", serverTime);
                pointX = bearing.ChildLocations.FirstOrDefault(tbl => tbl.AssetId == secondChannelId);
                pointY = bearing.ChildLocations.FirstOrDefault(tbl => tbl.AssetId == firstChannelId);
            }

            // Attribute naming does not decide the axes: BuildXY reassigns X and Y from each
            // point's orientation and direction.
            BuildXY(pointX, pointY, out Location x, out Location y);
            
            Guid amplitudeAssetId = x.AssetId;
            // Takes the first tag on the X point whose measurement type is gap. If none qualifies,
            // FirstOrDefault returns Guid.Empty.
            Guid amplitudeGuid = AssetProvider.GetGuids(x.AssetId, NormevexAFElementType.Tag).FirstOrDefault(IsGap);
            
            
            Guid amplitudeAssetIdTwo = y.AssetId;
            Guid amplitudeGuidYtwo = AssetProvider.GetGuids(y.AssetId, NormevexAFElementType.Tag).FirstOrDefault(IsGap);
            
            
            var ids = new List<Guid> {amplitudeGuid, amplitudeGuidYtwo};
            // Speed reference relationships for both gap tags, with duplicates removed by
            // Distinct.
            List<Relationship> relations = BaseFactory.GetSpeedReferenceRelationships(ids).Distinct().ToList();
            // The X gap tag is bound as HasManyValuesA and the Y gap tag as HasManyValuesB, both
            // reading scaled data.
            var relationshipOne = new Relationship
            {
                Id = Guid.NewGuid(),
                ChildId = amplitudeGuid,
                TypeId = DataReference.HasManyValuesA,
                RelationshipType = RelationshipTypes.BandAlarm,
                Name = "oner",
                ChildSource = Normevex.CoreDisplay.Model.WaveformContainerAttributeKeys.ScaledData,
            };
            var relationshipTwo = new Relationship
            {
                Id = Guid.NewGuid(),
                ChildId = amplitudeGuidYtwo,
                TypeId = DataReference.HasManyValuesB,
                RelationshipType = RelationshipTypes.BandAlarmWarning,
                Name = "twor",
                ChildSource = Normevex.CoreDisplay.Model.WaveformContainerAttributeKeys.ScaledData,
            };

            // The same two tags are referenced again as amplitudes A and B, with Order 4.
            var gapReferenceA = new Relationship
            {
                Id = Guid.NewGuid(),
                ChildId = amplitudeGuid,
                TypeId = DataReference.HasAmplitudeA,
                RelationshipType = RelationshipTypes.BandAlarm,
                Name = "GapReferenceA",
                ChildSource = WaveformContainerAttributeKeys.ScaledData,
                Order = 4
            };
            var gapReferenceB = new Relationship
            {
                Id = Guid.NewGuid(),
                ChildId = amplitudeGuidYtwo,
                TypeId = DataReference.HasAmplitudeB,
                RelationshipType = RelationshipTypes.BandAlarmWarning,
                Name = "GapReferenceB",
                ChildSource = WaveformContainerAttributeKeys.ScaledData,
                Order = 4
            };

            // Two inserts at index 0 reverse their order. With speed relations [s1], the list
            // becomes [relationshipTwo, relationshipOne, s1, gapReferenceA, gapReferenceB].
            relations.Insert(0, relationshipOne);
            relations.Insert(0, relationshipTwo);
            relations.Add(gapReferenceA);
            relations.Add(gapReferenceB);

            relations.Append(GetUserEventRelationship(new List<Guid>() { amplitudeGuid }));
            string order = AssetProvider.GetMachineOrder(bearing.AssetId);
            // The title uses the point names in lookup order, not in BuildXY order. Names "A" and
            // "B" give "A B".
            string titleString = String.Format("{0} {1}", pointX.Name, pointY.Name);
            // Reuses a plot from originalPlots that matches this type, bearing asset and machine
            // order. A new half plot is created only when none is found.
            Plot plot = GetPlot(originalPlots, PlotTypes.ShaftCenterline, bearing.AssetId, order);

            if (plot == null)
            {
                plot = new Plot(PlotTypes.ShaftCenterline)
                {
                    Id = Guid.NewGuid(),
                    AssetId = bearing.AssetId,
                    IsHalfPlot=true,
                    LocationId = context.Id,
                    Description = order,
                    AssetPath = bearing.NameAndPath,
                    NameId = "ShaftCenterline"
                };
            }
            // Path and title are refreshed on reused plots as well as on new ones.
            plot.AssetPath = bearing.NameAndPath;
            plot.Title = titleString;

            // The scale type is derived from the full relationship list. The container and the
            // trace each get a separate Scale built from it.
            ScaleType scaleType = GetScaleType(relations, PlotTypes.ShaftCenterline, true, true);
            Scale scale = Scale.CreateFromScaleType(scaleType);

            Container container = new Container()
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
            // Each container is registered both as a plot component and in Containers.
            plot.PlotComponents.Add(container);
            plot.Containers.Add(container);

            //Create the default scale which equals the plot scale.
            Scale containerScale = Scale.CreateFromScaleType(scaleType);

            // The trace carries every relationship and selects the shaft centerline converter.
            // XPath and YPath name the value accessors as strings.
            Trace trace = new Trace()
            {
                Id = Guid.NewGuid(),
                ContainerId = container.Id,
                ParentId = container.Id,
                AssetPath = bearing.NameAndPath,
                TraceTitle = "Position".Translate(),
                NameId = "ShaftCenterlineTrace",
                IsTraceTitleHidden = true,
                Scale = containerScale,
                UnitId = scaleType.UnitId,
                Unit = scaleType.Unit,
                XPath = "Double",
                YPath = "NullY",
                PointId = bearing.AssetId,
                Relationships = relations,
                ConverterTypeId = DataConverterReference.ShaftCenterlineType,
                Active = true,
                SubUnitId = (byte)SubUnit.Peak,
                SupportsNoData = true,
                IsReversed = false,
            };
            container.Traces.Add(trace);
            plot.PlotComponents.Add(trace);
            // ParentId can only be set once trace.Id exists. Relations is the same list object the
            // trace holds, so the trace sees these parent ids.
            relations.ForEach(r => r.ParentId = trace.Id);

            plot.PlotComponents.Append(relations);

            // Per-channel containers point at the X and Y point assets. Both share the very Scale
            // instance used by the main container.
            Container containerOne = new Container
            {
                Id = Guid.NewGuid(),
                PlotId = plot.Id,
                ParentId = plot.Id,
                ChildId = amplitudeAssetId,
                NameId = "one",
                Scale = scale,
                UnitId = scale.ScaleType.UnitId
            };

            plot.PlotComponents.Add(containerOne);
            plot.Containers.Add(containerOne);

            Container containerTwo = new Container
            {
                Id = Guid.NewGuid(),
                PlotId = plot.Id,
                ParentId = plot.Id,
                ChildId = amplitudeAssetIdTwo,
                NameId = "two",
                Scale = scale,
                UnitId = scale.ScaleType.UnitId
            };

            plot.PlotComponents.Add(containerTwo);
            plot.Containers.Add(containerTwo);


            // An overlay trace is added only when the base factory has overlay turned on.
            if (IsOverlayOn)
                AddOverlayTrace(plot, container, trace, "OverlaySCLTrace");

            return plot;
        }

        /// <summary>
        /// Orientation is unboxed as float, so a resolved value must be a boxed float. A missing
        /// value defaults to 0f, and a missing direction defaults to 0.
        /// </summary>
        private static void BuildXY(Location point1, Location point2, out Location x, out Location y)
        {
            double orientationPoint1 = (float)(Container.Provider.ResolvePath(point1, "Orientation") ?? 0f);
            object directionPoint1 = Container.Provider.ResolvePath(point1, "Direction") ?? 0;
            double orientationPoint2 = (float)(Container.Provider.ResolvePath(point2, "Orientation") ?? 0f);
            object directionPoint2 = Container.Provider.ResolvePath(point2, "Direction") ?? 0;

            // When IsYChannel judges point1 to be the Y channel, the points are swapped. Otherwise
            // point1 becomes X and point2 becomes Y.
            if (DataConverterHelpers.IsYChannel(orientationPoint1, (OrientationDirection)directionPoint1,
                orientationPoint2, (OrientationDirection) directionPoint2))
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

        private bool IsGap(Guid elementId)
        {
            // Reads the element's "Measurement Type" at the current server time, fetched fresh on
            // each call.
            object gapTypeValue = AssetProvider.GetAttributeValue(elementId, "Measurement Type", AssetProvider.GetServerTime());
            // True only for a non-null string equal to "gap" in any letter case, such as "GAP".
            // The value is cast to string, so a non-null value must be a string.
            return gapTypeValue.IsNotNull() && ((string)gapTypeValue).Equals("gap", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
