/*
 * Reads alarm-event points for each range id from the first active buffered data source over the
 * selected time range and saves them as records in an audit store. GetExportIds produces one
 * HasManyAlarmEvents id per root, and only for EventAudit range exports. ExportInner queries each
 * id separately, converts the returned points to MPS events, stores them and reports progress
 * after each id. Cancellation is checked before each id and ends the export by returning false
 * rather than throwing an exception.
 */
using System.Collections.Generic;

using Normevex.Core;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;
using Normevex.Client.CMS;
using Normevex.CoreDisplay.Services;

namespace Normevex.Client.CMS.DataExporters
{
    /// <summary>
    /// Exporter for MPS Event Audits data. Only performs range exports.
    /// </summary>
    public class AuditEventDataExporter : BaseDataExporter
    {
        /// <summary>Maximum number of events to query from each column/measurement</summary>
        private const int MaxEventsToQuery = 1000;

        private readonly IStore auditStore;

        /// <summary>
        /// No provider is passed to the base, so data comes only from dataSources.
        /// </summary>
        public AuditEventDataExporter(IStore auditStore, IEnumerable<IBufferedDataRetrieval> dataSources)
          :
    
          base(null, null, dataSources, null, null)
        {
            this.auditStore = auditStore;
        }

        protected override bool ExportInner(IList<CacheId> idRangeList
          , IList<CacheId> idSingleList, IList<System.DateTime> timeList, IList<ITimeService> timeSourceList
          , System.Action<int, int> progress, System.Threading.CancellationTokenSource cancellationToken)
        {

            foreach (CacheId id in idRangeList)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false; // don't throw

                // The active source is chosen again for every id, so a source that becomes
                // inactive during the export is dropped from the next id on. If no source is
                // active, the id is skipped but still counted in progress.
                IBufferedDataRetrieval dataSource = System.Linq.Enumerable.FirstOrDefault(this.DataSources, (ds) => ds.IsActive());
                if (dataSource is not null)
                {
                    // First throws if the list has no SelectTime time source. AuditDataExporter
                    // uses FirstOrDefault here and skips instead.
                    ITimeService ts = System.Linq.Enumerable.First(timeSourceList, (ts) => ts.TimeSourceId == Core.Domain.TimeSources.SelectTime);
                    var times = ts.GetTime(Core.Domain.CMS.CacheId.Empty);
                    // Start and end are converted to UTC before the query, and at most
                    // MaxEventsToQuery points are requested for the single id.
                    System.Collections.Generic.IList<Core.TimeSeriesData> result = dataSource.GetValues(Core.DataTranslator.CrashFileTypes.Tabular
                      , new List<Core.Domain.CMS.CacheId> { id }
                      , times.Item2.Start.ToUniversalTime(), times.Item2.End.ToUniversalTime(), AuditEventDataExporter.MaxEventsToQuery
                      , Core.Interfaces.DataRetrievalAlgorithm.Basic, cancellationToken);

                    foreach (Core.TimeSeriesData dataRow in result)
                    {
                        IList<Core.Domain.EventView> events = DataTranslator.NormevexValuesToMpsEvents(dataRow.Points);
                        List<Record> records = System.Linq.Enumerable.ToList(events).ConvertAll(rd => (Record)rd);
                        if (records.Count > 0)
                        {
                            this.auditStore.AddMany(records);
                        }
                    }
                }

                if (progress is not null)
                {
                    // Called once per id with 1 and the total, including ids that had no active
                    // data source.
                    progress(1, idRangeList.Count);
                }
            }
            return true;
        }

        protected override IList<CacheId> GetExportIds(IList<Location> rootList
          , CoreDisplay.Interfaces.ExportType exportType, bool isRange)
        {
            IList<CacheId> result = new List<CacheId>();
            if (exportType == CoreDisplay.Interfaces.ExportType.EventAudit && isRange)
            {
                Core.Extensions.EnumerableExtensions.Each(rootList, (root) =>
                    result.Add(this.GetCacheId(root.AssetId, System.Guid.Empty, string.Empty, Core.Domain.CMS.DataReference.HasManyAlarmEvents, 0))
                );

                // Distinct relies on CacheId equality to drop repeated ids coming from the same
                // root asset.
                result = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(result));
            }

            return result;
        }
    }
}
