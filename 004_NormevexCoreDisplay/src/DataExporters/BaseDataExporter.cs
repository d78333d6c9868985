/*
 * Drives data exports. Ids come from the overridable GetExportIds, split into range ids and trend
 * ids, and data comes from the first active data source. Export hands both id lists to
 * ExportInner, turns the counts it reports into percent progress, and then flushes the buffer
 * service into the writer. GetSampleCount and Get reuse the same id split and the absolute time
 * window, converted to UTC. Helpers build cache ids, split the window into fixed-hour timestamps
 * and collect server names.
 */
using Normevex.Core;
using Normevex.Core.Interfaces;
using Normevex.Core.Repository;

namespace Normevex.CoreDisplay.DataExporters
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Core.Client.Helpers;
    using Core.DataTranslator;
    using Core.Domain;
    using Core.Domain.CMS;
    using Core.Extensions;
    using Core.Model;
    using Core.Service;
    using Interfaces;

    public class BaseDataExporter : IDataExporter
    {
        protected IDataTranslationHelper DataTranslator;
        protected IList<IBufferedDataRetrieval> DataSources;
        protected IBufferService BufferService;
        protected IBufferedDataWriter Writer;
        protected IProvider Provider;
        protected IProviderEvents ProviderEvents;
        /// <summary>
        /// Step size in hours for GetIterationTimes; defaults to 2.
        /// </summary>
        public int MaxHoursToExportAtOneTime { get; set; }
        
        // Limits the number of ids requested from the data source in a single query.
        public int MaxIdsToQuery { get; set; }

        public BaseDataExporter(
            IProvider provider,
            IProviderEvents providerEvents,
            IEnumerable<IBufferedDataRetrieval> dataSources, 
            IBufferService bufferService,
            IBufferedDataWriter bufferWriter)
        {
            this.Provider = provider;
            this.ProviderEvents = providerEvents;
            // Null entries are dropped so later IsActive calls never run on a null source.
            this.DataSources = 
                (dataSources == null) ?
                new List<IBufferedDataRetrieval>() :
                dataSources.Where(ds => ds.IsNotNull()).ToList();
            this.BufferService = bufferService;
            this.Writer = bufferWriter;
            this.DataTranslator = new Core.DataTranslator.DataTranslationHelper();
            MaxHoursToExportAtOneTime = 2;
            MaxIdsToQuery = 50;
        }

        /// <summary>
        /// Sums the active source's value counts for each range id over the UTC window, then adds
        /// trend ids times timestamps. Example: range counts 100 and 50, 3 trend ids and 4 times
        /// give 150 + 12 = 162.
        /// </summary>
        public virtual int GetSampleCount(CrashFileTypes fileType, IList<Location> idRootList, IList<DateTime> timeList, ExportType exportType, IList<ITimeService> timeSourceList)
        {
            int result = 0;

            var idAssocList = this.GetExportIds(idRootList, exportType, true);
            var idTrendList = this.GetExportIds(idRootList, exportType, false);

            // Calculate range count.
            var activeDataSource = this.DataSources.FirstOrDefault(ds => ds.IsActive());
            if (activeDataSource.IsNotNull())
            {
                // First throws InvalidOperationException when no Absolute time source exists,
                // unlike the FirstOrDefault check in GetIterationTimes.
                var startEndTime = timeSourceList.First(ts => ts.TimeSourceId == TimeSources.Absolute).GetTime(CacheId.Empty);
                idAssocList.Each(id => result += activeDataSource.GetValueCount(fileType, id, startEndTime.Item2.Start.ToUniversalTime(), startEndTime.Item2.End.ToUniversalTime()));
            }

            // Calculate regular count.
            result += idTrendList.Count * timeList.Count;
            return result;
        }

        /// <summary>
        /// Queries range and trend ids together in one Recorded request over the UTC window with no
        /// value limit; without an active source the result is an empty list.
        /// </summary>
        public virtual IList<TimeSeriesData> Get(CrashFileTypes fileType, IList<Location> idRootList, ExportType exportType, IList<ITimeService> timeSourceList)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();

            var idList = new List<CacheId>();
            idList.Append(this.GetExportIds(idRootList, exportType, true));
            idList.Append(this.GetExportIds(idRootList, exportType, false));

            var source = this.DataSources.FirstOrDefault(ds => ds.IsActive());
            if (source.IsNotNull())
            {
                var startEndTime =
                    timeSourceList.First(ts => ts.TimeSourceId == TimeSources.Absolute).GetTime(CacheId.Empty);
                // The request gets its own new token, so callers have no way to cancel it.
                foreach (var record in source.GetValues(
                    fileType,
                    idList,
                    startEndTime.Item2.Start.ToUniversalTime(),
                    startEndTime.Item2.End.ToUniversalTime(),
                    int.MaxValue,
                    DataRetrievalAlgorithm.Recorded,
                    new CancellationTokenSource()))
                {
                    result.Add(record);
                }
            }

            return result;
        }
        
        /// <summary>
        /// A null or already cancelled token skips all work and returns true.
        /// </summary>
        public virtual bool Export(IList<Location> idRootList, ExportType exportType, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<float, string> progress, CancellationTokenSource cancellationToken)
        {
            var result = true;

            if (cancellationToken.IsNotNull() && !cancellationToken.IsCancellationRequested)
            {
                var idAssocList = this.GetExportIds(idRootList, exportType, true);
                var idTrendList = this.GetExportIds(idRootList, exportType, false);

                // Captured by the callback and added to on each call, so progress is cumulative.
                // Example: reports of 30 and then 45 against 150 expected give 0.2 and then 0.5,
                // shown as "20" and "50" plus the translated unit.
                int exportCounter = 0;
                var percentUom = "Percent".TranslateGeneratedString();
                result &= this.ExportInner(
                    idAssocList,
                    idTrendList,
                    timeList,
                    timeSourceList,
                    (done, expected) =>
                    {
                        exportCounter += done;
                        if (expected > 0)
                        {
                            // The float cast avoids integer division; the text is capped at 100
                            // when the count overshoots, but the fraction passed on is not.
                            var percentDone = (float)exportCounter / expected;
                            if (progress.IsNotNull())
                                progress.Invoke(percentDone, string.Format("{0}{1}", (percentDone > 1) ? 100 : (int)(percentDone * 100), percentUom));
                        }
                    },
                    cancellationToken);

                // Signals the compression phase after ExportInner returns, whatever its result.
                if (progress.IsNotNull())
                    progress(100, "CompressingData".Translate());

                // A flush failure is only logged and does not change the returned result.
                if (this.BufferService.IsNotNull())
                {
                    if (!this.BufferService.Flush(new List<IBufferedDataWriter>()
                                                  {
                                                      this.Writer
                                                  }))
                    {
                        Log.AtError("BufferService did not completely flush successfully.");
                    }
                }
            }

            return result;
        }
        
        protected virtual IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            return new List<CacheId>();
        }

        /// <summary>
        /// Returning false by default makes Export on a plain base instance report failure.
        /// </summary>
        protected virtual bool ExportInner(
            IList<CacheId> idRangeList,
            IList<CacheId> idSingleList,
            IList<DateTime> timeList,
            IList<ITimeService> timeSourceList,
            Action<int, int> progress,
            CancellationTokenSource cancellationToken)
        {
            return false;
        }
        
        protected CacheId GetCacheId(Guid id, Guid associatedId, string attribute, Guid dataReferenceType, int dataTimeSource = 0)
        {
            return new CacheId(
                id, 
                associatedId,
                attribute,
                string.Empty,
                dataReferenceType,
                dataTimeSource);
        }

        /// <summary>
        /// Returns start, then every step of MaxHoursToExportAtOneTime hours after it, then end.
        /// Example: a 5-hour window gives (int)2.5 + 1 = 3 steps (+0h, +2h, +4h) plus the end at
        /// +5h. A 4-hour window gives +0h, +2h, +4h and then the end again at +4h, a duplicate.
        /// </summary>
        protected IList<DateTime> GetIterationTimes(IList<ITimeService> timeSourceList)
        {
            IList<DateTime> result = new List<DateTime>();

            var startEndTime =
                timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.Absolute);
            if (startEndTime.IsNull())
                return result;

            var times = startEndTime.GetTime(CacheId.Empty);
            var startTime = times.Item2.Start.ToUniversalTime();
            var endTime = times.Item2.End.ToUniversalTime();
            
            // Calculate the max timestamps that should be checked
            // for data to export.
            var diffTime = endTime - startTime;
            var iterationMax = (int) (diffTime.TotalHours/MaxHoursToExportAtOneTime) + 1;
            
            // Reached only when the end lies before the start so that the quotient truncates to
            // -1, e.g. 2 to just under 4 hours earlier with the default step; the result is then
            // the start and the end.
            if (iterationMax == 0)
            {
                result.Add(startTime);
            }

            iterationMax.Times(i => result.Add(startTime.AddHours(i * this.MaxHoursToExportAtOneTime)));
            result.Add(endTime);
            return result;
        }

        /// <summary>
        /// For each PI server element it reads the "PI Server Name" attribute at the current server
        /// time. A CMSFILE server without that value falls back to "CMSFile:" plus its element
        /// name, and other servers without it are skipped. Duplicates are removed.
        /// </summary>
        protected virtual IList<string> GetServerNames()
        {
            var result = new List<string>();
            var servers = Provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.PIServer);
            foreach (var server in servers)
            {
                var name = Provider.GetAttributeValue(server.AssetId, "PI Server Name", Provider.GetServerTime(), null);
                if (name.IsNotNull())
                    result.Add(name.ToString());
                else if (server.DBType == DatabaseType.CMSFILE)
                    result.Add("CMSFile:" + server.Name);
            }

            return result.Distinct().ToList();
        }
    }
}
