/*
 * Lists reference data records that have no parent and belong to one of the assets found for the
 * points selected in the location store. LoadData fills the asset list before the base load,
 * because the where clause reads it. Adds and updates in the location store recompute that list
 * and restart the view only when its set of asset ids changed. After items load or are added, each
 * record's speed is found through a provider attribute and a data store lookup, then assigned on
 * the UI thread. ClearData empties the asset cache that the asset lookup shares.
 */
using Normevex.Core.Domain.CMS;
using Normevex.Core.Client;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Extensions;
using System.Threading.Tasks;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using System.Windows.Threading;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Service;

namespace Normevex.Client.CMS.ViewModels
{
    public class ReferenceDataViewModel : ViewModel<ReferenceDataRecordView>
    {
        private readonly IProvider provider;
        private readonly IStore locationStore;
        private readonly IDataStore dataStore;
        private IList<Location> assetList = new List<Location>();

        /// <summary>
        /// Passed to every asset lookup and emptied in ClearData; keyed by asset id.
        /// </summary>
        private readonly IDictionary<Guid<IAsset>, Location> assetCache;

        public ReferenceDataViewModel(IStore store, IStore locationStore, string nameId, IProvider provider, IDataStore dataStore)
            : base(nameId, store, false, false, null, (v, s) => { return true; })
        {
            this.provider = provider;
            this.locationStore = locationStore;
            this.dataStore = dataStore;

            EnableEditsAndUpdates = true;
            EnableDeletes = true;
            EnableAdds = true;

            where = WhereIsParentReferenceData;
            // Orders by the timestamp's round-trip string form, so the text order is the time order.
            OrderBy = i => ((ReferenceDataRecordView)i).RefData.DynamicTimestamp.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            assetCache = new Dictionary<Guid<IAsset>, Location>();

            // A null location store leaves assetList empty, so the where clause lists nothing and
            // no refresh on selection change is wired.
            if (this.locationStore != null)
            {
                locationStore.Added += UpdateContext;
                locationStore.Updated += UpdateContext;
            }
        }

        protected override void OnItemsLoaded()
        {
            base.OnItemsLoaded();
            // Copies the items so the background task iterates a snapshot rather than the live
            // collection.
            var items = Items.ToList();

            // Speed lookups run off the UI thread; UpdateSpeed marshals each assignment back
            // through UI.Update.
            Task.Factory.StartAction(() =>
            {
                foreach (var item in items)
                {
                    var refDataView = item as ReferenceDataRecordView;
                    // An item that is not a ReferenceDataRecordView arrives as null and is skipped
                    // by UpdateSpeed's null check.
                    UpdateSpeed(refDataView);
                }
            });
        }

        protected override void OnAdded(IEnumerable<Record> added)
        {
            base.OnAdded(added);
            var list = added.OfType<ReferenceDataRecordView>().ToList();
            foreach (var refDataView in list)
            {
                // Only added records that made it into Items get a speed, and here the lookup runs
                // on the calling thread.
                if (Items.Any(i => i.Id == refDataView.Id))
                {
                    UpdateSpeed(refDataView);
                }
            }
        }
        
        protected override void OnUpdateComplete()
        {
            base.OnUpdateComplete();

            foreach (var record in Items)
            {
                ((ReferenceDataRecordView)record).Invalidate();
            }
        }

        /// <summary>
        /// Speed stays untouched when there is no data store, no RefData or no speed id; otherwise
        /// it becomes the looked-up value, or -1 when no data point is found.
        /// </summary>
        private void UpdateSpeed(ReferenceDataRecordView refDataView)
        {
            float speedValue;
            if (dataStore != null)
            {
                if (refDataView?.RefData != null)
                {
                    var speedId = GetSpeedId(refDataView.RefData);
                    if (speedId != Guid.Empty)
                    {
                        speedValue = GetSpeedValue(speedId, refDataView.RefData);
                        UI.Update(() =>
                        {
                            refDataView.Speed = speedValue;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Is this ReferenceData associated to 1 of the context Assets
        /// </summary>
        /// <param name="refDataView">ReferenceData view</param>
        /// <param name="alias">where clause alias name needed for updates</param>
        /// <returns>True if visible</returns>
        private bool WhereIsParentReferenceData(ReferenceDataRecordView refDataView, string alias)
        {
            // An empty assetList hides every record, and so does a non-empty ParentId.
            return refDataView.RefData != null && 
                refDataView.RefData.ParentId == System.Guid.Empty &&
                assetList.Any(pa => pa.AssetId == refDataView.RefData.AssetId);
        }

        protected override void LoadData()
        {
            if (locationStore != null)
            {
                // Must precede base.LoadData, since WhereIsParentReferenceData filters against
                // assetList.
                assetList = GetContextAssets();
            }
            base.LoadData();
        }

        protected override void ClearData()
        {
            if (assetCache.Any())
            {
                Log.AtInfo($"clearing {assetCache.Count} asset cache mappings");
                assetCache.Clear();
            }
            base.ClearData();
        }

        private IList<Location> GetContextAssets()
        {
            return BaseEventService.FindAssetsForSelectedPoints(locationStore, provider, assetCache);
        }

        private void UpdateContext(IEnumerable<Record> added)
        {
            var updatedList = GetContextAssets();
            // Compares by asset id, with equal counts: old {A,B} and new {A,C} have the same
            // count, but B is absent from the new list, so the view restarts.
            if (assetList.Count != updatedList.Count || !assetList.All(pa => updatedList.Any(pu => pu.AssetId == pa.AssetId)))
            {
                // Stores clones, so later changes to the returned Locations do not reach
                // assetList.
                assetList = updatedList.ToList().ConvertAll(ass => ass.Clone<Location>());
                Restart();
            }
        }

        private Guid GetSpeedId(ReferenceData refData)
        {
            var speedId = System.Guid.Empty;

            var assetId = refData.AssetId;
            // The first element with a non-empty "Speed Reference ID" at the current server time
            // wins; with no such element, Guid.Empty is returned and UpdateSpeed does nothing.
            var elements = provider.GetElements(ref assetId, Core.Interfaces.NormevexAFElementType.ID);
            foreach (var element in elements)
            {
                //Stop after we fetch AND assign it
                var elementId = element.AssetId;
                var id = provider.GetAttributeValue(ref elementId, "Speed Reference ID", provider.GetServerTime());
                if (id != null && !id.Equals(System.Guid.Empty))
                {
                    speedId = (System.Guid)id;
                    break;
                }
            }

            return speedId;
        }

        private float GetSpeedValue(Guid speedId, ReferenceData refData)
        {
            var speedValue = -1f;
            IEnumerable<IList<TimeSeriesData>> mainData;
            using (var m_TimeService = new TimeAndModeService(TimeSources.RefTime, provider))
            {
                // Pins the time service to the record's own timestamp, with a range whose start
                // and end are that same instant.
                m_TimeService.SetTimeAndMode(refData.DynamicTimestamp, Core.Client.Helpers.Range<DateTime>.Create(refData.DynamicTimestamp, refData.DynamicTimestamp));
                // Requests one series, for speedId, under a fresh request id; the time service is
                // disposed once GetData returns.
                mainData = dataStore.GetData(Guid.NewGuid(),
                                   new List<SubscriberPreferences>() { new SubscriberPreferences(speedId, "", "", Guid.Empty, Core.Domain.CMS.DataReference.HasValue, Guid.Empty, (int)TimeSources.RefTime) },
                                   new List<ITimeService>() { m_TimeService });
            }

            if (mainData == null)
            {
                return speedValue;
            }
            // Walks to the first non-empty list, then its first series with points, then its first
            // non-null point; an empty step at any level leaves -1.
            var ps = mainData.FirstOrDefault(x => x != null && x.Count > 0);
            if (ps != null && ps.Count > 0)
            {
                var v = ps.FirstOrDefault(x => x != null && x.Points != null && x.Points.Count > 0);
                if (v != null && v.Points != null && v.Points.Count > 0)
                {
                    var speedv = v.Points.FirstOrDefault(x => x != null);
                    if (speedv != null)
                    {
                        speedValue = Convert.ToSingle(speedv.DataValue);
                    }
                }
            }
            return speedValue;
        }
    }
}
