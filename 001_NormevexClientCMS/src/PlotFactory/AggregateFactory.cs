/*
 * Reconciles the plots held in the edit store with the plots that a set of plot factories produce.
 * CreatePlots finds a root location and the selected locations, then ProcessFactories runs under a
 * lock. It loads every stored plot with its containers, traces, scales and relationships, and
 * moves flagged plots to the root location. It then asks each factory for its plots and sorts them
 * into additions, updates and deletions. ReconcileRecords turns those plots into record lists and
 * writes them in one store transaction.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

#endregion

namespace Normevex.Client.CMS.PlotFactory
{
	public partial class AggregateFactory {
		/// <summary>
		/// Root and selected locations are read from this store; plots and their component records
		/// are read from and written to editStore.
		/// </summary>
		private readonly IStore locationStore;
		private readonly IStore editStore;
		private readonly IProvider provider;
		private readonly IList<IPlotFactory> factories;
		/// <summary>
		/// Serialises ProcessFactories so that concurrent CreatePlots calls on one instance never
		/// interleave the read, compare and write steps.
		/// </summary>
		private readonly object _lock = new object();
		/// <summary>
		/// The first store argument is the edit store and the second is the location store, which
		/// is the reverse of the field order above.
		/// </summary>
		public AggregateFactory(IStore editStore, IStore locationStore, IProvider provider, IList<IPlotFactory> factories) {
			this.locationStore = locationStore;
			this.factories = factories;
			this.editStore = editStore;
			this.provider = provider;
		}
		/// <summary>
		/// The plotTypes bit mask is handed to every factory unchanged.
		/// </summary>
		public void CreatePlots(Location context, int plotTypes) {
			var rootLocation = GetRootLocation();

			var selectedLocations = FactoryLocations.GetSelectedLocationsDescendants(locationStore, provider);

			ProcessFactories(plotTypes, rootLocation, context, selectedLocations);
		}
		/// <summary>
		/// Takes the first location whose AssetTypeId is 15. If none exists, it builds a new
		/// in-memory location with fresh ids and logs a warning instead of failing.
		/// </summary>
		private Location GetRootLocation() {
			Location rootLocation = locationStore
				.All(new Location())
				.FirstOrDefault(loc => loc.AssetTypeId == 15);

			if (rootLocation == null) {
				Log.AtWarning("Root location not found");
				rootLocation = new Location { Id = System.Guid.NewGuid(), AssetId = Guid<IAsset>.NewGuid() };
			}

			return rootLocation;
		}
		/// <summary>
		/// Flagged plots are never deleted, because both delete filters skip them, and they are
		/// moved to the root location before any factory runs.
		/// </summary>
		private void ProcessFactories(int types, Location rootLocation, Location currentContext, FactoryLocations locations) {
			lock (_lock) {
				IList<Plot> storedPlots = GetStoredPlots();
				RelocateClonedPlots(storedPlots, rootLocation);

				// Concurrent queues keep enqueuing correct if RunForEach invokes the callback on
				// several threads.
				ConcurrentQueue<Plot> addedPlots = new ConcurrentQueue<Plot>();
				ConcurrentQueue<Plot> updatedPlots = new ConcurrentQueue<Plot>();
				ConcurrentQueue<Plot> deletedPlots = new ConcurrentQueue<Plot>();

				Log.It(LogAt.Info, "ProcessFactories", () => factories.RunForEach(f => {
					IList<Plot> factoryPlots = ProcessPlot(f, types, rootLocation, currentContext, locations, storedPlots);

					if (factoryPlots != null && factoryPlots.Any()) {
						// EvaluateChanges
						List<Plot> wantToAdd = factoryPlots.Where(r => !storedPlots.Any(p => p.Id == r.Id || MatchesNaturalKey(p, r))).ToList();
						List<Plot> toDelete = storedPlots.Where(r => !r.IsFlagged && IsRelevantToFactory(f, r) && !factoryPlots.Any(p => p.Id == r.Id || MatchesNaturalKey(p, r))).ToList();
						List<Plot> wantToUpdate = factoryPlots.Where(r => !wantToAdd.Any(p => p.Id == r.Id || MatchesNaturalKey(p, r))).ToList();

						foreach (Plot add in wantToAdd){
							addedPlots.Enqueue(add);
						}
						foreach (Plot update in wantToUpdate) {
							updatedPlots.Enqueue(update);
						}
						foreach (Plot delete in toDelete){
							deletedPlots.Enqueue(delete);
						}
					}
					else {
						List<Plot> toDelete = storedPlots.Where(r => !r.IsFlagged && IsRelevantToFactory(f, r)).ToList();
						foreach (Plot delete in toDelete){
							deletedPlots.Enqueue(delete);
						}
					}
				}));

				Log.It(LogAt.Info, "ReconcileRecords", () => ReconcileRecords(storedPlots, addedPlots.ToList(), updatedPlots.ToList(), deletedPlots.ToList()));
			}
		}
		public IList<Plot> GetStoredPlots() {
			// The five reads run in parallel and WaitAll blocks until all have finished before the
			// object graph is built.
			Task<List<Plot>> plotTask = Task.Run(() => editStore.All(new Plot()).ToList());
			Task<List<Container>> containerTask = Task.Run(() => editStore.All(new Container()).ToList());
			Task<List<Trace>> traceTask = Task.Run(() => editStore.All(new Trace()).ToList());
			Task<List<Relationship>> relationshipTask = Task.Run(() => editStore.All(new Relationship()).ToList());
			Task<List<Scale>> scaleTask = Task.Run(() => editStore.All(new Scale()).ToList());
			Task.WaitAll(plotTask, containerTask, traceTask, relationshipTask, scaleTask);

			List<Plot> storedPlots = plotTask.Result;
			List<Container> containers = containerTask.Result;
			List<Trace> traces = traceTask.Result;
			List<Relationship> relationships = relationshipTask.Result;
			List<Scale> scales = scaleTask.Result;

			storedPlots
				.Each(plot => {
					List<Container> allContainers = containers.Where(c => c.PlotId == plot.Id).ToList();
					plot.Containers = new ObservableCollection<Container>(allContainers);

					List<Record> plotComponents = new List<Record>(allContainers);

					allContainers.Each(container => {
						// SingleOrDefault throws if two scales share an Id, so scale ids are
						// expected to be unique.
						Scale containerScale = scales.SingleOrDefault(t => t.Id == container.ScaleId);
						if (containerScale != null) {
							container.Scale = containerScale;
							plotComponents.Add(containerScale);
						}

						List<Trace> allTraces = traces.Where(t => t.ParentId == container.Id).ToList();
						container.Traces = new ObservableCollection<Trace>(allTraces);

						plotComponents.Append(allTraces);
						allTraces.Each(trace => {
							Scale traceScale = scales.SingleOrDefault(s => s.Id == trace.ScaleId);
							if (traceScale != null) {
								trace.Scale = traceScale;
								plotComponents.Add(traceScale);
							}

							List<Relationship> allRelationships = relationships.Where(r => r.ParentId == trace.Id).ToList();
							trace.Relationships = new System.Collections.Generic.List<Relationship>(allRelationships);
							plotComponents.Append(allRelationships);
						});
					});

					// Distinct drops repeated entries under Record's equality, such as one scale
					// that is referenced by several containers or traces.
					plot.PlotComponents = new ObservableCollection<Record>(plotComponents.Distinct());
				});

			return storedPlots;
		}
		/// <summary>
		/// Adds are filtered against the Ids of every stored component record, so a record that
		/// already exists is not created twice.
		/// </summary>
		private void ReconcileRecords(IList<Plot> storedPlots, IList<Plot> addedPlots, IList<Plot> updatedPlots, IList<Plot> deletedPlots) {
			List<Record> storedRecords = new List<Record>();
			storedPlots.Each(p => storedRecords.Append(p.PlotComponents));

			List<Record> addRecords = new List<Record>();
			List<Record> updateRecords = new List<Record>();
			List<Record> deleteRecords = new List<Record>();

			foreach (Plot plot in addedPlots) {
				if (plot != null) {
					plot.Active = true;
					addRecords.Append(GrabPlotRecords(plot).Where(r => storedRecords.All(rec => rec.Id != r.Id)));
				}
			}

			foreach (Plot update in updatedPlots) {
				if (update != null) {
					update.Active = true;
					// Stored plots are looked up by Id only, so a plot that matched only by
					// natural key finds none here, and GetChangedPlotRecords logs and skips it.
					Plot stored = storedPlots.FirstOrDefault(p => p.Id == update.Id);
					GetChangedPlotRecords(update, stored, addRecords, updateRecords, deleteRecords);
				}
			}

			foreach (Plot delete in deletedPlots) {
				delete.Active = false;
			}
			deleteRecords.Append(deletedPlots);

			// The store transaction is skipped when all three lists are empty.
			if (addRecords.Count > 0 || deleteRecords.Count > 0 || updateRecords.Count > 0) {
				Log.AtDebug("Plot Transaction: " + storedPlots.Count + "," + addRecords.Count + ", " + deleteRecords.Count + ", " + updateRecords.Count);
				editStore.Transaction(delete: deleteRecords, create: addRecords, update: updateRecords);
			}
		}
		/// <summary>
		/// Compares records by Id. For example, if the new ids are {A, B} and the stored ids are
		/// {B, C}, then A is added, B is updated and C is deleted. The old side is fetched fresh
		/// from the store branch instead of using the preloaded components.
		/// </summary>
		private void GetChangedPlotRecords(Plot newPlot, Plot oldPlot, IList<Record> addedRecords, IList<Record> updatedRecords, IList<Record> deletedRecords){
			if (newPlot == null || oldPlot == null || newPlot.Id != oldPlot.Id) {
				Log.AtDebug("Update is not happening");
				return;
			}

			IList<Record> newRecords = GrabPlotRecords(newPlot);
			IList<Record> storedRecords =  GetAssociatedPlotRecords(oldPlot);

			HashSet<Guid> newIds = new HashSet<Guid>(newRecords.Select(r => r.Id));
			HashSet<Guid> oldIds = new HashSet<Guid>(storedRecords.Select(r => r.Id));

			addedRecords.Append(newRecords.Where(r => !oldIds.Contains(r.Id)));
			updatedRecords.Append(newRecords.Where(r => oldIds.Contains(r.Id)));
			deletedRecords.Append(storedRecords.Where(r => !newIds.Contains(r.Id)));
		}
		/// <summary>
		/// Moves each flagged plot whose LocationId differs from the context's Id to that location,
		/// then writes them in one batch.
		/// </summary>
		private void RelocateClonedPlots(IList<Plot> plots, Location context) {
			List<Record> updateRecords = new List<Record>();

			foreach (Plot plot in plots) {
				if (plot.IsFlagged && context.Id != plot.LocationId) {
					plot.LocationId = context.Id;
					updateRecords.Add(plot);
				}
			}

			editStore.UpdateMany(updateRecords);
		}
		/// <summary>
		/// Exceptions from a factory are logged and swallowed, so one failing factory does not stop
		/// the others. The cast means a negative types value wraps, so -1 becomes a mask with every
		/// bit set.
		/// </summary>
		private static IList<Plot> ProcessPlot(IPlotFactory factory, int types, Location rootLocation, Location currentContext, FactoryLocations selectedLocations, IList<Plot> storedPlots) {
			IList<Plot> newPlots = null;

			try {
				newPlots = factory.CreatePlots((uint)types, rootLocation, currentContext, selectedLocations, storedPlots);
			}
			catch (Exception ex) {
				ex.Log("Failed to create plots");
			}

			return newPlots;
		}
		private IList<Record> GetAssociatedPlotRecords(Plot plot) {
			return editStore.RetrieveBranch(plot).ToList();
		}
		/// <summary>
		/// Returns the plot followed by its PlotComponents, or an empty list for a null plot.
		/// </summary>
		private static IList<Record> GrabPlotRecords(Plot plot) {
			List<Record> updates = new List<Record>();
			if (plot != null) {
				updates.Append(plot);
				updates.Append(plot.PlotComponents);
			}

			return updates;
		}

		/// <summary>
		/// Enum.HasFlag is true only when every bit of plot.Type is set in the factory's mask, and
		/// a Type of zero always matches.
		/// </summary>
		private static bool IsRelevantToFactory(IPlotFactory factory, Plot plot) {
			return factory.GetRelevantPlotTypes().HasFlag(plot.Type);
		}
	}
}
