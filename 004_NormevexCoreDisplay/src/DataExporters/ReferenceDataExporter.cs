/*
 * Gathers reference data, the reference-data children of each item, and reference-type events for
 * a selected asset tree, then buffers them all in one call. GetExportIds expands every root
 * through AddRoot into its whole subtree. ExportInner queries the reference data service per id
 * and the event data service once for all distinct assets. The combined records go to the buffer
 * service only if any exist, and the data sources passed to the base are null because this
 * exporter reads through its two services instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataExporters
{
    /// <summary>
    /// Exports reference data and reference events for the selected assets into the buffer service.
    /// </summary>
    public class ReferenceDataExporter : BaseDataExporter
    {
        private readonly IReferenceDataService referenceDataService;
        private readonly IEventDataService eventDataService;

        public ReferenceDataExporter(IProvider provider,
                                     IBufferService bufferService,
                                     IBufferedDataWriter bufferWriter,
                                     IReferenceDataService refDataService,
                                     IEventDataService evDataService)
            : base(provider, null, null, bufferService, bufferWriter)
        {
            referenceDataService = refDataService;
            eventDataService = evDataService;
        }

        protected override bool ExportInner(IList<CacheId> idRangeList,
                                            IList<CacheId> idSingleList,
                                            IList<DateTime> timeList,
                                            IList<ITimeService> timeSourceList,
                                            Action<Int32, Int32> progress,
                                            CancellationTokenSource cancellationToken)
        {
            // An empty id list returns true without touching either service.
            if (idRangeList.Any())
            {
                var refData = new List<ReferenceData>();
                foreach (var cacheId in idRangeList)
                {
                    // Cancellation is checked before each id and returns false before anything is
                    // buffered.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }
                    Log.AtDebug(String.Format("Ref Data Exporter::Exporting data via ref data service for {0} ({1})", Provider.GetPath(Guid<IAsset>.FromRaw(cacheId.Id)), cacheId.Id));
                    var refs = referenceDataService.GetReferenceData(Guid<IAsset>.FromRaw(cacheId.Id));
                    var refDataChildren = new List<ReferenceData>();
                    // Children are fetched for each reference item returned for the asset, and
                    // both levels go into refData.
                    refs.Each(rd => refDataChildren.Append(referenceDataService.GetReferenceDataChildren(rd.Id)));
                    refData.Append(refs);
                    refData.Append(refDataChildren);
                    // Each id reports progress as 1 against the total id count, not as a running
                    // index.
                    progress(1, idRangeList.Count);
                }
                // Reducing the ids to distinct asset guids means each asset is queried for events
                // once, even when it appears with several data references.
                var cacheIds = idRangeList.ToList().ConvertAll(cid => Guid<IAsset>.FromRaw(cid.Id)).Distinct().ToList();
                var timeSource = timeSourceList.First(ts => ts.TimeSourceId == TimeSources.ProductionTime);
                var timeData = timeSource.GetTime(CacheId.Empty);
                // When eventDataService is null, an empty list takes its place and only reference
                // data is buffered.
                var events = eventDataService.IsNotNull() ?
                             // The event data service does not return associations directly,
                             // so the reference events are filtered out below.
                                eventDataService.GetEventData(cacheIds,
                                                              timeData.Item2.Start,
                                                              timeData.Item2.End,
                                                              false, true)
                                           : new List<CmsEventRecordView>();
                var recordsToBuffer = new List<Record>();
                if (events.Count > 0)
                {
                    // Only Reference-type events are kept, and they come before the reference data
                    // in the buffered list.
                    var associations = events.Where(ev => ev.EventType == EventType.Reference);
                    recordsToBuffer.Append(associations.ToList().ConvertAll<Record>(ev => ev));
                }
                if (refData.Count > 0)
                {
                    // Duplicates appear when two assets return the same reference item or child.
                    // Distinct removes them as ReferenceData equality defines them.
                    refData = refData.Distinct().ToList();
                    recordsToBuffer.Append(refData.ToList().ConvertAll<Record>(rd => rd));
                }
                if (recordsToBuffer.Any())
                {
                    BufferService.BufferData(recordsToBuffer);
                }
            }
            return true;
        }

        /// <summary>
        /// For a ReferenceData range export, each root gets an id with an empty data reference.
        /// Every location in each root's subtree, roots included, gets an id with
        /// HasManyReferences. Any other request gets an empty list.
        /// </summary>
        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, Boolean isRange)
        {
            // This exporter only handles reference data data
            IList<CacheId> result = new List<CacheId>();
            if (exportType != ExportType.ReferenceData || !isRange)
            {
                return result;
            }
            IList<Location> allRefData = new List<Location>();
            foreach (var root in rootList)
            {
                allRefData.Append(AddRoot(root));
            }

            rootList.Each(root => result.Add(GetCacheId(root.AssetId, Guid.Empty, String.Empty, Guid.Empty, 0)));
            allRefData.Each(loc => result.Add(GetCacheId(loc.AssetId, Guid.Empty, String.Empty, DataReference.HasManyReferences, 0)));
            result = result.Distinct().ToList();
            return result;
        }

        /// <summary>
        /// Recursively collects a root and all of its descendants in post-order: each child's
        /// subtree comes first and the root last, so a chain R to A to B yields B, A, R.
        /// </summary>
        private IList<Location> AddRoot(Location root)
        {
            IList<Location> children = new List<Location>();
            var normevexChildren = Provider.GetChildren(root);
            foreach (var normevexChild in normevexChildren)
            {
                children.Append(AddRoot(normevexChild));
            }
            children.Add(root);
            return children;
        }
    }
}
