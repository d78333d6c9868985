/*
 * Drives a time-windowed export of channel data for a set of root locations, with subclasses
 * choosing which ids to export and how to write them. Export checks cancellation, asks the
 * subclass for range ids and single-value ids, hands both to ExportInner with a callback that
 * turns counts into percentages, then flushes the shared buffer writer. GetSampleCount and Get use
 * the same id split and the "From" time source window to estimate or fetch values from the first
 * active data source. Helpers build cache ids, split a time window into fixed-hour steps and
 * gather distinct server names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Helpers;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.Core.TranslationHelpers;

namespace Normevex.Client.CMS.DataExporters
{
    /// <summary>
    /// Owns the reponsibility for data capture/calc processing
    /// </summary>
    public class BaseDataExporter : IDataExporter
    {
        protected readonly IProvider Provider;
        protected readonly IProviderEvents ProviderEvents;
        protected readonly IList<IBufferedDataRetrieval> DataSources;
        protected readonly IBufferService BufferService;
        protected readonly IBufferedDataWriter Writer;
        protected readonly IDataTranslationHelper DataTranslator;
        
        
        /// <summary>
        /// Maximum number of hours covered by each export iteration.
        /// </summary>
        public int MaxHoursToExportAtOneTime { get; set; }
        
        /// <summary>
        /// Because it is very costly and fragile to retrieve a large number of IDs in one data retrieval, we are setting, by default, a
        /// maximum number of IDs to gather at a time.
        /// </summary>
        public int MaxIdsToQuery { get; set; }

        /// <summary>
        /// Any of the five dependencies may be null; a subclass passing nulls gets an empty data
        /// source list and skips the buffer flush in Export.
        /// </summary>
        public BaseDataExporter(IProvider provider, IProviderEvents providerEvents, IEnumerable<IBufferedDataRetrieval> dataSources, IBufferService bufferService,
            IBufferedDataWriter bufferWriter)
        {
            Provider = provider;
            ProviderEvents = providerEvents;
            // Null entries are dropped so the IsActive lookups never hit a null source.
            DataSources = dataSources != null ? dataSources.Where(ds => ds != null).ToList() : new List<IBufferedDataRetrieval>();
            BufferService = bufferService;
            Writer = bufferWriter;
            DataTranslator = new DataTranslationHelper();

            MaxHoursToExportAtOneTime = 2;
            MaxIdsToQuery = 50;
        }

        /// <summary>
        /// Range ids are counted by the active data source over the "From" window; each single id
        /// adds one sample per entry in timeList, so 3 single ids and 4 times add 12.
        /// </summary>
        public virtual int GetSampleCount(CrashFileTypes fileType, IList<Location> idRootList, IList<DateTime> timeList, ExportType exportType, 
                                          IList<ITimeService> timeSourceList)
        {
            var sampleCount = 0;

            var rangeIds = GetExportIds(idRootList, exportType, true);
            var singleIds = GetExportIds(idRootList, exportType, false);

            var activeDataSource = DataSources.FirstOrDefault(ds => ds.IsActive());
            if (activeDataSource != null)
            {
                // First throws InvalidOperationException when no time source has the From id,
                // unlike the FirstOrDefault check in GetIterationTimes.
                var timeSource = timeSourceList.First(ts => ts.TimeSourceId == TimeSources.From);
                var times = timeSource.GetTime(CacheId.Empty);
                rangeIds.Each(id => { sampleCount += activeDataSource.GetValueCount(fileType, id, times.Item2.Start.ToUniversalTime(), times.Item2.End.ToUniversalTime()); });
            }

            sampleCount += singleIds.Count * timeList.Count;

            return sampleCount;
        }


        /// <summary>
        /// Range and single ids are fetched together in one call over the From window, with no
        /// point limit and a fresh cancellation source that is never cancelled.
        /// </summary>
        public virtual IList<TimeSeriesData> Get(CrashFileTypes fileType, IList<Location> idRootList, ExportType exportType, IList<ITimeService> timeSourceList)
        {
            IList<TimeSeriesData> tsdList = new List<TimeSeriesData>();

            // ReSharper disable once UseCollectionInitializer (its much harder to read this way)
            var ids = new List<CacheId>();
            ids.Append(GetExportIds(idRootList, exportType, true));
            ids.Append(GetExportIds(idRootList, exportType, false));

            var activeDataSource = DataSources.FirstOrDefault(ds => ds.IsActive());

            if (activeDataSource != null)
            {
                var timeSource = timeSourceList.First(ts => ts.TimeSourceId == TimeSources.From);
                var times = timeSource.GetTime(CacheId.Empty);
                foreach (var tsd in activeDataSource.GetValues(fileType, ids, times.Item2.Start.ToUniversalTime(), times.Item2.End.ToUniversalTime(),
                                                                       int.MaxValue, DataRetrievalAlgorithm.StartEndMinMax, new CancellationTokenSource()))
                {
                    tsdList.Add(tsd);
                }
            }

            return tsdList;
        }

        /// <summary>
        /// A null or already cancelled token skips all work and still returns true.
        /// </summary>
        public virtual bool Export(IList<Location> idRootList, ExportType exportType, IList<DateTime> timeList, IList<ITimeService> timeSourceList, 
                                   Action<float, string> progress, CancellationTokenSource cancellationToken)
        {
            var result = true;

            if ((cancellationToken != null) && !cancellationToken.IsCancellationRequested)
            {
                var rangeIds = GetExportIds(idRootList, exportType, true);
                var singleIds = GetExportIds(idRootList, exportType, false);

                var exportCounter = 0;
                var percentUom = "Percent".TranslateGeneratedString(true);
                // The callback adds each reported count to a running total and reports total over
                // expected; with 30 done of 120 expected it reports 0.25 and "25" plus the
                // translated percent unit, and the text is held at 100 once the total passes
                // expected.
                result &= ExportInner(rangeIds, singleIds, timeList, timeSourceList,
                                      (num, expected) =>
                                          {
                                              exportCounter += num;
                                              if (expected > 0)
                                              {
                                                  var percentage = (float)exportCounter / (float)expected;
                                                  progress?.Invoke(percentage, $@"{(percentage > 1 ? 100 : (int)(percentage * 100))}{percentUom}");
                                              }
                                          },
                                      cancellationToken);

                // Sent after ExportInner finishes, even when it returned false or was cancelled.
                progress?.Invoke(100, Setpoint.Core.Strings.CompressingData);

                if (BufferService != null)
                {
                    if (!BufferService.Flush(new List<IBufferedDataWriter> { Writer }))
                    {
                        Log.AtError("BufferService did not completely flush successfully.");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The base returns no ids; subclasses decide which ids are exported as ranges and which as
        /// single values.
        /// </summary>
        protected virtual IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            return new List<CacheId>();
        }

        /// <summary>
        /// The base does nothing and returns false, which makes Export return false unless a
        /// subclass overrides this.
        /// </summary>
        protected virtual bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList,
                                           IList<ITimeService> timeSourceList, Action<int, int> progress, CancellationTokenSource cancellationToken)
        {
            return false;
        }

        /// <summary>
        /// Builds a cache id with an empty asset path and an empty engineering unit.
        /// </summary>
        protected CacheId GetCacheId(Guid id, Guid associatedId, string attribute,
            Guid dataReferenceType, int dataTimeSource)
        {
            return new CacheId(id:id, associatedId:associatedId, attribute:attribute, assetPath: string.Empty, dataReferenceType:dataReferenceType, dataTimeSource:dataTimeSource, engineeringUnit: "");
        }

        /// <summary>
        /// Returns an empty list when no From time source exists; otherwise start, fixed steps of
        /// MaxHoursToExportAtOneTime hours after it, and end.
        /// </summary>
        protected IList<DateTime> GetIterationTimes(IList<ITimeService> timeSourceList)
        {
            IList<DateTime> timeList = new List<DateTime>();

            var timeSource = timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.From);

            if (timeSource == null)
            {
                return timeList;
            }

            var theseTimes = timeSource.GetTime(CacheId.Empty);
            var start = theseTimes.Item2.Start.ToUniversalTime();
            var end = theseTimes.Item2.End.ToUniversalTime();
            var totalDuration = end - start;
            // The +1 makes a five-hour window with the default 2 give 2 + 1 = 3 steps.
            var maxHours = (int)(totalDuration.TotalHours / MaxHoursToExportAtOneTime) + 1;

            // For a short amount of time, query one log time
            if (maxHours == 0)
            {
                timeList.Add(start);
            }

            maxHours.Times(i => timeList.Add(start.AddHours(i * MaxHoursToExportAtOneTime)));
            timeList.Add(end);

            return timeList;
        }

        /// <summary>
        /// Reads the "PI Server Name" attribute of each system element at server time; a CMS file
        /// database without that attribute is named "CMSFile:" plus its element name, and any other
        /// element without it is skipped.
        /// </summary>
        protected IList<string> GetServerNames()
        {
            var tmpList = new List<string>();
            var servers = Provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.System);
            foreach (var serverTemp in servers)
            {
                var tmp = Provider.GetAttributeValue(serverTemp.AssetId, "PI Server Name",
                                                    Provider.GetServerTime());
                if (tmp != null)
                {
                    tmpList.Add(tmp.ToString());
                }
                else if (serverTemp.DBType == DatabaseType.CmsFile)
                {
                    tmpList.Add("CMSFile:" + serverTemp.Name);
                }
            }
            // Several system elements can point at the same server, so repeats are removed.
            return tmpList.Distinct().ToList();
        }
    }
}
