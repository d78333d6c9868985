/*
 * Serves reference data from a store and tracks whether that store's database is open. A new
 * database on the store marks the provider open, first running the close handler if it was already
 * open. When the provider events report an initialized database, the data is read, passed to
 * AssignReferenceDataToNearestAsset and announced via LoadedEvent on a background task. Read and
 * edit calls only touch the store while the provider is active, and they log their exceptions
 * rather than throw them. The initialize and close handlers share one lock so that they do not
 * interleave.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;

using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using Task = System.Threading.Tasks.Task;

namespace Normevex.Client.CMS.Services
{
    /// <summary>
    /// Data Provider for Reference Data
    /// </summary>
    public partial class RackReferenceDataProvider : IReferenceDataProviderType
    {
        private readonly IStore refDataStore = null;
        readonly IProvider provider = null;
        private readonly IProviderEvents providerEvents = null;

        private bool isClosed = true;

        private object _lock = new object();

        public RackReferenceDataProvider(IStore refDataStore, IProvider provider, IProviderEvents providerEvents)
        {
            this.provider = provider;
            this.providerEvents = providerEvents;
            this.refDataStore = refDataStore;

            // refDataStore is dereferenced without a check, so it must not be null; providerEvents
            // may be null, in which case no initialize or close notifications arrive.
            this.refDataStore.NewDatabase += ReferenceStoreDatabaseInitialized;

            if (this.providerEvents != null)
            {
                this.providerEvents.DatabaseClosedEvent += HandleDatabaseClosed;
                this.providerEvents.DatabaseInitializedEvent += HandleDatabaseInitialized;
            }
        }

        private void ReferenceStoreDatabaseInitialized()
        {
            try
            {
                // A second NewDatabase without a close in between is treated as close followed by
                // open, so isClosed ends false either way.
                if (!isClosed)
                    HandleDatabaseClosed();

                isClosed = false;
            }
            catch (Exception ex) { ex.Log("RackReferenceDataProvider::Failed to HandleDatabaseInitialize"); }
        }

        private void HandleDatabaseInitialized()
        {
            lock(_lock)
            {
                // The same list is passed to both the asset assignment and the Loaded listeners.
                var refData = GetReferenceData();
                AssignReferenceDataToNearestAsset(refData);
                Loaded(refData);
            }
        }

        private void HandleDatabaseClosed()
        {
            lock (_lock)
            {
                try
                {
                }
                catch (Exception ex) { ex.Log("Failed to close Rack Reference Data Provider"); }
                // Set inside the lock and outside the try, so the flag is reset even if the close
                // work fails.
                isClosed = true;
            }
        }

        public IList<ReferenceData> GetReferenceData()
        {
            IList<ReferenceData> returnList = new List<ReferenceData>();
            try
            {
                // An inactive or missing provider, like an exception, yields an empty list rather
                // than null, so callers can enumerate the result directly.
                if (provider != null && provider.IsActive())
                    returnList = refDataStore.All(new ReferenceData()).ToList();
            }
            catch (Exception ex) { ex.Log("Failed to GetReferenceData"); }
            return returnList;
        }
        public void DeleteReferenceData(IList<Guid> refDataIdList)
        {
            try
            {
                if (provider != null && provider.IsActive() && CanEdit())
                {
                    IList<ReferenceData> deleteList = new List<ReferenceData>();
                    deleteList.Append(refDataStore.All(new ReferenceData()).Where(rd => refDataIdList.Any(rdId => rdId == rd.Id)));
                    deleteList.Append(refDataStore.All(new ReferenceData()).Where(rd => refDataIdList.Any(rdId => rdId == rd.ParentId)));
                    refDataStore.DeleteMany(deleteList);
                }
            }
            catch (Exception ex) { ex.Log("Failed to DeleteReferenceData"); }
        }
        public void AddReferenceData(IList<ReferenceData> refDataList)
        {
            try
            {
                if (provider != null && provider.IsActive() && CanEdit())
                {
                    IList<ReferenceData> addList = new List<ReferenceData>();
                    foreach (ReferenceData rd in refDataList)
                    {
                        // The value returned by Clone is what goes to the store, not the caller's
                        // object.
                        ReferenceData addReferenceData = rd.Clone();
                        addList.Add(addReferenceData);
                    }
                    refDataStore.AddMany(addList);
                }
            }
            catch (Exception ex) { ex.Log("Failed to AddReferenceData"); }
        }
        public void AddReferenceDataChild(ReferenceData parentRefData, IList<ReferenceData> childRefDataList)
        {
            try
            {
                if (provider != null && provider.IsActive() && CanEdit())
                {
                    IList<ReferenceData> addList = new List<ReferenceData>();
                    foreach (ReferenceData rd in childRefDataList)
                    {
                        ReferenceData addReferenceData = rd.Clone();
                        // Each child is linked to the parent through ParentId and takes the
                        // parent's Name as its own.
                        addReferenceData.ParentId = parentRefData.Id;
                        addReferenceData.Name = parentRefData.Name;
                        addList.Add(addReferenceData);
                    }
                    refDataStore.AddMany(addList);
                }
            }
            catch (Exception ex) { ex.Log("Failed to AddReferenceDataChild"); }
        
        }
        public bool CanEdit()
        {
            // Editing is allowed under the same condition as reading: a non-null provider that
            // reports active.
            return provider != null && provider.IsActive();
        }

        /// <summary>
        /// Update StaticDataConfiguration/Generic 
        /// </summary>
        /// <param name="updatedRefDataList"></param>
        public void UpdateReferenceData(IList<ReferenceData> updatedRefDataList)
        {
            try
            {
                // The update list holds the caller's own objects in their original order, without
                // cloning.
                if (provider != null && provider.IsActive() && CanEdit())
                {
                    IList<ReferenceData> updateThisList = new List<ReferenceData>();
                    updatedRefDataList.Each(rd => { updateThisList.Add(rd); });
                    refDataStore.UpdateMany(updateThisList);
                }
            }
            catch (Exception ex) { ex.Log("Failed to UpdateReferenceData"); }
        }
                
        #region Loaded

        public event Action<IList<ReferenceData>> LoadedEvent;

        public void Loaded(IList<ReferenceData> refData)
        {
            //we want it to happen "late" - because ei. TemplateDetails (being the main listener)
            //does not wire up to the hook later on...
            Task.Factory.StartNew(() => { LoadedEvent?.Invoke(refData); });
        }

        #endregion Loaded

        public void RegisterEvents(IService serviceEvents)
        {
        }

        public void HeartBeat()
        {
        }

        public ReferenceData Get(TimeSources kind)
        {
            // HasFlag returns true when every bit of kind is set in Flags, and a zero kind matches
            // any item; null comes back when nothing matches or the list is empty.
            return GetReferenceData().FirstOrDefault(x => x.Flags.HasFlag(kind));
        }
    }
}
