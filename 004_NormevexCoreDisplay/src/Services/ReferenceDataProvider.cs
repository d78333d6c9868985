namespace Normevex.CoreDisplay.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Normevex.Core.Client;
    using Normevex.Core.Client.Display;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Service;
    using Normevex.CoreDisplay.ViewModels;

    /// <summary>
    /// Providers multiple reference data providers
    /// </summary>
    public class ReferenceDataProvider : IReferenceDataProvider, IActiveReferenceData, IReferenceDataProviderEvents, IClientEvents
    {
        private readonly List<IReferenceDataProviderType> providers;
        private IProvider timeservice;

        /// <summary>
        /// changed event
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Initializes a new instance of the <see cref="ReferenceDataProvider"/> class. 
        /// </summary>
        /// <param name="provider">
        /// Implementation of Event service
        /// </param>
        /// <param name="refProviders">
        /// The ref Providers.
        /// </param>
        /// <param name="refProviderEvents">
        /// List of Normevex.Core.Interfaces.IReferenceDataProviderEvents
        /// </param>
        public ReferenceDataProvider(
            IProvider provider,
            IEnumerable<IReferenceDataProviderType> refProviders,
            IEnumerable<IReferenceDataProviderEvents> refProviderEvents)
        {
            this.timeservice = provider;
            // Providers are copied into a list here, so later changes to the injected sequence are
            // not seen.
            this.providers = refProviders.ToList();
            foreach (var refEvent in refProviderEvents)
            {
                refEvent.LoadedEvent += this.HandleRefDataLoaded;
            }

            // Hack inverse dependency -- we need to inject this into viewmodel singleton
            // because that is what vm expects.
            ReferenceDataName.Provider = new ReferenceDataName(this);
        }

        /// <summary>
        /// Called by anything that want reference data, for instnace NodesControl
        /// caches it on LoadNodes by calling this.RefData = refDataProvider.GetReferenceData();
        /// </summary>
        /// <returns>
        /// List of reference data
        /// </returns>
        public IList<ReferenceData> GetReferenceData()
        {
            // Concatenates every source's records in provider order, so the Get methods prefer
            // records from earlier providers. Duplicates across sources are kept.
            var list = this.providers.Aggregate((IList<ReferenceData>)new List<ReferenceData>(), (l, p) => l.Append(p.GetReferenceData()));

            // Because reference data provider does not any about what is assigned 
            // (the selected points are in the locations store the event services read, Assets)
            var assets = BaseEventService.FindAssetsForSelectedPoints(All.AllStores[Stores.Assets], this.timeservice);
            // With no selected points, the id list is empty and every record is filtered out.
            var idList = assets.Select(asset => asset.AssetId).ToList();
            // Records whose AssetId matches none of the selected points' assets are dropped, even
            // if a source returned them.
            var applicable = list.Where(x => idList.Contains(x.AssetId)).ToList();
            return applicable;
        }

        /// <summary>
        /// Called by any piece that takes a number of referencedata and passes them off to
        /// all reference data providers
        /// </summary>
        /// <param name="refDataList">
        /// the list to be deleted
        /// </param>
        public void DeleteReferenceData(IList<Guid> refDataList)
        {
            // The same id list goes to every provider. The plots are refreshed once, after all
            // providers have been called.
            this.providers.ForEach(p => p.DeleteReferenceData(refDataList));
            UI.RaiseCommandHandlers(DisplayCommands.UpdatePlots, null);
        }

        /// <summary>
        /// Called by any piece that takes a number of referencedata and passes them off to
        /// all reference data providers
        /// </summary>
        /// <param name="refDataList">
        /// the list to be added
        /// </param>
        public void AddReferenceData(IList<ReferenceData> refDataList)
        {
            this.providers.ForEach(p => p.AddReferenceData(refDataList));
            UI.RaiseCommandHandlers(DisplayCommands.UpdatePlots, null);
        }

        /// <summary>
        /// Method to add a child node to a single parent reference data
        /// </summary>
        /// <param name="parentRefData">
        /// The parent ref data.
        /// </param>
        /// <param name="childRefDataList">
        /// The reference data.
        /// </param>
        public void AddReferenceDataChild(ReferenceData parentRefData, IList<ReferenceData> childRefDataList)
        {
            this.providers.ForEach(p => p.AddReferenceDataChild(parentRefData, childRefDataList));
            UI.RaiseCommandHandlers(DisplayCommands.UpdatePlots, null);
        }

        public void UpdateReferenceData(IList<ReferenceData> updatedReferenceList)
        {
            this.providers.ForEach(p => p.UpdateReferenceData(updatedReferenceList));
            // Only updates raise Changed. Add, delete and child-add refresh the plots only.
            this.RaiseChanged();
            UI.RaiseCommandHandlers(DisplayCommands.UpdatePlots, null);
        }

        public bool CanEdit()
        {
            // False when there are no providers. One editable source is enough.
            return this.providers.Any(p => p.CanEdit());
        }


        /// <summary>
        /// Come client wants to hear about the loading of
        /// reference data
        /// </summary>
        public event Action<IList<ReferenceData>> LoadedEvent;


        public void Loaded(IList<ReferenceData> refData)
        {
            // Here for interface compatiblity
        }

        /// <summary>
        /// inherithed from interface 
        /// </summary>
        /// <param name="serviceEvents">
        /// The service Events.
        /// </param>
        public void RegisterEvents(IService serviceEvents)
        {
        }

        public void HeartBeat()
        {
        }

        /// <summary>
        /// Change fires when new ReferenceData with changed Props shows up
        /// </summary>
        private void RaiseChanged()
        {
            // Listeners run on a thread-pool task, not the caller's thread, and may run after the
            // plot refresh below. A listener that touches the UI has to marshal itself.
            Task.Factory.StartNew(() =>
                 {
                     if (this.Changed != null)
                     {
                         this.Changed();
                     }
                 });
        }


        /// <summary>
        /// Handler for incoming reference data
        /// </summary>
        /// <param name="refData">
        /// </param>
        private void HandleRefDataLoaded(IList<ReferenceData> refData)
        {
            // Relays each source's load event to this class's own listeners on a thread-pool task.
            // The null check runs inside the task, so it sees the subscribers present at that
            // moment.
            Task.Factory.StartNew(() =>
                {
                    if (this.LoadedEvent != null)
                    {
                        this.LoadedEvent(refData);
                    }
                });
        }


        public ReferenceData Get(TimeSources kind)
        {
            // Returns the first applicable record whose flags include the kind, or null when none
            // do.
            return this.GetReferenceData().FirstOrDefault(x => EnumExtensions.HasFlag(x.Flags, kind));
        }

        /// <summary>
        /// Well its should be simple Interface method that given an AssetId returns
        /// reference data
        /// </summary>
        /// <param name="assetId">
        /// The asset id.
        /// </param>
        /// <param name="kind">
        /// The kind.
        /// </param>
        /// <returns>
        /// </returns>
        public ReferenceData Get(Guid assetId, TimeSources kind)
        {
            var reflist = this.GetReferenceData().Where(x => EnumExtensions.HasFlag(x.Flags, kind)).ToList();
            // Null when no applicable record of this kind belongs to the asset.
            return reflist.FirstOrDefault(x => x.AssetId == assetId);
        }

        /// <summary>
        /// This is the current approach on Absolute reference data.
        ///
        /// We look for the first referencedata with or without the asset is originating point.
        ///  Root Asset vs Point Asset
        /// </summary>
        /// <param name="assetName"></param>
        /// <param name="kind"></param>
        /// <returns></returns>
        public ReferenceData Get(string assetName, TimeSources kind)
        {
            // Only records of the requested kind are considered in both passes below.
            var refdatalist = this.GetReferenceData().Where(x => EnumExtensions.HasFlag(x.Flags, kind)).ToList();

            // The assets are looked up here a second time, because the name match needs the asset
            // objects and not just their ids.
            var refdataAssets = BaseEventService.FindAssetsForSelectedPoints(All.AllStores[Stores.Assets], this.timeservice);
            foreach (var refdata in refdatalist)
            {
                // First pass: a record counts only if its asset is among the selected points'
                // assets and carries the given name.
                if (refdataAssets.Any(a => refdata.AssetId == a.AssetId && a.Name == assetName))
                {
                    return refdata;
                }
            }

            // Not found through the assets and
            // We are at this hack implementation of refdata need to fallback if
            // Root Asset is being use

            var rootProcessUnits = refdataAssets.Where(x => x.AssetType == NormevexAFElementType.PointsContainer).ToList();
            // Second pass ignores the name and takes the first record on a PointsContainer asset.
            // If that also fails, the first record of the kind is returned whatever its asset, or
            // null if there is none.
            foreach (var refdata in refdatalist)
            {
                if (rootProcessUnits.Any(a => refdata.AssetId == a.AssetId && EnumExtensions.HasFlag(refdata.Flags, kind)))
                {
                    return refdata;
                }
            }


            // Look to Origin reference data
            return this.Get(kind);

        }
    }
}
