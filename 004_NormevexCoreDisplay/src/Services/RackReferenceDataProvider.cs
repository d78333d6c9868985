/*
 * Serves ReferenceData records from a reference-data store, but only while the provider is active,
 * and moves top-level records to the nearest known asset when the provider's database initializes.
 * The constructor wires the store's new-database event and the provider's initialized and closed
 * events. isClosed tracks whether a database is open, and _lock keeps initialization and closing
 * from running at the same time. On initialization the records are read, reassigned, written back
 * as a whole record set, and then published through LoadedEvent on a background task. Edit methods
 * hand clones or the given records to the store's bulk methods and log, rather than throw, any
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;

using Normevex.Core.Interfaces;
using System.Threading.Tasks;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;
using Normevex.Core.Service;

namespace Normevex.CoreDisplay.Services
{
    public class RackReferenceDataProvider :
        IReferenceDataProviderType,
        IReferenceDataProvider,
        IActiveReferenceData,
        IReferenceDataProviderTypeEvents,
        IReferenceDataProviderEvents,
        IClientEvents
    {
        private IStore refDataStore;
        private IProvider provider;
        private IProviderEvents providerEvents;

        /// <summary>
        /// Starts true; set false when the store opens a new database and true when the provider
        /// closes its database.
        /// </summary>
        protected bool isClosed = true;
        protected object _lock = new object();

        public RackReferenceDataProvider(
            IStore refDataStore,
            IProvider provider,
            IProviderEvents providerEvents
        )
        {
            this.provider = provider;
            this.providerEvents = providerEvents;
            this.refDataStore = refDataStore;

            this.refDataStore.NewDatabase += this.ReferenceStoreDatabaseInitialized;
            if (this.providerEvents.IsNotNull())
            {
                this.providerEvents.DatabaseClosedEvent += this.HandleDatabaseClosed;
                this.providerEvents.DatabaseInitializedEvent += this.HandleDatabaseInitialized;
            }
        }

        /// <summary>
        /// If a new store database arrives while one is still marked open, the close handling runs
        /// first, so the flag passes through the closed state before being reset to open.
        /// </summary>
        private void ReferenceStoreDatabaseInitialized()
        {
            try
            {
                if (!this.isClosed)
                {
                    this.HandleDatabaseClosed();
                }

                this.isClosed = false;
            }
            catch (Exception e)
            {
                e.Log("RackReferenceDataProvider::Failed to HandleDatabaseInitialize");
            }
        }

        /// <summary>
        /// Reading, reassignment and publishing run under _lock, so a concurrent close waits for
        /// them. The published list carries the AssetId changes because
        /// AssignReferenceDataToNearestAsset edits the same objects.
        /// </summary>
        private void HandleDatabaseInitialized()
        {
            IList<ReferenceData> list;
            lock (this._lock)
            {
                list = this.GetReferenceData();
                this.AssignReferenceDataToNearestAsset(list);
                this.Loaded(list);
            }
        }

        private void HandleDatabaseClosed()
        {
            lock (this._lock)
            {
                this.isClosed = true;
            }
        }

        #region IReferenceDataProvider implements

        /// <summary>
        /// Returns an empty list when the provider is missing or inactive or the store read fails;
        /// callers cannot tell these cases from an empty store.
        /// </summary>
        public IList<ReferenceData> GetReferenceData()
        {
            IList<ReferenceData> objsFromStore = new List<ReferenceData>();
            try
            {
                if (this.provider.IsNotNull() && this.provider.IsActive())
                {
                    objsFromStore = this.refDataStore.All(new ReferenceData()).ToList();
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to GetReferenceData");
            }

            return objsFromStore;
        }

        public void DeleteReferenceData(IList<Guid> refDataIdList)
        {
            try
            {
                if (this.provider.IsNotNull() && this.provider.IsActive() && this.CanEdit())
                {
                    var deleteThisList = new List<ReferenceData>();

                    // Two selections are made from the store: records whose own Id is in
                    // refDataIdList, and records whose ParentId is.
                    deleteThisList.Append(this.refDataStore.All(new ReferenceData())
                        .Where(rd => refDataIdList.Any(rdId => rdId == rd.Id)));

                    deleteThisList.Append(this.refDataStore.All(new ReferenceData())
                        .Where(rd => refDataIdList.Any(rdId => rdId == rd.ParentId)));

                    this.refDataStore.DeleteMany(deleteThisList);
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to DeleteReferenceData");
            }
        }

        public void AddReferenceData(IList<ReferenceData> refDataList)
        {
            try
            {
                if (this.provider.IsNotNull() && this.provider.IsActive() && this.CanEdit())
                {
                    IList<ReferenceData> addList = new List<ReferenceData>();
                    foreach (ReferenceData refDataItem in refDataList)
                    {
                        // Each item is cloned, and the clones, not the caller's objects, go to
                        // AddMany.
                        var item = refDataItem.Clone<ReferenceData>();
                        addList.Add(item);
                    }

                    this.refDataStore.AddMany(addList);
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to AddReferenceData");
            }
        }

        public void AddReferenceDataChild(
            ReferenceData parentRefData,
            IList<ReferenceData> childRefDataList
        )
        {
            try
            {
                if (this.provider.IsNotNull() && this.provider.IsActive() && this.CanEdit())
                {
                    IList<ReferenceData> addList = new List<ReferenceData>();
                    foreach (ReferenceData refDataItem in childRefDataList)
                    {
                        var item = refDataItem.Clone<ReferenceData>();
                        // Each child clone takes the parent's Id as ParentId and the parent's Name
                        // as its own Name, replacing the values the child carried.
                        item.ParentId = parentRefData.Id;
                        item.Name = parentRefData.Name;
                        addList.Add(item);
                    }

                    this.refDataStore.AddMany(addList);
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to AddReferenceDataChild");
            }
        }

        /// <summary>
        /// True only when a provider is present and reports active, which is the same test each
        /// edit method makes before calling this.
        /// </summary>
        public bool CanEdit()
        {
            bool canEdit = false;
            if (this.provider.IsNotNull() && this.provider.IsActive())
            {
                canEdit = true;
            }

            return canEdit;
        }

        public void UpdateReferenceData(IList<ReferenceData> updatedRefDataList)
        {
            try
            {
                if (this.provider.IsNotNull() && this.provider.IsActive() && this.CanEdit())
                {
                    IList<ReferenceData> updateThisList = new List<ReferenceData>();
                    updatedRefDataList.Each(rd =>
                    {
                        updateThisList.Add(rd);
                    });
                   
                    // The caller's records are passed through as they are, not cloned as in the
                    // add methods.
                    this.refDataStore.UpdateMany(updateThisList);
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to UpdateReferenceData");
            }
        }

        /// <summary>
        /// Only top-level records (empty ParentId) are considered. Example: a record on asset A
        /// where GetElement(A) finds A and FindAsset returns B gets AssetId B. If GetElement(A)
        /// finds nothing and a Location element exists, the record gets that location's AssetId. If
        /// FindAsset returns A itself or null, the record is left alone.
        /// </summary>
        private void AssignReferenceDataToNearestAsset(IList<ReferenceData> referenceDataList)
        {
            // The first Location element under the empty asset id is the fallback home for records
            // whose asset no longer exists; when there is no such element, those records are left
            // unchanged.
            Location parentAssetLocation = this.provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.Location).FirstOrDefault();
            IList<ReferenceData> updateReferenceData = new List<ReferenceData>();
            foreach (ReferenceData refData in referenceDataList.Where(rd => rd.ParentId == Guid.Empty))
            {
                var assetId = refData.AssetId;
                var asset = this.provider.GetElement(assetId);
                if (asset.IsNotNull())
                {
                    var nearestAsset = ReferenceDataService.FindAsset(asset.AssetId, this.provider);
                    if (nearestAsset.IsNotNull() && nearestAsset.AssetId != assetId)
                    {
                        refData.AssetId = nearestAsset.AssetId;
                        updateReferenceData.Add(refData);
                    }
                }
                else if (parentAssetLocation.IsNotNull())
                {
                    refData.AssetId = parentAssetLocation.AssetId;
                    updateReferenceData.Add(refData);
                }
            }

            // The store is rewritten only when at least one record moved.
            if (updateReferenceData.Count > 0)
            {
                // The whole record set is retrieved, the matching ReferenceData entries get their
                // new AssetId, and the entire set is sent back; records not in the update list go
                // back as they were retrieved.
                IList<Record> allRecords = this.refDataStore.Retrieve().ToObjects<Record>();

                updateReferenceData.Each(rd =>
                {
                    var foundRecord = allRecords.OfType<ReferenceData>().FirstOrDefault(r => r.Id == rd.Id);
                    if (foundRecord.IsNotNull())
                    {
                        foundRecord.AssetId = rd.AssetId;
                    }
                });

                this.refDataStore.Send(allRecords.ToStream());
            }
        }

        #endregion

        #region IReferenceDataProviderTypeEvents implementation

        public event Action<IList<ReferenceData>> LoadedEvent;

        /// <summary>
        /// Handlers run on a task, not on the caller's thread, and the caller does not wait, so
        /// handlers do not run under _lock when called from HandleDatabaseInitialized.
        /// </summary>
        public void Loaded(IList<ReferenceData> refData)
        {
            Task.Factory.StartNew(() =>
            {
                if (this.LoadedEvent != null)
                {
                    this.LoadedEvent(refData);
                }
            });
        }

        #endregion

        public void RegisterEvents(IService serviceEvents)
        {
        }

        public void HeartBeat()
        {
        }

        /// <summary>
        /// Reads the full list through GetReferenceData and returns the first record whose Flags
        /// include kind, or null when none does or the provider is inactive.
        /// </summary>
        public ReferenceData Get(TimeSources kind)
        {
            IList<ReferenceData> refDataList = this.GetReferenceData();
            var timeSource = refDataList.FirstOrDefault(x => x.Flags.HasFlag(kind));
            return timeSource;
        }
    }
}
