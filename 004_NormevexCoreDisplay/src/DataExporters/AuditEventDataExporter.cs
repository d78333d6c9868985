/*
 * Exports recorded event values for each root asset into the audit store. GetExportIds makes one
 * alarm-event cache id per root for AuditEventData range requests. ExportInner then handles the
 * ids one at a time. For each id it queries the first active buffered data source over the
 * requested window, converts the returned points to event records and adds them to the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.CoreDisplay.DataExporters
{
    using System.Threading;

    using Normevex.Core;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.DataTranslator;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.CoreDisplay.Interfaces;

    public class AuditEventDataExporter : BaseDataExporter
    {
        private readonly IStore auditStore;
        /// <summary>
        /// Upper limit on the values requested for one id in a single GetValues call.
        /// </summary>
        private int MaxEventsToQuery = 1000;

        public AuditEventDataExporter(IStore auditStore, IEnumerable<IBufferedDataRetrieval> dataSources)
            : base(null, null, dataSources, null, null)
        {
            this.auditStore = auditStore;
        }

        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, CancellationTokenSource cancellationToken)
        {
            foreach (var id in idRangeList)
            {
                // Cancellation is checked before each id; records stored for earlier ids stay in
                // the store and the method returns false.
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // The active source is chosen again for every id; when none is active the id is
                // skipped but still counted in progress.
                var ds = this.DataSources.FirstOrDefault(dataSource => dataSource.IsActive());
                if (ds.IsNotNull())
                {
                    // First requires a RequestedTime source and throws InvalidOperationException
                    // when there is none.
                    var ts = timeSourceList.First(timeSource => timeSource.TimeSourceId == TimeSources.RequestedTime);
                    var result = ts.GetTime(CacheId.Empty);
                    // The window is converted to UTC before querying, and only recorded values are
                    // asked for.
                    var tsdList = ds.GetValues(CrashFileTypes.Event, new List<CacheId> { id }, result.Item2.Start.ToUniversalTime(), result.Item2.End.ToUniversalTime(), this.MaxEventsToQuery, DataRetrievalAlgorithm.Recorded, cancellationToken);

                    foreach (var item in tsdList)
                    {
                        var eventViews = DataTranslator.NormevexValuesToMpsEvents(item.Points);
                        List<Record> rList = eventViews.ToList().ConvertAll(rd => (Record)rd);
                        if (rList.Count > 0)
                        {
                            this.auditStore.AddMany(rList);
                        }
                    }
                }

                if (progress.IsNotNull())
                {
                    // Reports one more finished id out of the total on each pass.
                    progress.Invoke(1, idRangeList.Count);
                }
            }

            return true;
        }

        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            IList<CacheId> result = new List<CacheId>();
            if (exportType == ExportType.AuditEventData)
            {
                if (isRange)
                {
                    rootList.Each(root => result.Add(this.GetCacheId(root.AssetId, Guid.Empty, String.Empty, DataReference.HasManyAlarmEvents)));
                    // Roots that share an asset id would yield equal ids, so Distinct drops
                    // repeats as CacheId equality defines them.
                    result = result.Distinct().ToList();
                }
            }

            return result;
        }
    }
}
