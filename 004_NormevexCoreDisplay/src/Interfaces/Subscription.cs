/*
 * Manages one data-store subscription for spectrum time series, keyed by Id. Start turns a set of
 * records into subscriber preferences through GetSubscriberPreferences and subscribes. Every batch
 * it receives passes through WaitForConfigThenCallback, so delivery can wait on a configuration
 * task. Update later compares a new record set with the stored preferences, adds and removes items
 * in the data store and may refresh the subscriber; HasChanged makes the same comparison without
 * touching the store, and Dispose unsubscribes. existingPreferences is the state shared by these
 * calls; before Start it is empty, so an Update would treat every preference as new.
 */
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
using Normevex.Core.Service;
using Normevex.CoreDisplay.Services;

namespace Normevex.CoreDisplay.Interfaces
{
    public class Subscription : IDisposable
    {
        /// <summary>
        /// Sample count passed to the data store when subscribing.
        /// </summary>
        public const int SampleCount = 1536;
        public Guid Id { get; set; }
        private readonly IDataStore dataStore;
        private readonly IProvider provider;
        /// <summary>
        /// Preferences currently subscribed; Update replaces the whole list and HasChanged reads
        /// it.
        /// </summary>
        private List<SubscriberPreferences> existingPreferences = new List<SubscriberPreferences>();
        /// <summary>
        /// Set by Start; every incoming batch waits on it before reaching the caller.
        /// </summary>
        private Task configTask;

        public Subscription(Guid id, IDataStore dataStore, IProvider provider)
        {
            this.provider = provider;
            this.dataStore = dataStore;
            Id = id;
        }

        public void Start(IEnumerable<Record> records, Task configTask, Action<Guid, IList<TimeSeriesData>> dataCallback)
        {
            this.existingPreferences = GetSubscriberPreferences(records, provider);
            this.configTask = configTask;
            // The template id comes from the first SpectrumPreference in the Cms store; First
            // throws InvalidOperationException if there is none.
            var templateId = All.AllStores[Stores.Cms].All(new SpectrumPreference()).First().DisplayLimitId;
            // The lambda wraps the caller's callback, so each batch goes through the configuration
            // wait before it reaches the caller.
            dataStore.Subscribe(Id, timeSeries => WaitForConfigThenCallback(timeSeries, dataCallback), existingPreferences, SampleCount, templateId, TimeSeriesType.Spectrum);
        }

        private void WaitForConfigThenCallback(IList<TimeSeriesData> data, Action<Guid, IList<TimeSeriesData>> callback)
        {
            // Copied to a local so the null check and the Wait act on the same task. Waits at most
            // 2000 ms; on timeout an error is logged, then the data is passed to the callback.
            var task = configTask;
            if (task != null && !task.Wait(2000))
            {
                Log.AtError($"Configuration failed to finish, throwing away data");
            }

            callback(Id, data);
        }

        public bool Update(IEnumerable<Record> records, Task configChange = null)
        {
            var newPreferences = GetSubscriberPreferences(records, provider);

            // Preferences are compared with ==. Removals are existing entries with no equal in the
            // new list, and additions are the reverse.
            var itemsToRemove = existingPreferences.Where(existingPreferenceId => !newPreferences.Any(newPreference => newPreference == existingPreferenceId)).ToList();
            dataStore.RemoveItems(Id, itemsToRemove);

            var itemsToAdd = newPreferences.Where(newPreference => !existingPreferences.Any(existingPreference => existingPreference == newPreference)).ToList();
            dataStore.AddItems(Id, itemsToAdd);

            // Entries present in both the existing and the new lists.
            var itemsToChange = existingPreferences.Where(si => 0 < newPreferences.Count(lpe => lpe == si)).ToList();
            
            // && binds before ||. Refresh when nothing was added or removed but something remains,
            // or when nothing was added and the kept count equals the removed count. E.g. existing
            // {A,B}, new {A}: B is removed and A kept, 1 == 1, so refresh; existing {A}, new
            // {A,B}: B is added, so no refresh.
            if (!itemsToAdd.Any() && !itemsToRemove.Any() && itemsToChange.Any() || itemsToChange.Count() == itemsToRemove.Count() && !itemsToAdd.Any())
            {
                dataStore.RefreshSubscriber(Id);
            }

            existingPreferences = newPreferences;

            // True while at least one preference remains subscribed.
            return existingPreferences.Count != 0;
        }

        public void Dispose()
        {
            // Unsubscribe runs on a thread-pool task, so Dispose returns without waiting for it.
            Task.Factory.StartNew(() => dataStore.Unsubscribe(Id));
        }

        public bool HasChanged(IEnumerable<Record> records)
        {
            var newPreferences = GetSubscriberPreferences(records, provider);

            // The result is true if any existing preference has no equal in the new list, or any
            // new preference has no equal in the existing list.
            var wereAdded  = existingPreferences.Any(es => 0 == newPreferences.Count(ns => ns == es));
            var wereRemoved = newPreferences.Any(ns => 0 == existingPreferences.Count(es => es == ns));

            if (!wereAdded)
            {
                return wereRemoved;
            }

            return true;

        }

        /// <summary>
        /// Looks up each non-HasAsset relationship's unit in parallel, with one Task.Run per
        /// relationship. Each job yields the UnitId of the first preferred ScaleType as a string,
        /// or an empty string when there is none. Task.WaitAll rethrows any job failure as an
        /// AggregateException. Results are keyed by (ChildId, ChildSource), and a later duplicate
        /// key overwrites an earlier one.
        /// </summary>
        private static IDictionary<Tuple<Guid, string>, string> GetUnitNamesConcurrently(IProvider provider, IList<Relationship> relationships)
        {
            var jobs = relationships
                .Where(x => x.TypeId != DataReference.HasAsset)
                .Select(rel => Task.Run(() =>
                                              {
                                                  var scaleType = (provider.GetPreferred(Guid<IAsset>.FromRaw(rel.ChildId), rel.ChildSource, PreferenceType.Standard) as IList<ScaleType>)
                                                                          ?.FirstOrDefault();

                                                  var unitId = scaleType == null
                                                                   ? ""
                                                                   : scaleType.UnitId.ToString();
                                                  return Tuple.Create(rel.ChildId, rel.ChildSource, unitId);
                                              }))
                .ToArray();
            Task.WaitAll(jobs);
            var unitsIds = new Dictionary<Tuple<Guid, string>, string>();
            jobs.Each(j => unitsIds[Tuple.Create(j.Result.Item1, j.Result.Item2)] = j.Result.Item3);
            return unitsIds;
        }

        /// <summary>
        /// Builds one preference per distinct non-HasAsset relationship. Unit ids are fetched
        /// before the loop, so the loop only reads the dictionary. A relationship that IsSameId
        /// matches, using its looked-up unit, to a preference already built is logged and skipped.
        /// </summary>
        public static List<SubscriberPreferences> GetSubscriberPreferences(IEnumerable<Record> records,
                                                                           IProvider provider)
        {
            var plot = records.OfType<Plot>().FirstOrDefault();

            // Only the first Plot decides integration; with no Plot the records are treated as not
            // integrated.
            var isIntegrated = plot != null && plot.IsIntegrated;
            var relationships = records.OfType<Relationship>().ToList();
            var traces = records.OfType<Trace>().ToList();

            var newPreferences = new List<SubscriberPreferences>();
            var unitsIds = GetUnitNamesConcurrently(provider, relationships);
            foreach (var rel in relationships)
            {
                if (rel.TypeId != DataReference.HasAsset)
                {
                    var unitId = unitsIds[Tuple.Create(rel.ChildId, rel.ChildSource)];
                    var preferences = newPreferences.FirstOrDefault(idTuple => idTuple.IsSameId(rel, unitId));
                    if (preferences == null)
                    {
                        if (isIntegrated)
                        {
                            // In integrated mode each preference gets a new random Guid string in
                            // the unit argument rather than a trace unit.
                            newPreferences.Add(new SubscriberPreferences(rel.ChildId, rel.ChildSource, Guid.NewGuid().ToString(), rel.Id, rel.TypeId, rel.ParentId, rel.Order, rel.Name));
                        }
                        else
                        {
                            // Otherwise the unit comes from the Trace whose Id equals the
                            // relationship's ParentId.
                            var parentTrace = traces.Where(t => t.Id == rel.ParentId);
                            var trace = parentTrace.FirstOrDefault();

                            var preferenceUnitId = trace.UnitId.ToString();

                            newPreferences.Add(new SubscriberPreferences(rel.ChildId, rel.ChildSource, preferenceUnitId, rel.Id, rel.TypeId, rel.ParentId, rel.Order, rel.Name));
                        }
                    }
                    else
                    {
                        Log.AtError("Existing subscription pref found");
                    }
                }
            }
            return newPreferences;
        }
    }
}
