/*
 * Exports reference data and alarm-and-message events for a Current range export. GetExportIds
 * walks each root's child tree through Provider and builds cache ids. For each id, ExportInner
 * reads the asset's reference rows and their children from the reference data service. It then
 * adds alarm events for all the assets over the Range time window and hands the combined records
 * to BufferService in a single call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Query;

namespace Normevex.Client.CMS.DataExporters
{
    public class ReferenceDataExporter : BaseDataExporter
    {
        /// <summary>
        /// Source of reference rows and of each row's child rows.
        /// </summary>
        private readonly IReferenceDataService referenceDataService;
        /// <summary>
        /// May be null, in which case no events are exported.
        /// </summary>
        private readonly IEventDataService eventDataService;

        public ReferenceDataExporter(IProvider provider, IBufferService bufferService, 
            IBufferedDataWriter bufferWriter, IReferenceDataService refDataService, IEventDataService evDataService)
            : base(provider, null, null, bufferService, bufferWriter)
        {
            referenceDataService = refDataService;
            eventDataService = evDataService;
        }

        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList,
            IList<ITimeService> timeSourceList, Action<int, int> progress, System.Threading.CancellationTokenSource cancellationToken)
        {
            // An empty id list returns success without querying either service or reporting
            // progress.
            if (!idRangeList.Any())
                return true;


            
            IList<ReferenceData> refData = new List<ReferenceData>();
            
            // Cancellation is checked once per id and returns false before BufferData is reached,
            // so a cancelled run buffers nothing.
            foreach (var root in idRangeList)
            {
                //we still want to get ref data for this specific node, if it has reference data
                if (cancellationToken.IsCancellationRequested) { return false; }
                // The raw id is wrapped as an asset Guid and passed by ref to both the path lookup
                // and the reference data query.
                var rootAssetId = Guid<IAsset>.FromRaw(root.Id);
                Log.AtDebug("Ref Data Exporter::Exporting data via ref data service for {0} ({1})".Fill(
                    Provider.GetPath(ref rootAssetId), root.Id));
                
                var rows = referenceDataService.GetReferenceData(ref rootAssetId);
                var refDataChildren = new List<ReferenceData>();
                rows.Each(rd => refDataChildren.Append(referenceDataService.GetReferenceDataChildren(rd.Id)));
                
                refData.Append(rows);
                refData.Append(refDataChildren);
                
                progress(1, idRangeList.Count);
            }

            // Duplicate asset ids are dropped so that a single event query covers every asset
            // once.
            IList<Guid<IAsset>> allAssetIds = idRangeList.Select(cid => Guid<IAsset>.FromRaw(cid.Id)).Distinct().ToList();
            // First throws without a Range time source, and it does so even when eventDataService
            // is null, because the window is read before that check.
            var timeData = timeSourceList.First(ts => ts.TimeSourceId == TimeSources.Range).GetTime(CacheId.Empty);
            var rootEvents = eventDataService == null ? new List<CmsEventRecordView>() : eventDataService.GetEventData(allAssetIds,
                timeData.Item2.Start, timeData.Item2.End);
            
            IList<Record> records = new List<Record>();
            if (rootEvents.Count > 0)
            {
                // Only AlarmAndMessage events are kept; every other event type is dropped.
                var alarmEvents = rootEvents.Where(ev => ev.EventType == EventType.AlarmAndMessage);
                records.Append(alarmEvents.ToList().ConvertAll(ev => (Record)ev));
            }

            if (refData.Count > 0)
            {
                
                // Repeated reference rows are removed with Distinct; events get no such pass.
                refData = refData.Distinct().ToList();
                records.Append(refData.ToList().ConvertAll(rd => (Record)rd));
            
            
            }
            
            
            // Nothing is buffered when both sets are empty, yet the method still returns true.
            if (records.Any())
            {
            Log.AtInfo("Exporting Reference Data: " + records.Count);
            
            BufferService.BufferData(records, true);
            }

            return true;
        }

        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            IList<CacheId> result = new List<CacheId>();

            // Only a Current range export produces ids; any other combination returns an empty
            // list.
            if (exportType != ExportType.Current || !isRange)
                return result;

            IList<Location> allLocs = new List<Location>();
            foreach (var root in rootList)
            {
                allLocs.Append(AddRoot(root));
            }

            // Each root gets an id with an empty data reference, and each location from the walk
            // gets one with DataReference.HasManyReferences; Distinct then removes repeated ids.
            rootList.Each(root => 
                result.Add(GetCacheId(root.AssetId, Guid.Empty, String.Empty, Guid.Empty, 0)));
            allLocs.Each(loc => result.Add(GetCacheId(loc.AssetId, Guid.Empty, String.Empty, DataReference.HasManyReferences,0)));
            result = result.Distinct().ToList();
            return result;
        }

        /// <summary>
        /// Recursive depth-first walk over Provider.GetChildren; each call processes its children
        /// first and then adds its own location, so the given root is the last entry in its list.
        /// </summary>
        private IList<Location> AddRoot(Location root)
        {
            var allLocs = new List<Location>();
            var children = Provider.GetChildren(root);
            foreach (var child in children)
            {
                allLocs.Append(AddRoot(child));
            }

            allLocs.Add(root);
            return allLocs;
        }
        
    }
}
