/*
 * Collects audit statistics for measurements, waveforms and racks and adds them to an audit store
 * instead of writing files. GetExportIds builds the range id list in a fixed order (measurements,
 * then waveforms, then racks) and tags each id with a relationship type. GetSampleCount turns
 * those relationship types into a count of expected output items. ExportInner reads the selected
 * time range and asks the audit service for each server's audit items over that range. It marks
 * each item with a static-data flag, an event rate and an estimated size, then stores the items.
 */
using System.Collections.Generic;
using Normevex.Client.CMS.Services;

using Normevex.Core;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;
using Normevex.Core.Extensions;
using Normevex.Client.CMS;
using Normevex.CoreDisplay.Services;

namespace Normevex.Client.CMS.DataExporters
{
    public class AuditDataExporter : BaseDataExporter
    {
        /// <summary>
        /// Receives every annotated AuditDataItem list produced by ExportInner.
        /// </summary>
        private readonly IStore auditStore;
        private readonly IAuditService auditService;
        /// <summary>
        /// Factor used to calculate how many MB each audit signal uses
        /// </summary>
        public float EventsPerMB { get; set; }

        public AuditDataExporter(IProvider provider, IProviderEvents providerEvents, IStore auditStore, IAuditService auditService)
          : base(provider, providerEvents, null, null, null)
        {
            this.auditStore = auditStore;
            this.auditService = auditService;
            // The default is 144200 events per MB, so an item with 72100 events is sized at 0.5
            // MB. Callers can change the value before exporting.
            this.EventsPerMB = 144200;
        }

        public override int GetSampleCount(Core.DataTranslator.CrashFileTypes fileType
          , IList<Location> idRootList
          , IList<System.DateTime> timeList, CoreDisplay.Interfaces.ExportType exportType
          , IList<ITimeService> timeSourceList)
        {
            int result = 0;
            // Counting uses only the range list. For AuditData exports, GetExportIds returns ids
            // only when isRange is true.
            IList<CacheId> waveformIds = this.GetExportIds(idRootList, exportType, true);
            IList<CacheId> measurementIds = this.GetExportIds(idRootList, exportType, false);

            Core.Extensions.EnumerableExtensions.Each(waveformIds, (id) =>
            {
                // Worked count: two measurements, one waveform and one rack give 2 + 2 + 3 + 1 =
                // 8. Ids with any other relationship type add nothing.
                if (id.RelationshipTypeId == Core.Domain.CMS.DataReference.HasManyValues)
                    result = result + 2; // Count + EventInformation
                else if (id.RelationshipTypeId == Core.Domain.CMS.DataReference.HasManyWaveforms)
                    result = result + 3; // Count + WaveformData + EventInformation
                else if (id.RelationshipTypeId == Core.Domain.CMS.DataReference.HasStatus)
                    result = result + 1; // eventInformation UOM Status
            }

           );
            return result;
        }

        protected override bool ExportInner(IList<CacheId> idRangeList
          , IList<CacheId> idSingleList, IList<System.DateTime> timeList, IList<ITimeService> timeSourceList
          , System.Action<int, int> progress, System.Threading.CancellationTokenSource cancellationToken)
        {
            // If there are no range ids, or no SelectTime time source, nothing is fetched and the
            // method still returns true.
            if (0 < idRangeList.Count)
            {
                ITimeService ts = System.Linq.Enumerable.FirstOrDefault(timeSourceList, (ts) => ts.TimeSourceId == Core.Domain.TimeSources.SelectTime);
                if (ts is not null)
                {
                    // The time service is queried with CacheId.Empty, and only the range in Item2
                    // is used here.
                    var times = ts.GetTime(Core.Domain.CMS.CacheId.Empty); // times.Item2 = timerange
                    System.DateTime periodStart = times.Item2.Start; // times.Item1 is selected time
                    System.DateTime periodEndInclusive = times.Item2.End;
                    System.TimeSpan periodLength = periodEndInclusive - periodStart;
                    IList<string> serverNames = this.GetServerNames();
                    // Each server is queried separately with the same ids and period. Its results
                    // are stored before the next server is asked.
                    foreach (string serverName in serverNames)
                    {
                        IList<Core.Domain.CMS.AuditDataItem> result = auditService.GetAuditInformation(serverName, idRangeList, periodStart, periodEndInclusive, progress);
                        foreach (Core.Domain.CMS.AuditDataItem item in result)
                        {
                            if (item is not null)
                            {
                                // Items whose tag name has neither the Waveform. marker nor the
                                // Interestingness. marker are flagged as static.
                                item.IsStaticData = AuditDataExporter.IsStaticAuditItem(item);
                                // The added second keeps the divisor above zero when start equals
                                // end. For example, 3600 events over a 3599 second period give
                                // 3600 / 3600 = 1 event per second.
                                item.EventsPerSecond = (float)(item.EventCount / (periodLength.TotalSeconds + 1));
                                item.ConsumedSizeMb = (float)(item.EventCount / this.EventsPerMB);
                            }
                        }

                        // Empty results are skipped, so the store is only called when there are
                        // items to add.
                        if (result.Count > 0)
                        {
                            this.auditStore.AddMany(result);
                        }
                    }
                }
            }
            return true;
        }

        protected override IList<CacheId> GetExportIds(IList<Location> rootList
          , CoreDisplay.Interfaces.ExportType exportType, bool isRange)
        {
            List<CacheId> result = new ();
            // Any other export type, or a request that is not a range, yields an empty list.
            if (exportType == CoreDisplay.Interfaces.ExportType.AuditData && isRange)
            {
                List<Guid<IAsset>> waveformIds = new();
                List<Guid<IAsset>> measurementIds = new();
                List<Guid<IAsset>> rackIds = new();
                // Rack ids are looked up from the empty asset id, not from each root, so the rack
                // part of the list does not depend on rootList.
                rackIds.Append(Provider.GetGuids(ref Guid<IAsset>.Empty, Core.Interfaces.NormevexAFElementType.Rack));
                
                Core.Extensions.EnumerableExtensions.Each(rootList, (root) =>
                {
                    Guid<IAsset> rootAssetId = root.AssetId;
                    // rootAssetId is passed by ref and is reset from root.AssetId before the
                    // second lookup. Without the reset, a change made by the first call would
                    // alter the waveform query.
                    measurementIds.Append(Provider.GetGuids(ref rootAssetId, Core.Interfaces.NormevexAFElementType.Measurement));
                    rootAssetId = root.AssetId;
                    waveformIds.Append(Provider.GetGuids(ref rootAssetId, Core.Interfaces.NormevexAFElementType.Waveform));
                }

               );

                // Distinct removes ids found under more than one root before the CacheIds are
                // built.
                waveformIds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(waveformIds));
                measurementIds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(measurementIds));
                rackIds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(rackIds));               

                // First measurements
                Core.Extensions.EnumerableExtensions.Each(measurementIds, (meas) =>
                    result.Add(this.GetCacheId(meas, System.Guid.Empty, string.Empty, Core.Domain.CMS.DataReference.HasManyValues, 0))
                );
                // Waveforms 
                Core.Extensions.EnumerableExtensions.Each(waveformIds, (wf) =>
                    result.Add(this.GetCacheId(wf, System.Guid.Empty, string.Empty, Core.Domain.CMS.DataReference.HasManyWaveforms, 0))
                );
                // Racks (for output voltage)
                Core.Extensions.EnumerableExtensions.Each(rackIds, (rack) =>
                {
                    // Racks get HasStatus, which GetSampleCount counts as one item each.
                    result.Add(this.GetCacheId(rack, System.Guid.Empty, string.Empty, Core.Domain.CMS.DataReference.HasStatus, 0));
                }
              );

            }

            return result;
        }

        /// <summary>
        /// Decides if audit item is considered static data.
        /// </summary>
        /// <param name="item">Audit item to be category</param>
        /// <returns>True if audit item is considered static data</returns>
        private static bool IsStaticAuditItem(Core.Domain.CMS.AuditDataItem item)
        {
            // A null item counts as static. Otherwise an item is static only if its tag name
            // contains neither Waveform. nor Interestingness.
            return item is null || !(item.TagName.Contains("Waveform.") || AuditDataExporter.IsInterestingAuditItem(item));
        }

        private static bool IsInterestingAuditItem(Core.Domain.CMS.AuditDataItem item)
        {
            return item is not null && item.TagName.Contains("Interestingness.");
        }
    }

}
