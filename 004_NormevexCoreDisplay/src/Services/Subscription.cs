/*
 * Manages one live data-store subscription, keyed by a Guid and built from a plot's relationship
 * records. Start derives subscriber preferences from the records and subscribes with a fixed
 * sample count and the display limit of the first spectrum preference. It wraps the callback so
 * each delivery first waits briefly for the configuration task. Update diffs freshly derived
 * preferences against the stored list, adds and removes items in the store, then replaces the
 * list. HasChanged runs the same diff without touching the store, and Dispose unsubscribes on a
 * background task.
 */
namespace Normevex.CoreDisplay.Services
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading.Tasks;
  using Normevex.Core;
  using Normevex.Core.Client.Helpers;
  using Normevex.Core.Domain;
  using Normevex.Core.Domain.CMS;
  using Normevex.Core.Extensions;
  using Normevex.Core.Interfaces;
  using Normevex.Core.Model;
  using Normevex.CoreDisplay.Interfaces;

  public sealed class Subscription : IDisposable
  {
    /// <summary>
    /// Number of samples requested per series when subscribing.
    /// </summary>
    public const int SampleCount = 1536;
    private readonly IDataStore dataStore;
    private readonly IProvider provider;

    private Task configTask;
    private List<SubscriberPreferences> existingPreferences = new List<SubscriberPreferences>();

    public Subscription(Guid id, IDataStore dataStore, IProvider provider)
    {
      this.provider = provider;
      this.dataStore = dataStore;
      this.Id = id;
    }

    public Guid Id { get; }

    public void Start(IList<Record> records, Task configTask, Action<Guid, IList<TimeSeriesData>> dataCallback)
    {
      this.existingPreferences = GetSubscriberPreferences(records, this.provider);
      this.configTask = configTask;

      // Reads DisplayLimitId from the first stored spectrum preference; First throws if the
      // dynamic settings store holds none.
      int displayLimitId = ((IStoreQuery)All.AllStores[Normevex.Core.Interfaces.Stores.DynamicSettings]).All(new SpectrumPreference()).First().DisplayLimitId;
      this.dataStore.Subscribe(this.Id, ts => this.WaitForConfigThenCallback(ts, dataCallback), this.existingPreferences, SampleCount, displayLimitId, TimeSeriesType.Band);
    }

    private void WaitForConfigThenCallback(IList<TimeSeriesData> data, Action<Guid, IList<TimeSeriesData>> callback)
    {
      if (this.configTask != null)
      {
        // Waits at most 2000 ms. On timeout only an error is logged, and the callback below still
        // runs with the data.
        bool completed = this.configTask.Wait(2000);
        if (!completed)
        {
          Log.AtError("Configuration failed to finish, throwing away data");
        }
      }

      callback(this.Id, data);
    }

    public bool Update(IList<Record> records)
    {
      var newPreferences = GetSubscriberPreferences(records, this.provider);
      // Removed means present in the old list but absent from the new one; added, further down, is
      // the reverse.
      var removed = this.existingPreferences.Where(existingPreferenceId => newPreferences.All(newPreference => newPreference != existingPreferenceId)).ToList();
      this.dataStore.RemoveItems(this.Id, removed);

      var added = newPreferences.Where(newPreference => this.existingPreferences.All(existingPreference => existingPreference != newPreference)).ToList();
      this.dataStore.AddItems(this.Id, added);

      var sameItems = this.existingPreferences.Where(si => newPreferences.Count(lpe => lpe == si) > 0).ToList();
      // Refresh happens when nothing changed but items remain, or when nothing was added and the
      // removed count equals the kept count. Old {A,B} to new {A,B}: no adds or removes, two kept,
      // so it refreshes. Old {A,B} to new {A}: one removed and one kept, so it refreshes. Old {A}
      // to new {}: one removed and none kept, so it does not.
      if ((!added.Any() && !removed.Any() && sameItems.Any()) || (sameItems.Count == removed.Count && !added.Any()))
      {
        this.dataStore.RefreshSubscriber(this.Id);
      }

      this.existingPreferences = newPreferences;
      // Returns false when no preferences remain after the update.
      return this.existingPreferences.Count != 0;
    }

    public void Dispose()
    {
      // Fire-and-forget: Dispose returns before the unsubscribe finishes, and any exception it
      // throws is not observed here.
      Task.Factory.StartNew(() => { this.dataStore.Unsubscribe(this.Id); });
    }

    public bool HasChanged(IList<Record> records)
    {
      var newPreferences = GetSubscriberPreferences(records, this.provider);

      // True if any stored preference has no match in the new set or any new one has no match in
      // the stored set; stored state is left unchanged.
      var thingsToBeRemoved = this.existingPreferences.Any(es => newPreferences.Count(ns => ns == es) == 0);
      var thingsToBeAdded = newPreferences.Any(ns => this.existingPreferences.Count(es => es == ns) == 0);

      return thingsToBeRemoved || thingsToBeAdded;
    }

    /// <summary>
    /// Looks up each distinct child's primary ScaleType in parallel and maps the child id to its
    /// unit id as a string, or an empty string if there is none. DistinctBy keeps one entry per
    /// child id, so ToDictionary never sees a repeated key when the same child appears with
    /// different sources. Which entry is kept is not fixed, because the parallel query is
    /// unordered.
    /// </summary>
    private static IDictionary<Guid, string> GetUnitNamesConcurrently(IProvider provider, IList<Relationship> relationships)
    {
      return relationships
        .Where(r => r.TypeId != DataReference.HasAsset)
        .Select(r => (r.ChildId, r.ChildSource))
        .Distinct()
        .AsParallel()
        .Select(t =>
        {
          var unit = provider.GetPreferred<ScaleType>(t.Item1, t.Item2, PreferenceType.Primary).FirstOrDefault();
          var name = unit == null ? "" : unit.UnitId.ToString();
          return (t.Item1, name);
        })
        .AsSequential()
        .DistinctBy(t => t.Item1)
        .ToDictionary(t => t.Item1, j => j.Item2);
    }

    /// <summary>
    /// Builds one preference per relationship that is not HasAsset. For an integrated plot the unit
    /// field gets a new GUID string; otherwise it gets the unit id of the relationship's parent
    /// trace.
    /// </summary>
    public static List<SubscriberPreferences> GetSubscriberPreferences(IList<Record> records, IProvider provider)
    {
      var plot = records.OfType<Plot>().FirstOrDefault();
      var isIntegrated = plot != null && plot.IsIntegrated;
      var relationships = records.OfType<Relationship>().ToList();
      var traces = records.OfType<Trace>().ToList();

      var existingPreferences = new List<SubscriberPreferences>();
      var unitNames = GetUnitNamesConcurrently(provider, relationships);
      foreach (var rel in relationships)
      {
        if (rel.TypeId == DataReference.HasAsset)
        {
          continue;
        }
        // The key is present because GetUnitNamesConcurrently covered every child of a
        // relationship that is not HasAsset.
        var unitId = unitNames[rel.ChildId];

        // A relationship that matches an already built preference is logged and skipped.
        var matchingSubs = existingPreferences.FirstOrDefault(idTuple => idTuple.IsSameId(rel, unitId));
        if (matchingSubs != null)
        {
          Log.AtError("Existing subscription pref found");
        }
        else if (isIntegrated)
        {
          existingPreferences.Add(new SubscriberPreferences(rel.ChildId, rel.ChildSource, Guid.NewGuid().ToString(), rel.Id, rel.TypeId, rel.ParentId, rel.Order, rel.Name));
        }
        else
        {
          // First throws if no trace has the relationship's parent id.
          string unitIdStr = traces.First(t => t.Id == rel.ParentId).UnitId.ToString();
          existingPreferences.Add(new SubscriberPreferences(rel.ChildId, rel.ChildSource, unitIdStr, rel.Id, rel.TypeId, rel.ParentId, rel.Order, rel.Name));
        }
      }

      return existingPreferences;
    }
  }
}
