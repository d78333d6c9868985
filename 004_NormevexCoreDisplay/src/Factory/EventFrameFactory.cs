/*
 * Builds event-frame plots for a location. RetrievePlots keeps only the event plot flags this
 * factory handles and gives GetOrCreateOrUpdate a builder that calls GetPlot. GetPlot picks one
 * plot type by priority, reuses a matching original plot or creates a new one, and fills it with a
 * container, a single trace and that trace's relationship records. For plain event frames, the
 * trace's relationships point to the reference assets and speed references found through the point
 * locations. For the other two types, it gets one alarm-events relationship.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.Client.CMS.DataConverters;
using Normevex.CoreDisplay.Plots;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Normevex.Client.CMS.PlotFactory;

namespace Normevex.CoreDisplay.Factory
{
    /// <summary>
    /// Handles only the plot types named in RelevantFlags; BaseFactory drives when RetrievePlots
    /// runs.
    /// </summary>
    public class EventFrameFactory: BaseFactory
    {
        public EventFrameFactory(IProvider provider, IStore preferenceStore, IStore locationStore) : base(preferenceStore, provider, locationStore, null)
        {
            // Any requested flag outside these three is masked off in RetrievePlots.
            RelevantFlags = (uint)(PlotTypes.EventFrame|PlotTypes.EventFrameWithSpeed|PlotTypes.MotorDataComparison);
        }
        
        /// <summary>
        /// Resolves a flag set to a single type by priority: MotorDataComparison first, then
        /// EventFrameWithSpeed, else EventFrame. For example, EventFrame|EventFrameWithSpeed yields
        /// EventFrameWithSpeed, and a set with none of them yields EventFrame.
        /// </summary>
        private PlotTypes GetPlotType(uint types)
        {
            if (types.HasFlag(PlotTypes.MotorDataComparison))
                return PlotTypes.MotorDataComparison;
            if (types.HasFlag(PlotTypes.EventFrameWithSpeed))
                return PlotTypes.EventFrameWithSpeed;
            return PlotTypes.EventFrame;
        }
        
        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext,
            FactoryLocations locations, IList<Plot> origPlots)
        {
            // A request with several matching flags still produces only one plot, chosen later by
            // GetPlotType.
            var relevantTypes = plotFlags & RelevantFlags;

            // The builder ignores its argument and always works from the masked flags. Asset
            // locations get the attribute locations added after the assets.
            return GetOrCreateOrUpdate(relevantTypes, (uint c) =>
                GetPlot(origPlots, rootLocation, relevantTypes, locations.Points.ToList(), locations.Assets.ToList().Append(locations.Attributes)), origPlots);
        }
        
        private IList<Plot> GetPlot(IList<Plot> originalPlots, Location context, uint relevantTypes, IList<Location> pointLocations, IList<Location> assetLocations)
        {
            var type = GetPlotType(relevantTypes);
            // Looks up an existing plot of this type for the context's asset (with an empty name)
            // so it is updated rather than duplicated. Only when none is found does it make a new
            // plot with a fresh Id, named after the type.
            var plot = GetPlot(originalPlots, type, context.AssetId, "") ??
                       new Plot(type){Id = Guid.NewGuid(), LocationId = context.Id, AssetId = context.AssetId, NameId = type.Name()};

            // Plain event frames use only the point locations; the other types receive points and
            // assets together.
            if (type == PlotTypes.EventFrame)
            {
                var references = CreateCombinedReferenceList(context, type, plot.Id, pointLocations).ToList();
                var containers = references.OfType<Container>().ToList();
                // The plot gets every record, and the containers among them are also registered in
                // plot.Containers.
                plot.PlotComponents.Append(references);
                containers.Each(c =>
                {
                    plot.Containers.Add(c);
                });
            }
            else
            {
                var components =
                    CreateCombinedEventList(context, type, plot.Id, new List<Location>(pointLocations).Append(assetLocations)).ToList();
                // With no components this type yields no plot at all, while the EventFrame branch
                // returns the plot even if its reference list is empty.
                if (!components.Any())
                    return new List<Plot>();
            
                var containers = components.Where(c => c is Container).ToList().ConvertAll(c => c as Container);
                plot.PlotComponents.Append(components);
                containers.Each(c =>
                {
                    plot.Containers.Add(c);
                });
            }
            
            return plot.ToEnumerable().ToList();
        }
        
        /// <summary>
        /// Returns container, trace and relationships in that order, or an empty list when there
        /// are no point locations.
        /// </summary>
        private IEnumerable<Record> CreateCombinedReferenceList(Location location, PlotTypes containerType, Guid plotId, IList<Location> pointLocations)
        {
            if (pointLocations == null || !pointLocations.Any())
                return new List<Record>();

            var list = new List<Record>();
            var container = Container.Create("EventFrame", location, containerType, location.Name, location.Path);
            container.PlotId = plotId;
            var typeId = DataConverterReference.EventType;
            
            IList<Relationship> relationships = new List<Relationship>();

            IList<Guid> equipmentGuids = new List<Guid>();
            IList<Guid> speedReferenceGuids = new List<Guid>();
            
            foreach (var point in pointLocations)
            {
                // Points whose reference asset cannot be found add no equipment link, but their
                // speed reference is still read.
                Location refLocation = ReferenceDataService.FindAsset(point.AssetId, AssetProvider);
                if(refLocation.IsNotNull())
                    equipmentGuids.Add(refLocation.AssetId);
                
                var speedReferenceId = Guid.Empty;
                // Reads the point asset's "Speed Reference ID" attribute at the provider's current
                // server time; a null or empty Guid counts as none.
                var speedRefValue = AssetProvider.GetAttributeValue(point.AssetId, "Speed Reference ID", 
                    AssetProvider.GetServerTime());
                if(speedRefValue.IsNotNull() && !speedRefValue.Equals(Guid.Empty))
                    speedReferenceId = (Guid)speedRefValue;

                if (speedReferenceId != Guid.Empty)
                    speedReferenceGuids.Add(speedReferenceId);
            }
            
            // Distinct ensures several points sharing one reference asset give only one
            // HasManyReferences link.
            foreach (var equipmentGuid in equipmentGuids.Distinct())
            {
                relationships.Add(new Relationship()
                {
                    Id = Guid.NewGuid(),
                    ChildId = equipmentGuid,
                    TypeId = DataReference.HasManyReferences,
                    Order = 0,
                });
            }

            // Speed references are de-duplicated the same way, each becoming one HasSpeed link.
            foreach (var speedGuid in speedReferenceGuids.Distinct())
            {
                relationships.Add(new Relationship()
                {
                    Id = Guid.NewGuid(),
                    ChildId = speedGuid,
                    TypeId = DataReference.HasSpeed,
                    Order = 0,
                });
            }

            // The trace belongs to the container and to the context location's asset.
            var eventFrameTrace = new Trace()
            {
                Id = Guid.NewGuid(),
                ContainerId = container.Id,
                NameId = "EventFrameTrace",
                LineStyle = (int)LineStyle.NoLine,
                SupportsNoData = false,
                Active = true,
                XPath = "DateTime",
                IsFabricated = true,
                PointId = location.AssetId,
                Relationships = relationships.ToList(),
                ConverterTypeId = typeId,
                IsReversed = true,
                YPath = "Double",
            };
            
            // ParentId is set only after the trace has its generated Id, which the relationships
            // reference.
            relationships.Each(rel => rel.ParentId = eventFrameTrace.Id);
            container.Traces = new System.Collections.ObjectModel.ObservableCollection<Trace>{eventFrameTrace};
            list.Append(container).Append(eventFrameTrace).Append(relationships);
            return list;
        }

        /// <summary>
        /// Builds the same container and trace shape as CreateCombinedReferenceList, but with one
        /// fixed alarm-events relationship instead of per-point links.
        /// </summary>
        private IEnumerable<Record> CreateCombinedEventList(Location location, PlotTypes containerType, Guid plotId, IList<Location> pointLocations)
        {
            //Combined EF container
            var list = new List<Record>();
            var container = Container.Create("EventFrame", location, containerType, location.Name, location.Path);
            container.PlotId = plotId;
            var typeId = DataConverterReference.EventType;

            IList<Relationship> relationships = new List<Relationship>();
            
            // ChildId is left as Guid.Empty.
            relationships.Add(new Relationship()
            {
                Id = Guid.NewGuid(),
                ChildId = Guid.Empty,
                TypeId = DataReference.HasManyAlarmEvents,
                Order = 0,
            });
            
            // Differs from the reference trace only in its name and its relationship.
            var eventFrameTrace = new Trace()
            {
                Id = Guid.NewGuid(),
                ContainerId = container.Id,
                NameId = "EventTrace",
                LineStyle = (int)LineStyle.NoLine,
                SupportsNoData = false,
                Active = true,
                XPath = "DateTime",
                IsFabricated = true,
                PointId = location.AssetId,
                Relationships = relationships.ToList(),
                ConverterTypeId = typeId,
                IsReversed = true,
                YPath = "Double",
            };

            relationships.Each(rel => rel.ParentId = eventFrameTrace.Id);
            container.Traces = new System.Collections.ObjectModel.ObservableCollection<Trace>{eventFrameTrace};
            list.Append(container).Append(eventFrameTrace).Append(relationships);
            if (relationships.Any())
                return list;
            
            return new List<Record>();
        }
    }
}
