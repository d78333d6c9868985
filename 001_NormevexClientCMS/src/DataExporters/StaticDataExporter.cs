/*
 * Exports static measurement data around an event window to the buffered writer. GetExportIds
 * builds the cache ids: range ids for channels, measurements and exportable attributes, and single
 * ids for channels and attributes. ExportStaticDataInner exports single values at timestamps
 * before the window, then batched range values for each interval between iteration times, then
 * single values after the window, and ends with a flush. Each step sets a temporary user time
 * service and calls ExportInternal, which reads from the first active data source in id batches
 * and hands each series to the shared BufferService. Failures are gathered into one boolean result
 * rather than stopping the export.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Hubs;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using System;
using System.Collections.Generic;
using Normevex.Core.Extensions;
using System.Linq;
using Normevex.Core.Domain.CMS;
using Normevex.Core.DataTranslator;

namespace Normevex.Client.CMS.DataExporters
{
	public class StaticDataExporter : BaseDataExporter
	{
		public StaticDataExporter(IProvider provider, IProviderEvents providerEvents, IEnumerable<IBufferedDataRetrieval> dataSources, IBufferService bufferService, IBufferedDataWriter bufferWriter)
      : base(provider, providerEvents, dataSources, bufferService, bufferWriter)
		{ }

		/// <summary>
		/// Exports without building group indexes; the grouped subclass passes true instead.
		/// </summary>
		protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, System.Threading.CancellationTokenSource cancellationToken)
		{
			bool result = ExportStaticDataInner(idRangeList, idSingleList, timeList, timeSourceList, progress, cancellationToken, false);
			return result;
		}

      protected bool ExportStaticDataInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, System.Threading.CancellationTokenSource cancellationToken, bool isSingleGrouping)
      {
          // With no range ids nothing is exported, not even the single values, and the export
          // counts as successful.
          if (idRangeList.Count <= 0)
              return true;
          bool success = true;

          // First and Last below throw on an empty list, so at least one iteration time is needed.
          var iterationTimes = GetIterationTimes(timeSourceList);

          // List of timestamps that are updates prior to event
          IList<DateTime> priorTimestamps =
              timeList.Where(t => t < iterationTimes.First().AddSeconds(-1)).ToList().Append(
                  iterationTimes.First().AddSeconds(-1));

          // List of timestamps that are updates after event
          List<DateTime> postTimestamps = timeList.Where(t => t > iterationTimes.Last().AddSeconds(1)).ToList();
          // The point one second after the window comes first, so post times run forward from it.
          // Example: a window of 10:00:00 to 10:05:00 with times 09:50 and 10:10 gives prior
          // [09:50, 09:59:59] and post [10:05:01, 10:10]; times inside the window are dropped.
          postTimestamps.Insert(0, iterationTimes.Last().AddSeconds(1));

          // Each step reports one unit against the combined count of prior, iteration and post
          // timestamps. Prior singles run first, then ranges, then post singles; a failing step
          // clears success but the later steps still run.
          success &= ExportSingleValues(idSingleList, priorTimestamps, () => { progress(1, priorTimestamps.Count + iterationTimes.Count + postTimestamps.Count); }, cancellationToken, isSingleGrouping);

          success &= ExportRangeValues(idRangeList, () => { progress(1, priorTimestamps.Count + iterationTimes.Count + postTimestamps.Count); }, cancellationToken, iterationTimes, isSingleGrouping);

          success &= ExportSingleValues(idSingleList, postTimestamps, () => { progress(1, priorTimestamps.Count + iterationTimes.Count + postTimestamps.Count); }, cancellationToken, isSingleGrouping);

          // A failed final flush is logged and marks the export as failed.
          if (!BufferService.Flush(DateTime.MaxValue, new List<IBufferedDataWriter> { Writer }, null))
          {
              Log.AtError("StaticDataExporter:: did not completely flush successfully.");
              success = false;
          }
          return success;
      }

		/// <summary>
		/// Exports range values for each pair of consecutive iteration times, so n times give n-1
		/// intervals; for example 10:00, 10:05 and 10:10 give [10:00, 10:05] and [10:05, 10:10].
		/// One temporary user time service is reused and reset for each interval.
		/// </summary>
		protected bool ExportRangeValues(IList<CacheId> idRangeList, Action progressCounter, System.Threading.CancellationTokenSource cancellationToken, IList<DateTime> iterationTimes, bool isSingleGrouping)
		{
			bool success = true;
			using (TimeAndModeService tempTimeService =
				new TimeAndModeService(TimeSources.User, Provider, ProviderEvents, null, null, null, "TempTimeService", null))
			{
				for (int i = 0; i < iterationTimes.Count - 1; i++)
				{
					// Cancellation marks the export failed and skips the remaining intervals.
					if (cancellationToken.IsCancellationRequested)
					{
						success = false;
						break;
					}
					tempTimeService.SetTimeAndMode(iterationTimes[i],Range<DateTime>.Create(iterationTimes[i],iterationTimes[i+1]), TimeSeriesMode.Live);
                    success &= ExportInternal(idRangeList, new List<ITimeService> { tempTimeService }, DataRetrievalAlgorithm.BatchedValues, isSingleGrouping);
					// Flushes after every interval; a failed flush is only logged and does not
					// change the returned result.
					if (!BufferService.Flush(new List<IBufferedDataWriter> { Writer }))
					{
						Log.AtError("StaticDataExporter did not completely flush successfully.");
					}

					progressCounter();
				}
				return success;
			}
		}

		/// <summary>
		/// Exports one value per id at each timestamp, using a zero-length range so ExportInternal
		/// takes its single-value GetValue path instead of a range read.
		/// </summary>
		protected bool ExportSingleValues(IList<CacheId> idSingleList, IList<DateTime> timeList, Action progressCounter, System.Threading.CancellationTokenSource cancellationToken, bool isSingleGrouping)
		{
			bool success = true;
			using (TimeAndModeService tempTimeService =
				new TimeAndModeService(TimeSources.User, Provider, ProviderEvents, null, null, null, "TempTimeService", null))
			{
				foreach (var time in timeList)
				{
					if (cancellationToken.IsCancellationRequested)
					{
						success = false;
						break;
					}
					tempTimeService.SetTimeAndMode(time, Range<DateTime>.Create(time, time), TimeSeriesMode.Live);
                    success &= ExportInternal(idSingleList, new List<ITimeService> { tempTimeService }, DataRetrievalAlgorithm.GetNearestValues, isSingleGrouping);
					progressCounter();
				}

				// Flushes once after all timestamps, also after cancellation; as with ranges, a
				// failed flush is logged only.
				if (!BufferService.Flush(new List<IBufferedDataWriter> { Writer }))
				{
					Log.AtError("StaticDataExporter::ExportSingleValues did not completely flush successfully.");
				}
				return success;
			}
		}

      /// <summary>
      /// Reads values for the ids over the range held by the user time source and buffers each
      /// returned series as a FastTrendData record. With no active data source it returns true
      /// without exporting anything.
      /// </summary>
      protected bool ExportInternal(IList<CacheId> cacheIdList, IList<ITimeService> timeSourceList, DataRetrievalAlgorithm algorithm, bool isSingleGrouping)
      {
          Log.AtDebug(String.Format("FastTrendData::Exporting {0} measurements", cacheIdList.Count));

          var dataSource = DataSources.FirstOrDefault(ds => ds.IsActive());
          if (dataSource == null)
              return true;

          bool success = true;

          // First throws if no time source has the User id; Item2 of the returned time is the
          // range read below.
          var timeSource = timeSourceList.First(ts => ts.TimeSourceId == TimeSources.User);
          var time = timeSource.GetTime(CacheId.Empty);

          var idListSize = MaxIdsToQuery;
          // Ids are queried in batches of MaxIdsToQuery; for example 250 ids with a limit of 100
          // are read as 100, 100 and 50.
          for (var i = 0; i < cacheIdList.Count; i += idListSize)
          {
              var batchedCacheIdList = cacheIdList.Skip(i).Take(idListSize).ToList();
              try
              {
                  // A zero-length range reads one value at that instant; otherwise all values in
                  // the range are read with no count limit. The new token source means the
                  // caller's cancellation is not seen inside a read.
                  var results = time.Item2.Start == time.Item2.End
                      ? dataSource.GetValue(CrashFileTypes.FastTrend, batchedCacheIdList,
                          time.Item2.Start.ToUniversalTime())
                      : dataSource.GetValues(CrashFileTypes.FastTrend, batchedCacheIdList,
                          time.Item2.Start.ToUniversalTime(), time.Item2.End.ToUniversalTime(),
                          int.MaxValue, algorithm, new System.Threading.CancellationTokenSource());

                  foreach (var tsd in results)
                  {
                      // Null series or series without points are skipped and do not count as
                      // failures.
                      if (tsd == null || tsd.Points == null)
                          continue;

                      tsd.ToUtc();
                      var measurement =
                          FastTrendData.Create(FastTrendData.GetAssetId(tsd),
                              tsd.Points);

                      List<Record> records = new List<Record> { measurement };

                      Log.AtInfo("Exporting Static Data: " + measurement.Count + " Id: " + measurement.Id + " Time (UTC): " +
                                 time.Item2.Start.ToUniversalTime() + " to " + time.Item2.End.ToUniversalTime());

                      // Each series is buffered as its own record; isSingleGrouping decides
                      // whether the buffer builds a group index.
                      BufferService.BufferData(records, buildGroupIndex: isSingleGrouping);
                  }
              }
              catch (Exception e)
              {
                  // A failing batch is logged and marks the result failed, but the following
                  // batches are still read.
                  e.Log("Failed in static data export");
                  success = false;
              }

          }
          return success;
      }

		/// <summary>
		/// Collects the attributes of a node that ConfigExporter accepts for export, then repeats
		/// for each child node recursively; a null child list ends the descent.
		/// </summary>
		private IList<AssetAttribute> GetAttributes(Location assetNode)
		{
			IList<AssetAttribute> result = new List<AssetAttribute>();
			// Get the current atts
			IList<AssetAttribute> atts = Provider.GetAttributes(assetNode.AssetId);
			atts.Each(att =>
			{
				if (ConfigExporter.IsAttributeExportable(att,assetNode))
				{
					result.Add(att);
				}
			});

			// Recursively get atts of children
			var childNodes = Provider.GetChildren(assetNode);
			if (childNodes != null)
			{
				foreach (var childNode in childNodes)
				{
					result.Append(GetAttributes(childNode));
				}
			}
			return result;
		}

		/// <summary>
		/// Builds cache ids only for static data exports; any other export type gets an empty list.
		/// </summary>
		protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
		{
			var result = new List<CacheId>();

			if (exportType != ExportType.StaticData)
			{
				return result;
			}

			// Get all measurements for the site
			IList<AssetAttribute> atts = new List<AssetAttribute>();
			foreach (var root in rootList)
			{
				atts.Append(GetAttributes(root));
			}

			// Add cache ids of measurements
			var measurementIds = new List<Guid<IAsset>>();
			var waveformIds = new List<Guid<IAsset>>(); 
         rootList.Each(root =>
			{
				measurementIds.Append(Provider.GetGuids(root.AssetId, NormevexAFElementType.Channel));
				waveformIds.Append(Provider.GetGuids(root.AssetId, NormevexAFElementType.Measurement));
			});

			// Duplicate GUIDs from overlapping roots are removed; attribute entries are not
			// deduplicated.
			waveformIds = waveformIds.Distinct().ToList();
			measurementIds = measurementIds.Distinct().ToList();

			// Range ids cover channels, measurements keyed by Interestingness, and attributes, all
			// with many values; single ids cover only channels and attributes, with one value
			// each.
			if (isRange)
			{
				measurementIds.Each(meas => result.Add(GetCacheId(meas, Guid.Empty, string.Empty, DataReference.HasManyValues)));
				waveformIds.Each(wf => result.Add(GetCacheId(wf, Guid.Empty, "Interestingness", DataReference.HasManyValues)));
				atts.Each(att =>
				{
					var id = att.Id;
               var cacheId = GetCacheId(att.ParentId, Guid.Empty, att.Key, DataReference.HasManyValues);
					// The cache id addresses the attribute's parent by the attribute key and keeps
					// the attribute's own id as AssociatedId.
					cacheId.AssociatedId = id;
					result.Add(cacheId);
				});
			}
			else
			{
				measurementIds.Each(meas => result.Add(GetCacheId(meas, Guid.Empty, string.Empty, DataReference.HasValue)));
				atts.Each(att =>
				{
					var id = att.Id;
               var cacheId = GetCacheId(att.ParentId, Guid.Empty, att.Key, DataReference.HasValue);
					cacheId.AssociatedId = id;
					result.Add(cacheId);
				});
			}

			return result;
		}
    }
}
