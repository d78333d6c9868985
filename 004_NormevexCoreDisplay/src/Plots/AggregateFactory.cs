/*
 * Rebuilds the stored set of plots from a list of plot factories. CreatePlots finds a root
 * location, gathers the selected locations plus the asset groups that hold selected channels, and
 * hands both to every factory under a lock. Each factory's output is compared with the plots
 * loaded from the edit store, by Id or by a natural key of types, asset, title and description,
 * and sorted into plots to add, update or deactivate. ReconcileRecords then turns those plots into
 * record inserts, updates and deletes and passes them to a single store transaction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Client.CMS.PlotFactory;
using NormevexAFElementType = Normevex.Core.Interfaces.NormevexAFElementType;

namespace Normevex.CoreDisplay.Plots
{
	public class AggregateFactory
	{
		private readonly IStore locationStore;
		private readonly IStore editStore;
		private readonly IProvider provider;
		private readonly IList<IPlotFactory> factories;
		/// <summary>
		/// Held for a whole ProcessFactories run, so two calls on this instance never reconcile
		/// against the same stored snapshot at once.
		/// </summary>
		private readonly object _lock = new object();

		public AggregateFactory(IStore editStore, IStore locationStore, IProvider provider, IList<IPlotFactory> factories)
		{
			this.locationStore = locationStore;
			this.factories = factories;
			this.editStore = editStore;
			this.provider = provider;
		}

		public void CreatePlots(Location context, int plotTypes)
		{
			var root = GetRootLocation();

			var selectedLocationsDescendants = GetSelectedLocationsDescendants(locationStore, provider, false);
			ProcessFactories(plotTypes, root, context, selectedLocationsDescendants);
		}

		private Location GetRootLocation()
		{
			// The root is the first location whose AssetTypeId is 15.
			var root = locationStore.All<Location>(new Location()).FirstOrDefault(loc => loc.AssetTypeId == 15);

			if (root.IsNull())
			{
				Log.AtWarning("Root location not found");
				root = new Location() { Id = Guid.NewGuid(), AssetId = (Guid<IAsset>)Guid.NewGuid() };
			}
			return root;
		}

		public static FactoryLocations GetSelectedLocationsDescendants(
		IStore store, IProvider provider, bool all = false)
		{
			var result = new FactoryLocations();

			var allLocations = store.All<Location>(new Location()).ToList();

			// Explicitly selected locations come first; the next step adds the asset groups that
			// are not selected themselves but reach selected channels.
			result.PlotLocations.Append(allLocations.Where(item => item.IsSelected));

			// The AssetType check short-circuits first, and ExpandSelected runs before the
			// IsSelected test, so every asset group gets its ChildLocations rebuilt, selected or
			// not.
			result.PlotLocations.Append(allLocations.Where(l => l.AssetType == NormevexAFElementType.AssetGroup
																	   && ExpandSelected(l, result.PlotLocations, allLocations, provider)
																	   && !l.IsSelected));

			FactoryLocations.CompleteBearings(provider, result, allLocations);
			return result;
		}

		/// <summary>
		/// Rebuilds the group's child tree (components, then up to four channels per component) and
		/// returns true when a selected channel hangs under it, either through a component property
		/// or among the channels of the group's parent.
		/// </summary>
		private static bool ExpandSelected(
			Location recipThrow,
			IList<Location> selected,
			IList<Location> allLocations,
			IProvider provider)
		{
			var bearing = false;
			var added = new List<Location>();
			recipThrow.ChildLocations = new ObservableCollection<Location>(allLocations
				.Where(l => l.AssetType == NormevexAFElementType.Component && l.ParentId == recipThrow.AssetId));

			foreach (var component in recipThrow.ChildLocations)
			{
				component.ChildLocations = new ObservableCollection<Location>();
				// FindChannel returns null when the attribute points to no channel location, and
				// it also stamps the found channel's Template with the property name.
				component.ChildLocations.Append(FindChannel(component.AssetId, "CrankChannelIdProperty", allLocations));
				component.ChildLocations.Append(FindChannel(component.AssetId, "HeadChannelIdProperty", allLocations));
				component.ChildLocations.Append(FindChannel(component.AssetId, "HorizontalChannelIdProperty", allLocations));
				component.ChildLocations.Append(FindChannel(component.AssetId, "VerticalChannelIdProperty", allLocations));

				added.Append(component.ChildLocations);

				if (component.ChildLocations.Any(l => l.IsSelected))
				{
					bearing = true;
				}
			}

			// Channels under the group's parent that were not reached through a component property
			// are still shown under the group if they are selected.
			var others = provider.GetElements(recipThrow.ParentId, NormevexAFElementType.Channel);

			var showables = selected.Where(s => !added.Any(a => a.Id == s.Id) && others.Any(o => o.Id == s.Id)).ToList();
			if (showables.Any()) { bearing = true; }

			recipThrow.ChildLocations.Append(showables);

			return bearing;
		}

		private static Location FindChannel(Guid asset, string property, IList<Location> selected)
		{
			// A missing attribute value becomes Guid.Empty, so the lookup below matches only a
			// channel whose AssetId is empty.
			Guid id = (Guid)(Container.Provider.GetAttributeValue((Guid<IAsset>)asset, property,
				DateTime.MaxValue) ?? Guid.Empty);
			var channel = selected.FirstOrDefault(s => s.AssetId == id && s.AssetType == NormevexAFElementType.Channel);
			if (channel != null)
			{
				channel.Template = property;
				return channel;
			}

			return null;
		}

		private void ProcessFactories(int types, Location rootLocation, Location currentContext, FactoryLocations locations)
		{
			lock (_lock)
			{
				var storedPlots = GetStoredPlots();
				// Flagged plots are moved to the root before any comparison, so the factories and
				// the matching below see their new LocationId.
				RelocateClonedPlots(storedPlots, rootLocation);

				var addedPlots = new ConcurrentQueue<Plot>();
				var updatedPlots = new ConcurrentQueue<Plot>();
				var deletedPlots = new ConcurrentQueue<Plot>();

				Log.It(LogAt.Debug, "ProcessFactories", () => factories.RunForEach(
				f =>
				{
					var factoryPlots = ProcessPlot(f, types, rootLocation, currentContext, locations, storedPlots);
					if (factoryPlots != null && factoryPlots.Any())
					{
						// A factory plot is new only if no stored plot shares its Id or its
						// natural key.
						var wantToAdd = factoryPlots.Where(
						r =>
							!storedPlots.Any(
								p => p.Id == r.Id || MatchesNaturalKey(p, r)))
							.ToList();

						// Each plot in wantToAdd matches itself by Id, so this keeps exactly the
						// factory plots that matched a stored plot.
						var existingPlotsToUpdate = factoryPlots.Where(
							r =>
								!wantToAdd.Any(
									p => p.Id == r.Id || MatchesNaturalKey(p, r))
							).ToList();	// Factory plots matching stored plots by either ID or natural key

						// Only unflagged stored plots whose type falls inside this factory's mask
						// can be deactivated, so one factory never removes another factory's
						// plots.
						var storedPlotsNotInFactory = storedPlots.Where(
							r =>
								!r.IsFlagged && IsRelevantToFactory(f, r)
								&& !factoryPlots.Any(
									p => p.Id == r.Id || MatchesNaturalKey(p, r))).ToList();

						foreach (var add in wantToAdd)
						{
							addedPlots.Enqueue(add);
						}

						foreach (var update in existingPlotsToUpdate)
						{
							updatedPlots.Enqueue(update);
						}

						foreach (var delete in storedPlotsNotInFactory)
						{
							deletedPlots.Enqueue(delete);
						}
					}
					else if (factoryPlots != null)
					{
						// A factory that returns null or nothing deactivates all of its unflagged
						// stored plots. ProcessPlot returns null only when the factory throws, and
						// then the factory's stored plots are left as they are.
						var plotsToDelete = storedPlots.Where(
							r =>
								!r.IsFlagged && IsRelevantToFactory(f, r)).ToList();

						foreach (var delete in plotsToDelete)
						{
							deletedPlots.Enqueue(delete);
						}
					}
				}));


				// The queues are read only after every factory has run, so the transaction sees
				// the combined result of all factories.
				Log.It(LogAt.Debug, "ReconcileRecords", () => ReconcileRecords(storedPlots,
				addedPlots.ToList(), updatedPlots.ToList(), deletedPlots.ToList()));
			}
		}

		public IList<Plot> GetStoredPlots()
		{
			var plots = editStore.All<Plot>(new Plot()).ToList();
			var containers = editStore.All<Container>(new Container()).ToList();
			var traces = editStore.All<Trace>(new Trace()).ToList();
			var relationships = editStore.All<Relationship>(new Relationship()).ToList();
			var scales = editStore.All<Scale>(new Scale()).ToList();

			plots.Each(plot =>
			{
				var subContainers = containers.Where(c => c.PlotId == plot.Id).ToList();
				plot.Containers = new ObservableCollection<Container>(subContainers);

				var plotComponents = new List<Record>(subContainers);

				subContainers.Each(
					container =>
					{
						// SingleOrDefault throws if two scales share an Id.
						var containerScale = scales.SingleOrDefault(t => t.Id == container.ScaleId);
						if (containerScale != null)
						{
							container.Scale = containerScale;
							plotComponents.Add(containerScale);
						}

						var subTraces = traces.Where(t => t.ParentId == container.Id).ToList();
						container.Traces = new ObservableCollection<Trace>(subTraces);

						plotComponents.Append(subTraces);

						subTraces.Each(
							trace =>
							{
								var traceScale = scales.SingleOrDefault(s => s.Id == trace.ScaleId);
								if (traceScale != null)
								{
									trace.Scale = traceScale;
									plotComponents.Add(traceScale);
								}

								var subRelationships = relationships.Where(r => r.ParentId == trace.Id).ToList();
								trace.Relationships = new List<Relationship>(subRelationships);
								plotComponents.Append(subRelationships);
							});
					});
				// Distinct drops a scale that several containers or traces share, because each
				// reference is the same object from the scales list.
				plot.PlotComponents = new ObservableCollection<Record>(plotComponents.Distinct());
			});

			return plots;
		}
		
		private void ReconcileRecords(IList<Plot> storedPlots, IList<Plot> addedPlots, IList<Plot> updatedPlots, IList<Plot> deletedPlots)
		{
			var storedRecords = new List<Record>();

			// storedRecords holds only components (containers, scales, traces, relationships), not
			// the plot records themselves.
			storedPlots.Each(p => storedRecords.Append(p.PlotComponents));

			var inserts = new List<Record>();
			var deletes = new List<Record>();
			var updates = new List<Record>();

			foreach (var add in addedPlots)
			{
				if (add != null)
				{
					add.Active = true;
					// The plot and its components are inserted minus any record whose Id already
					// exists; for example, a new plot with three components, one of them already
					// stored, yields four inserts.
					inserts.Append(GrabPlotRecords(add).Where(r => !storedRecords.Any(rec => rec.Id == r.Id)));
				}
			}

			foreach (var update in updatedPlots)
			{
				if (update != null)
				{
					update.Active = true;
					// A plot matched only by natural key has a different Id, so old is null and
					// GetChangedPlotRecords writes nothing for it.
					var old = storedPlots.FirstOrDefault(p => p.Id == update.Id);
					GetChangedPlotRecords(update, old, inserts, deletes, updates);
				}
			}

			foreach (var delete in deletedPlots)
			{
				// Deactivated plots are marked inactive and passed to the transaction in the
				// delete list.
				delete.Active = false;
			}
			deletes.Append(deletedPlots);

			// The store is touched only when at least one list is non-empty.
			if (inserts.Count > 0 || deletes.Count > 0 || updates.Count > 0)
			{
				Log.AtDebug("Plot Transaction: " + inserts.Count + ", " + deletes.Count + ", " + updates.Count);
				editStore.Transaction(inserts, deletes, updates);
			}
		}

		private void GetChangedPlotRecords(Plot newPlot, Plot oldPlot, IList<Record> addedRecords, IList<Record> updatedRecords, IList<Record> deletedRecords)
		{
			// A diff needs both plots and the same Id; otherwise nothing is added to any list.
			if (newPlot.IsNull() || oldPlot.IsNull() || newPlot.Id != oldPlot.Id)
			{
				Log.AtDebug("Update is not happening");
				return;
			}

			var newRecordsList = GrabPlotRecords(newPlot);
			var oldRecordsList = GetAssociatedPlotRecords(oldPlot);

			// The diff is by Id: new {A,B,C} against old {B,C,D} gives A to addedRecords, B and C
			// to updatedRecords, and D to deletedRecords.
			var newIds = new HashSet<Guid>(newRecordsList.Select(r => r.Id));

			var oldIds = new HashSet<Guid>(oldRecordsList.Select(r => r.Id));

			addedRecords.Append(newRecordsList.Where(r => !oldIds.Contains(r.Id)));
			updatedRecords.Append(newRecordsList.Where(r => oldIds.Contains(r.Id)));
			deletedRecords.Append(oldRecordsList.Where(r => !newIds.Contains(r.Id)));
		}

		private void RelocateClonedPlots(IList<Plot> plots, Location context)
		{
			var cloned = new List<Record>();

			foreach (var plot in plots)
			{
				// Only flagged plots that sit somewhere other than the root are moved and saved.
				if (plot.IsFlagged && context.Id != plot.LocationId)
				{
					plot.LocationId = context.Id;
					cloned.Add(plot);
				}
			}

			editStore.UpdateMany(cloned);
		}

		private IList<Plot> ProcessPlot(IPlotFactory factory, int types, Location rootLocation, Location currentContext,
		FactoryLocations selectedLocations, IList<Plot> storedPlots)
		{
			IList<Plot> plots = null;
			try
			{
				// A factory that returns null is treated as returning an empty list, while a
				// throwing factory leaves plots null; ProcessFactories relies on this difference
				// to keep that factory's stored plots untouched.
				plots = factory.CreatePlots((uint)types, rootLocation, currentContext, selectedLocations, storedPlots) ?? new List<Plot>();
			}
			catch (Exception ex)
			{
				ex.Log("Failed to create plots");
			}

			return plots;
		}

		private IList<Record> GetAssociatedPlotRecords(Plot plot)
		{
			return editStore.RetrieveBranch(plot).ToList();
		}

		private IList<Record> GrabPlotRecords(Plot plot)
		{
			var plotRecordsList = new List<Record>();

			if (plot.IsNotNull())
			{
				plotRecordsList.Append(plot);
				plotRecordsList.Append(plot.PlotComponents);
			}

			return plotRecordsList;
		}

		private bool MatchesNaturalKey(Plot one, Plot other)
		{
			// Either argument being null gives false, so a null plot never matches anything.
			return one.IsNotNull() && other.IsNotNull() && (
				one.Types == other.Types &&
				one.AssetId == other.AssetId &&
				one.Title == other.Title &&
				one.Description == other.Description
			);
		}

		private bool IsRelevantToFactory(IPlotFactory factory, Plot plot)
		{
			// HasFlag is true when every bit of the plot's type is set in the factory's mask, so a
			// type whose value is zero counts as relevant to every factory.
			return factory.GetRelevantPlotTypes().HasFlag(plot.Type);
		}
	}
}
