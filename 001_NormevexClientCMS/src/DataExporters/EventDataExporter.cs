/*
 * Exports alarm-event data for a timeline range export. GetExportIds yields one cache id per root
 * asset, tagged with DataReference.HasManyAlarmEvents, and only for a Timeline range export.
 * ExportInner then reads events for those ids from the first active data source over the Range
 * time window, turns each series' points into records and hands them to the shared BufferService.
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
using Normevex.Core.TimeSeries;

namespace Normevex.Client.CMS.DataExporters
{
    public class EventDataExporter : BaseDataExporter
    {
        
        public EventDataExporter(IProvider provider, IEnumerable<IBufferedDataRetrieval> dataSources, IBufferService bufferService, 
            IBufferedDataWriter bufferWriter)
            : base(provider, null, dataSources, bufferService, bufferWriter)
        {
            
        }

        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList,
            IList<ITimeService> timeSourceList, Action<int, int> progress, System.Threading.CancellationTokenSource cancellationToken)
        {

            if (cancellationToken.IsCancellationRequested) { return false; }
            // An empty id list counts as success with nothing exported, and no progress is
            // reported in that case.
            if (!idRangeList.Any())
                return true;
            
            Log.AtDebug("Exporter::Exporting event data for {0} assets.".Fill(idRangeList.Count()));
            // If no source is active, nothing is buffered, but progress still completes and the
            // call returns true.
            var dataSource = DataSources.FirstOrDefault(ds => ds.IsActive());
            if (dataSource != null)
            {
                // First throws when no time service has the Range id, so a Range source must be
                // supplied; the window in Item2 is converted to UTC for the query.
                var timeService = timeSourceList.First(ts => ts.TimeSourceId == TimeSources.Range);
                var timeData = timeService.GetTime(CacheId.Empty);
                // Passing int.MaxValue as the extraction limit means the query is not capped by a
                // point count.
                var data = dataSource.GetValues(DataTranslator.CrashFileTypes.Events, idRangeList, timeData.Item2.Start.ToUniversalTime(),
                    timeData.Item2.End.ToUniversalTime(), dataPointsExtractionLimit: int.MaxValue,
                    dataRetrievalAlgorithm: DataRetrievalAlgorithm.Interpolation, cancellationToken: cancellationToken);
                var progressStep = 0;
                var totalEventRecords = data.Sum(tsd => tsd.Points.Count);
                
                Log.AtInfo("Exporting Event Data: " + totalEventRecords);
                foreach (var tsd in data)
                {
                    // Each series is converted to UTC before its points are translated into event
                    // records, and records are buffered once per series rather than once at the
                    // end.
                    tsd.ToUtc();
                    
                    progressStep++;
                    var allEvents = DataTranslator.NormevexValuesToMpsEvents(tsd.Points);

                    var instanceEvents = allEvents.ToList().ConvertAll(rd => (Record)rd);
                    BufferService.BufferData(instanceEvents, true);
                }
            }
            
            // Reported as one finished step, however many series were written.
            progress(1, 1);
            return true;
        }
        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            // Starts empty so that non-range or non-timeline exports return no ids.
            IList<CacheId> result = new List<CacheId>();
            
            //we only care about ranges for event data
            if (exportType != ExportType.Timeline || !isRange)
                return result;

            // Each root gets one id carrying an empty Guid and string and a zero last argument;
            // Distinct then drops repeated ids when roots share an asset.
            rootList.Each(root => 
                result.Add(GetCacheId(root.AssetId, Guid.Empty, String.Empty, DataReference.HasManyAlarmEvents,0)));
            result = result.Distinct().ToList();
                
            return result;
        }
        
    }
}
