/*
 * Merges reference data from every injected provider into one view and limits that view to the
 * assets of the current point selection. Each read asks all providers for their data and then
 * filters it by the selection store, so results follow whatever is selected at the moment of the
 * call. Each add, delete or update is sent to every provider in list order, and then the
 * UpdatePlots command is raised. Load notifications from the injected event sources are passed on
 * through this class's own LoadedEvent. The constructor stores this instance as the static
 * ReferenceDataNameViewModel instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core.Client;
using Normevex.Core.Client.Messages;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Services;

namespace Normevex.Client.CMS.Services
{
    /// <summary>
    /// Provides a common interface for all reference data within the system. 
    /// Allows for reference data to come from any number of raw sources.
    /// Also is the source of events relating to reference data change.
    /// Also sends command messages about reference data change.
    /// </summary>
    public class ReferenceDataProvider : IAggregateReferenceDataProvider, IReferenceDataProvider, IActiveReferenceData, IReferenceDataProviderEvents, IClientEvents
    {
        public event System.Action Changed;
        /// <summary>
        /// The provider list is copied once in the constructor, so providers added to the source
        /// sequence later are not seen.
        /// </summary>
        private readonly List<IReferenceDataProviderType> providers;
        private readonly IProvider timeService;

        public ReferenceDataProvider(IProvider provider,IEnumerable<IReferenceDataProviderType> refProviders, IEnumerable<IReferenceDataProviderEvents> refProviderEvents)
        {
            timeService = provider;
            providers = refProviders.ToList( );
            foreach(var referenceEvent in refProviderEvents)
            {
                // Subscribes to every event source so that its loads are passed on through this
                // class's LoadedEvent.
                referenceEvent.LoadedEvent += HandleRefDataLoaded;
            }
            ReferenceDataNameViewModel.Instance = new ReferenceDataNameViewModel(this);
        }

        
        /// <summary>
        /// Interface to Providers
        /// </summary>
        public IList<ReferenceData> GetReferenceData()
        {
            // Builds one list from all providers, starting from an empty list, so an empty
            // provider list gives no rows.
            var rowData = providers.Aggregate<IReferenceDataProviderType, IList<ReferenceData>>(new List<ReferenceData>(), (l, p) => l.Append(p.GetReferenceData()));

            var assets = BaseEventService.FindAssetsForSelectedPoints(Helpers.All.AllStores[Stores.SelectionStore], timeService);

            var assetNames = assets.Select(asset => asset.AssetId).ToList();

            // Keeps only rows whose AssetId belongs to an asset of the current selection; with
            // nothing selected, the result is empty.
            var refData = rowData.Where(x =>assetNames.Contains(x.AssetId)).ToList();

            return refData;
        }

        public void DeleteReferenceData(IList<Guid> refDataList)
        {
            providers.ForEach(p => p.DeleteReferenceData(refDataList));
            
            // Every provider is called before plots are told to refresh, so the refresh sees the
            // finished change.
            UI.RaiseCommandHandlers(CmsCommands.UpdatePlots,null);
        }

        public void AddReferenceData(IList<ReferenceData> refDataList)
        {
            providers.ForEach(p => p.AddReferenceData(refDataList));
            
            UI.RaiseCommandHandlers(CmsCommands.UpdatePlots,null);
        }

        public void AddReferenceDataChild(ReferenceData parentRefData, IList<ReferenceData> childRefDataList)
        {
            providers.ForEach(p => p.AddReferenceDataChild(parentRefData, childRefDataList));
            
            UI.RaiseCommandHandlers(CmsCommands.UpdatePlots,null);
        }

        public void UpdateReferenceData(IList<ReferenceData> updatedReferenceList)
        {
            providers.ForEach(p => p.UpdateReferenceData(updatedReferenceList));
            // Only updates raise Changed, and they raise it before UpdatePlots; adds and deletes
            // raise only the command.
            RaiseChanged();

            UI.RaiseCommandHandlers(CmsCommands.UpdatePlots, null);
        }

        public bool CanEdit()
        {
            // Returns true if at least one provider can edit; with no providers it returns false.
            return providers.Any(p => p.CanEdit());
        }

        /// <summary>
        ///  Client Event Interface
        /// </summary>

        public event Action<IList<ReferenceData>> LoadedEvent;

        public void Loaded(IList<ReferenceData> refData)
        {
            throw new NotSupportedException();
        }

        public void RegisterEvents(IService serviceEvents)
        {
            throw new NotSupportedException();
        }

        public void HeartBeat()
        {
            throw new NotSupportedException();
        }

        private void RaiseChanged()
        {
            // Copies the delegate to a local first, so a handler removed on another thread between
            // the null check and the call cannot cause a null call.
            var handler = Changed;
            if (handler != null)
                handler();
        }

        private void HandleRefDataLoaded(IList<ReferenceData> refData)
        {
            // The event is raised on a task, so LoadedEvent subscribers run apart from the thread
            // that raised the provider's load event and must not assume they are on it.
            Task.Factory.StartNew(() =>
            {
                var handler = LoadedEvent;
                handler?.Invoke(refData);
            });
        }

        /// <summary>
        /// Convenience Getters
        /// </summary>

        public ReferenceData Get(TimeSources kind)
        {
            // HasFlag checks that every bit of kind is set; for example, Flags A|B matches kind B.
            // A zero kind matches every row.
            return GetReferenceData().FirstOrDefault(x => x.Flags.HasFlag(kind));
        }

        public ReferenceData Get(Guid assetId, TimeSources kind)
        {
            return GetReferenceData().Where(x => x.Flags.HasFlag(kind) && x.AssetId == assetId).FirstOrDefault();
        }

        public ReferenceData Get(string assetName, TimeSources kind)
        {
            var referenceDataList = GetReferenceData().Where(x => x.Flags.HasFlag(kind)).ToList();

            if(referenceDataList != null && referenceDataList.Count > 0)
            { 
                var assetList = Normevex.Core.Service.BaseEventService.FindAssetsForSelectedPoints(Helpers.All.AllStores[Stores.SelectionStore], timeService);

                foreach (var referenceData in referenceDataList)
                {
                    // Returns the first row of the given kind whose asset is in the current
                    // selection, keeping the order of GetReferenceData.
                    if(assetList.Any(x => x.AssetId == referenceData.AssetId))
                    { 
                        return referenceData;
                    }
                }
            }

            // If no row matched, the search falls back to the first row of the given kind, which
            // calls GetReferenceData again.
            return Get(kind);
        }
    }
}
