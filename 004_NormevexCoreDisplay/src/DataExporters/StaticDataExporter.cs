/*
 * Exports interpolated FastTrend values for measurements and attributes by moving a temporary time
 * service through a sequence of times and buffering one record per returned series.
 * ExportStaticDataInner sorts the requested timestamps into those before and after the iteration
 * window. Single-value IDs are read at each of those points, range IDs are read over each pair of
 * adjacent iteration times, and a final flush pushes out everything still buffered. ExportInternal
 * fetches the data in batches from the first active data source. GetExportIds walks the roots to
 * collect measurement, crash-file and attribute IDs, and it adds crash-file Interestingness IDs
 * only for range exports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Client.Helpers;

namespace Normevex.CoreDisplay.DataExporters
{
    public class StaticDataExporter : BaseDataExporter
    {
        public StaticDataExporter(IProvider provider, IProviderEvents providerEvents, IEnumerable<IBufferedDataRetrieval> dataSources, IBufferService bufferService, IBufferedDataWriter bufferWriter)
            : base(provider, providerEvents, dataSources, bufferService, bufferWriter) { }

        /// <summary>
        /// Passes false for single grouping; the group exporter passes true through the same path.
        /// </summary>
        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, CancellationTokenSource cancellationToken)
        {
            return this.ExportStaticDataInner(idRangeList, idSingleList, timeList, timeSourceList, progress, cancellationToken, false);
        }

        protected bool ExportStaticDataInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, CancellationTokenSource cancellationToken, bool isSingleGrouping)
        {
            // With no range IDs nothing is exported, the single values included, and nothing is
            // flushed, yet the call still reports success.
            if (idRangeList.Count <= 0)
            {
                return true;
            }
            var success = true;

            // The code reads the first and last entries directly, so it relies on at least one
            // iteration time being present.
            var iterationTimes = GetIterationTimes(timeSourceList);
            // Example: iteration times run from 10:00:00 to 10:05:00 and timeList is {09:00,
            // 09:59:59.5, 10:02, 11:00}. The prior list becomes {09:00, 09:59:59} and the post
            // list {10:05:01, 11:00}. 09:59:59.5 lands in neither list, and 10:02 is covered only
            // by the range pass.
            IList<DateTime> priorTimestamps =
                timeList.Where(t => t < iterationTimes[0].AddSeconds(-1)).ToList().Append(iterationTimes[0].AddSeconds(-1));
            var postTimestamps = timeList.Where(t => t > iterationTimes[iterationTimes.Count - 1].AddSeconds(1)).ToList();
            postTimestamps.Insert(0, iterationTimes[iterationTimes.Count - 1].AddSeconds(1));

            // The progress total adds up all three lists, and each step reports one unit. The
            // range pass takes one step fewer than it has iteration times.
            success &= ExportSingleValues(idSingleList, priorTimestamps,
                () => progress(1, priorTimestamps.Count + iterationTimes.Count + postTimestamps.Count), cancellationToken, isSingleGrouping);

            // The stages run in order: prior singles, then ranges, then post singles. Success is
            // combined with &=, so a failed stage marks the export failed while later stages still
            // run.
            success &= ExportRangeValues(idRangeList,
                () => progress(1, priorTimestamps.Count + iterationTimes.Count + postTimestamps.Count),
                cancellationToken, iterationTimes, isSingleGrouping);

            success &= ExportSingleValues(idSingleList, postTimestamps,
                () => progress(1, priorTimestamps.Count + iterationTimes.Count + postTimestamps.Count),
                cancellationToken, isSingleGrouping);

            // Flushing up to DateTime.MaxValue pushes out whatever the earlier per-step flushes
            // left buffered; a failure is logged and marks the export as failed.
            if (!BufferService.Flush(DateTime.MaxValue, new List<IBufferedDataWriter> { Writer }))
            {
                Log.AtError("StaticDataExporter:: did not completely flush successfully.");
                success = false;
            }

            return success;
        }

        protected bool ExportRangeValues(IList<CacheId> idRangeList, Action progressCounter, CancellationTokenSource cancellationToken,
                                            IList<DateTime> iterationTimes, bool isSingleGrouping)
        {
            var success = true;
            // A new temporary time service is created for each call and disposed at the end of the
            // using block.
            using (var tempTimeService = new TimeAndModeService(TimeSources.Default, Provider, ProviderEvents, null, null, null, "TempTimeService", null))
            {
                // n iteration times give n-1 windows, from each time to the next. A single
                // iteration time produces no range export.
                for (var i = 0; i < iterationTimes.Count - 1; i++)
                {
                    // Cancellation is checked only between windows. Records buffered before it
                    // remain and are flushed by the final flush in ExportStaticDataInner.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        success = false;
                        break;
                    }

                    //Update the tempTimeService with the new time
                    tempTimeService.SetTimeAndMode(iterationTimes[i], Range<DateTime>.Create(iterationTimes[i], iterationTimes[i+1]), TimeSeriesMode.Historical);

                    //Query the db to get a list of range values
                    success &= ExportInternal
                    (idRangeList, new List<ITimeService>() { tempTimeService }, DataRetrievalAlgorithm.Interpolation, isSingleGrouping);

                    // Flushing after every window limits how much stays buffered. A failed flush
                    // is logged but does not change the returned success.
                    if (!BufferService.Flush(new List<IBufferedDataWriter> { Writer }))
                    {
                        Log.AtError("StaticDataExporter did not completely flush successfully.");
                    }

                    progressCounter();
                }
            }

            return success;
        }

        protected bool ExportSingleValues(IList<CacheId> idSingleList, IList<DateTime> timeList, Action progressCounter, 
            CancellationTokenSource cancellationToken, bool isSingleGrouping)
        {
            var success = true;

            using (var tempTimeService = new TimeAndModeService(TimeSources.Default, Provider, ProviderEvents, null, null, null, "TempTimeService", null))
            {
                // Each timestamp is given a zero-width range, which sends ExportInternal down its
                // single-point GetValue branch.
                foreach (var time in timeList)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        success = false;
                        break;
                    }

                    //Update the tempTimeService with the new time
                    tempTimeService.SetTimeAndMode(time, Range<DateTime>.Create(time, time), TimeSeriesMode.Historical);

                    //Query the db to get a list of single values
                    success &= ExportInternal(idSingleList, new List<ITimeService> { tempTimeService }, 
                        DataRetrievalAlgorithm.Interpolation, isSingleGrouping);

                    progressCounter();
                }

                // A single flush runs after all timestamps. Its failure is logged only.
                if (!BufferService.Flush(new List<IBufferedDataWriter> { Writer }))
                {
                    Log.AtError("StaticDataExporter::ExportSingleValues did not completely flush successfully.");
                }
            }

            return success;
        }

        protected bool ExportInternal(
            IList<CacheId> cacheIdList,
            IList<ITimeService> timeSourceList, 
            DataRetrievalAlgorithm algorithm, 
            bool isSingleGrouping)
        {
            Log.AtDebug(string.Format("FastTrendData::Exporting {0} measurements", cacheIdList.Count));

            // With no active data source the batch is skipped and reported as successful with
            // nothing buffered.
            var ds = DataSources.FirstOrDefault(source => source.IsActive());
            if (ds.IsNull())
            {
                return true;
            }
            var success = true;

            // First throws when no Default time source is present. That call sits outside the try
            // block, so the exception reaches the caller.
            var tsDefault = timeSourceList.First(ts => ts.TimeSourceId == TimeSources.Default);
            var tupDefault = tsDefault.GetTime(CacheId.Empty);

            var maxIdsToQuery = MaxIdsToQuery;
            // IDs are queried in batches of MaxIdsToQuery, which must be positive. Example: with
            // 250 IDs and a maximum of 100, the batches are 0–99, 100–199 and 200–249.
            for (var i = 0; i < cacheIdList.Count; i += maxIdsToQuery)
            {
                var subsetCachdIdList = cacheIdList.Skip(i).Take(maxIdsToQuery).ToList();
                // A failing batch is logged and marks the result false, but the remaining batches
                // are still queried.
                try
                {
                    IList<TimeSeriesData> trendData;
                    if (tupDefault.Item2.Start == tupDefault.Item2.End)
                    {
                        trendData = ds.GetValue(CrashFileTypes.FastTrend, subsetCachdIdList, tupDefault.Item2.Start.ToUniversalTime());
                    }
                    else
                    {
                        // The retrieval gets its own new token source, so the export's
                        // cancellation token does not interrupt a query already in progress.
                        trendData = ds.GetValues(CrashFileTypes.FastTrend, subsetCachdIdList,
                        tupDefault.Item2.Start.ToUniversalTime(), tupDefault.Item2.End.ToUniversalTime(),
                        Int32.MaxValue, algorithm, new CancellationTokenSource());
                    }
                    //AF_GetValues can return different TimeSeriesData types that have different indices to assets
                    //TimeSeriesDataExporter assumes a SetpointTimeSeriesData object type, so 
                    //we have to convert them to FastTrendData to index the assets properly.
                    foreach (var tsd in trendData)
                    {
                        // Null series and series without points are skipped. The rest are
                        // converted to UTC before they are rewrapped.
                        if (tsd.IsNotNull() && tsd.Points.IsNotNull())
                        {
                            tsd.ToUtc();
                            var fastTrendDataRecord = FastTrendData.Create(FastTrendData.GetAssetId(tsd), tsd.Points);
                            var recordList = new List<Record>() { fastTrendDataRecord };
                            // Each record is buffered on its own, and the grouping flag is passed
                            // through to the buffer service.
                            BufferService.BufferData(recordList, false, isSingleGrouping);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed in static data export");
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Collects the Boolean and numeric attributes that currently have a value, for
        /// this node and all its descendants, but only for asset types the property map does not
        /// map.
        /// </summary>
        private IList<AssetAttribute> GetAttributes(Location assetNode)
        {
            IList<AssetAttribute> attributes = new List<AssetAttribute>();

            // Without a property map, or when the asset type is mapped, this node adds no
            // attributes, but its children are still visited.
            var xmlMap = this.Provider.GetPropertyMap();
            if (xmlMap.IsNotNull() && !xmlMap.IsAssetTypeMapped(assetNode.AssetType))
            {
                var nodeList = Provider.GetAttributes(assetNode.AssetId);
                if (nodeList.IsNotNull())
                {
                    foreach (var property in nodeList)
                    {
                        if (property.DataType == DataType.Bool || property.IsNumeric)
                        {
                            // Each value is checked at the current server time, and only
                            // attributes with a non-null value are kept.
                            var ts = Provider.GetServerTime();
                            var val = Provider.GetAttributeValue(assetNode.AssetId, property.Key, ts);
                            if (val.IsNotNull())
                            {
                                attributes.Add(property);
                            }
                        }
                    }
                }
            }
            // The method recurses into every child, so its depth follows the depth of the asset
            // tree.
            var childNodeList = Provider.GetChildren(assetNode);
            if (childNodeList.IsNotNull())
            {
                foreach (var child in childNodeList)
                {
                    attributes.Append(GetAttributes(child));
                }
            }
            return attributes;
        }

        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            IList<CacheId> result = new List<CacheId>();

            // Any export type other than StaticData gets an empty ID list.
            if (exportType != ExportType.StaticData)
            {
                return result;
            }

            IList<AssetAttribute> attributes = new List<AssetAttribute>();
            foreach (var root in rootList)
            {
                attributes.Append(GetAttributes(root));
            }
            
            var waveformIds = new List<Guid<IAsset>>();
            var measurementIds = new List<Guid<IAsset>>();

            // GetGuids is called once per root. When roots overlap, the duplicates are removed
            // just below.
            rootList.Each(root =>
            {
                //Get the GUIDs of all the meas and wf elements
                measurementIds.Append(Provider.GetGuids(root.AssetId, NormevexAFElementType.Measurement));
                waveformIds.Append(Provider.GetGuids(root.AssetId, NormevexAFElementType.CrashFile));
            });

            waveformIds = waveformIds.Distinct().ToList();
            measurementIds = measurementIds.Distinct().ToList();

            // Range exports add crash-file Interestingness IDs; single-value exports contain only
            // measurement and attribute IDs.
            if (isRange)
            {
                measurementIds.Each(meas => result.Add(GetCacheId(meas, Guid.Empty, string.Empty, DataReference.HasManyValues)));

                //Add interestingness data to the export
                waveformIds.Each(wf => result.Add(GetCacheId(wf, Guid.Empty, "Interestingness", DataReference.HasManyValues)));

                attributes.Each(att =>
                {
                    var guid = att.Id;
                    // An attribute's cache ID is keyed by its parent asset and attribute key, with
                    // the attribute's own ID kept in AssociatedId.
                    var cacheId = GetCacheId(att.ParentId, Guid.Empty, att.Key, DataReference.HasManyValues);
                    cacheId.AssociatedId = guid;
                    result.Add(cacheId);
                });
            }
            else
            {
                measurementIds.Each(meas => result.Add(GetCacheId(meas, Guid.Empty, string.Empty, DataReference.HasValue)));

                attributes.Each(att =>
                {
                    var guid = att.Id;
                    var cacheId = GetCacheId(att.ParentId, Guid.Empty, att.Key, DataReference.HasValue);
                    cacheId.AssociatedId = guid;
                    result.Add(cacheId);
                });
            }

            return result;
        }
    }
}
