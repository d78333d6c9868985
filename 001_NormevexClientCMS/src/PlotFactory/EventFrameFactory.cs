/*
 * Builds at most one event-style plot for the root location. RetrievePlots masks the requested
 * flags and hands GetPlot to the base GetOrCreateOrUpdate. GetPlot picks a single plot type by
 * priority, reuses or creates a Plot, and fills it with one container, one trace and that trace's
 * relationships. Event plots link the trace to the machines and speed points of the given point
 * locations. Event-frame and alarm-frame plots link it to the machines found for the selected
 * points. Each relationship gets its ParentId only after the trace exists, because it needs the
 * trace's Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.DataConverters;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Criteria;
using Normevex.Core.Domain.Factories;
using Normevex.Core.Domain.Model;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.CoreDisplay.DataConverters;

namespace Normevex.Client.CMS.PlotFactory
{
	/// <summary>
	/// EventFrameFactory class.
	/// </summary>
	public class EventFrameFactory : BaseFactory
	{
		public EventFrameFactory(IProvider provider, IStore preferenceStore, IStore locationStore) : base(preferenceStore, provider, locationStore, null)
		{
			// RelevantFlags limits which plot-type bits this factory answers to, and RetrievePlots
			// masks incoming flags with it.
			RelevantFlags = (uint)(PlotTypes.PlotEventFrame | PlotTypes.PlotAlarmFrame | PlotTypes.PlotEvent);
		}

		/// <summary>
		/// Picks one type when several bits are set; for example, PlotAlarmFrame together with
		/// PlotEvent yields PlotAlarmFrame. With neither frame bit set it returns PlotEvent, even
		/// if that bit is clear as well.
		/// </summary>
		private static PlotTypes GetPlotType(uint types)
		{
			// event frames and alarm frames have top priority
			if (types.HasFlag(PlotTypes.PlotEventFrame))
				return PlotTypes.PlotEventFrame;
			if (types.HasFlag(PlotTypes.PlotAlarmFrame))
				return PlotTypes.PlotAlarmFrame;
			// events have second priority
			return PlotTypes.PlotEvent;
		}



		protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> originalPlots)
		{
			// Masking means GetPlotType only ever sees the three bits set in the constructor.
			uint relevantTypes = plotFlags & RelevantFlags;
			// The lambda ignores its argument and closes over originalPlots, rootLocation and a
			// list copied from locations.Points at this call.
			return GetOrCreateOrUpdate(relevantTypes, _ => GetPlot(originalPlots, rootLocation, relevantTypes, locations.Points.ToList()), originalPlots);
		}

		private IList<Plot> GetPlot(IList<Plot> originalPlots, Location context, uint relevantTypes, IList<Location> pointLocations)
		{
			PlotTypes type = GetPlotType(relevantTypes);
			// An existing plot is looked up by type, the context's AssetId and an empty string; a
			// new plot gets a fresh Id and is tied to the context location.
			Plot plot = BaseFactory.GetPlot(originalPlots, type, context.AssetId, "") ??
						new Plot(type)
						{
							Id = Guid.NewGuid(),
							LocationId = context.Id,
							AssetId = context.AssetId,
							NameId = type.Name()
						};

			switch (type)
			{
				case PlotTypes.PlotEvent:
					{
						// Event plots are still returned when this list is empty, for example when
						// there are no point locations.
						List<Record> containerAndTrace = CreateCombinedReferenceList(context, type, plot.Id, pointLocations).ToList();
						var containers = containerAndTrace.OfType<Container>().ToList();
						plot.PlotComponents.Append(containerAndTrace);
						containers.Each(plot.Containers.Add);
						break;
					}
				case PlotTypes.PlotEventFrame:
				case PlotTypes.PlotAlarmFrame:
					{
						List<Record> containerAndTrace = CreateCombinedEventList(context, type, plot.Id).ToList();
						// Frame plots return an empty list instead of a plot when no records come
						// back.
						if (!containerAndTrace.Any())
							return new List<Plot>();
						var containers = containerAndTrace.OfType<Container>().ToList();
						plot.PlotComponents.Append(containerAndTrace);
						containers.Each(plot.Containers.Add);
						break;
					}
			}

			return new Plot[] { plot }.ToList();
		}

		private IEnumerable<Record> CreateCombinedReferenceList(Location location, PlotTypes containerType, Guid plotId, IList<Location> pointLocations)
		{
			// A null or empty point list yields no records, so no container or trace is built.
			if (pointLocations == null || !pointLocations.Any())
				return new List<Record>();
			List<Record> containerAndTraces = new();

			Container container = Container.Create("EventFrame", location, containerType, location.Name, location.Path);
			container.PlotId = plotId;

			var valueConverterId = DataConverterReference.EventType;

			// Find all the machines that the reference points belong to
			IList<Guid> machineIds = new List<Guid>();
			IList<Guid> speedIds = new List<Guid>();
			foreach (Location pointLocation in pointLocations)
			{
				// A point whose asset is not found adds no machine id, but its speed attribute is
				// still read.
				Location machine = AssetProvider.FindAsset(pointLocation.AssetId);

				if (machine != null)
					machineIds.Add(machine.AssetId);

				// The attribute is read at the provider's current server time; only a non-empty
				// Guid counts, and any other value is ignored.
				object speedAttribute = AssetProvider.GetAttributeValue(pointLocation.AssetId, "Speed Reference ID", AssetProvider.GetServerTime());

				if (speedAttribute is Guid speedId)
					if (speedId != Guid.Empty)
						speedIds.Add(speedId);
			}

			// Distinct stops duplicates when points share a machine; for example, three points on
			// two machines give two HasManyReferences relationships.
			List<Relationship> relationships = machineIds.Distinct()
				.Select(assetId => new Relationship
				{
					Id = Guid.NewGuid(),
					ChildId = assetId,
					TypeId = DataReference.HasManyReferences,
					Order = 0
				}).ToList();

			//Add relationship to speed points if available
			relationships.AddRange(speedIds.Distinct()
				.Select(speedId => new Relationship
				{
					Id = Guid.NewGuid(),
					ChildId = speedId,
					TypeId = DataReference.HasSpeed,
					Order = 0
				}));

			Trace eventFrameTrace = new Trace
			{
				Id = Guid.NewGuid(),
				ContainerId = container.Id,
				NameId = "EventFrameTrace",
				LineStyle = 1,
				SupportsNoData = false,
				Active = true,
				XPath = "DateTime",
				IsFabricated = true,
				PointId = location.AssetId,
				Relationships = relationships.ToList(),
				ConverterTypeId = valueConverterId,
				IsReversed = true,
				YPath = "Double"
			};

			// ParentId can only be set here, after the trace initializer has generated the trace
			// Id.
			relationships.Each(rel => rel.ParentId = eventFrameTrace.Id);

			container.Traces = new System.Collections.ObjectModel.ObservableCollection<Trace> { eventFrameTrace };
			containerAndTraces.Append(container).Append(eventFrameTrace).Append(relationships);

			return containerAndTraces;
		}

		private IEnumerable<Record> CreateCombinedEventList(Location location, PlotTypes containerType, Guid plotId)
		{
			List<Record> containerAndTraces = new();

			Container container = Container.Create("EventFrame", location, containerType, location.Name, location.Path);
			container.PlotId = plotId;

			var valueConverterId = DataConverterReference.EventType;

			// The list starts with one HasManyAlarmEvents relationship whose ChildId is
			// Guid.Empty, ahead of any machine relationships.
			List<Relationship> relationships = new List<Relationship>
			{
				new Relationship
				{
					Id = Guid.NewGuid(),
					ChildId = Guid.Empty,
					TypeId = DataReference.HasManyAlarmEvents,
					Order = 0
				}
			};

			List<Relationship> selectedPointsMachineRelationships = new List<Relationship>();
			// Find all the machines that the current provider is connected to / the points belong to
			IList<Location> machines = BaseEventService.FindMachinesForSelectedPoints(LocationStore, AssetProvider);
			selectedPointsMachineRelationships.AddRange(machines.Where(x => x != null).Select(machine => new Relationship
			{
				Id = Guid.NewGuid(),
				ChildId = machine.AssetId,
				TypeId = DataReference.HasManyAlarmEvents,
				Order = 0
			}));

			relationships.Append(selectedPointsMachineRelationships.ToList());

			Trace eventFrameTrace = new Trace
			{
				Id = Guid.NewGuid(),
				ContainerId = container.Id,
				NameId = "EventTrace",
				LineStyle = 1,
				SupportsNoData = false,
				Active = true,
				XPath = "DateTime",
				IsFabricated = true,
				PointId = location.AssetId,
				Relationships = relationships.ToList(),
				ConverterTypeId = valueConverterId,
				IsReversed = true,
				YPath = "Double"
			};

			// This runs after the trace is built for the same reason as in
			// CreateCombinedReferenceList: the trace Id does not exist before that.
			relationships.Each(rel => rel.ParentId = eventFrameTrace.Id);

			container.Traces = new System.Collections.ObjectModel.ObservableCollection<Trace> { eventFrameTrace };
			containerAndTraces.Append(container).Append(eventFrameTrace).Append(relationships);

			if (!relationships.Any())
				return new List<Record>();

			return containerAndTraces;
		}
	}
}
