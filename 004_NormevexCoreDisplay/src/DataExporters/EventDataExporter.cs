/*
 * Pulls recorded event data for the selected roots from the first active data source, over the
 * current range of the ProductionTime source. The points of each result are translated into events
 * and buffered as records. GetExportIds supplies one alarm-event cache id per root, and
 * ExportInner fetches all of them in a single retrieval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataExporters
{
    /// <summary>
    /// Exports recorded event data for the selected assets into the buffer service.
    /// </summary>
    public class EventDataExporter : BaseDataExporter
    {
        public EventDataExporter(IProvider provider,
                                 IEnumerable<IBufferedDataRetrieval> dataSources,
                                 IBufferService bufferService,
                                 IBufferedDataWriter bufferWriter)
            : base(provider, null, dataSources, bufferService, bufferWriter)
        {
        }

        protected override bool ExportInner(IList<CacheId> idRangeList,
                                            IList<CacheId> idSingleList,
                                            IList<DateTime> timeList,
                                            IList<ITimeService> timeSourceList,
                                            Action<Int32, Int32> progress,
                                            CancellationTokenSource cancellationToken)
        {
            // A cancelled export fails before any retrieval is made, while an empty id list counts
            // as success.
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            if (!idRangeList.Any())
            {
                return true;
            }
            Log.AtDebug(String.Format("Exporter::Exporting event data for {0} assets.", idRangeList.Count()));
            // Find the first active data retrieval source.
            var dataSource = DataSources.FirstOrDefault(ds => ds.IsActive());
            if (dataSource.IsNotNull())
            {
                // First throws when the list holds no ProductionTime source.
                var timeSource = timeSourceList.First(ts => ts.TimeSourceId == TimeSources.ProductionTime);
                // Item2 holds the range, and its ends are converted to UTC. The caller's token is
                // passed into this retrieval, unlike in the CSV exporter.
                var timeData = timeSource.GetTime(CacheId.Empty);
                // Get the data from the data source
                var results = dataSource.GetValues(CrashFileTypes.Event,
                                                   idRangeList,
                                                   timeData.Item2.Start.ToUniversalTime(),
                                                   timeData.Item2.End.ToUniversalTime(),
                                                   Int32.MaxValue,
                                                   DataRetrievalAlgorithm.Recorded,
                                                   cancellationToken);

                var retrievals = 0;
                // Each result is converted to UTC before translation and buffered on its own, so
                // records reach the buffer service one asset result at a time.
                foreach (var result in results)
               {
                    result.ToUtc();
                    ++retrievals;
                   var events = DataTranslator.NormevexValuesToMpsEvents(result.Points);
                   var eventsAsRecords = events.ToList().ConvertAll<Record>(rd => rd);
                   BufferService.BufferData(eventsAsRecords);
                }
            }
            // Progress is reported once as complete, even when no data source was active. progress
            // is called without a null check, so it must be non-null.
            progress(1, 1);
            return true;
        }

        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, Boolean isRange)
        {
            // This exporter only handles Event data
            IList<CacheId> result = new List<CacheId>();
            if (exportType != ExportType.EventData || !isRange)
            {
                return result;
            }
            // Adds one HasManyAlarmEvents id per root. Distinct then drops duplicates as CacheId
            // equality defines them, such as a root selected twice.
            rootList.Each(root => result.Add(GetCacheId(root.AssetId, Guid.Empty, String.Empty, DataReference.HasManyAlarmEvents, 0)));
            result = result.Distinct().ToList();
            return result;
        }
    }
}
