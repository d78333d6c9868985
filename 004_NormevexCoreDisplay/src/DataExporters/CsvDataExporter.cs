/*
 * Writes recorded fast-trend values for measurement and waveform assets into one CSV text file and
 * then hands the file's bytes to the buffered data writer. GetExportIds turns the selected roots
 * into cache ids, and GetSampleCount sizes the job as the number of ids times the number of time
 * intervals. ExportInner walks every consecutive pair of iteration times and points its own
 * production time service at that interval, and ExportInternal then fetches and writes each
 * asset's values for that interval. The file sits in a fresh temporary directory and is copied
 * into memory only after its writer is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.DataTranslator;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Interfaces;
using System.Linq;
using System.Threading;

namespace Normevex.CoreDisplay.DataExporters
{
    public class CsvDataExporter : BaseDataExporter
    {
        public CsvDataExporter(IProvider provider,
                               IEnumerable<IBufferedDataRetrieval> dataSources,
                               IBufferedDataWriter bufferWriter)
            : base(provider, null, dataSources, null, bufferWriter)
        {
        }

        /// <summary>
        /// Counts one sample per export id per time interval, which matches the number of
        /// ExportInternal calls ExportInner makes: 3 ids and 5 iteration times give 4 intervals, so
        /// 3 * 4 = 12.
        /// </summary>
        public override int GetSampleCount(CrashFileTypes fileType,
                                           IList<Location> idRootList,
                                           IList<DateTime> timeList,
                                           ExportType exportType,
                                           IList<ITimeService> timeSourceList)
        {
            var cnt = 0;
            var fileList = GetExportIds(idRootList, exportType, true);
            cnt = fileList.Count * (GetIterationTimes(timeSourceList).Count - 1);
            return cnt;
        }

        protected override bool ExportInner(IList<CacheId> idRangeList,
                                            IList<CacheId> idSingleList,
                                            IList<DateTime> timeList,
                                            IList<ITimeService> timeSourceList,
                                            Action<Int32, Int32> progress,
                                            CancellationTokenSource cancellationToken)
        {
            if (idRangeList.Count <= 0) return false;
            // A new GUID under the temp path gives each export its own directory, so two exports
            // never share an ExportToCsv.csv.
            var randomName = System.IO.Path.GetTempPath() + Guid.NewGuid();
            //File name MUST be equivalent to the file contained within
            var outputFileName = System.IO.Path.Combine(randomName, "ExportToCsv.csv");
            var directoryName = System.IO.Path.GetDirectoryName(outputFileName);
            if (!Directory.Exists(directoryName))
                Directory.CreateDirectory(directoryName);

            // ExportInternal receives only this service and looks up its ProductionTime source, so
            // each retrieval reads the interval set in the loop below.
            using (var timeService = new TimeAndModeService(TimeSources.ProductionTime,
                                                            Provider,
                                                            ProviderEvents,
                                                            null,
                                                            null,
                                                            null,
                                                            "TempTimeService",
                                                            null))
            {
                // create a writer and open the file
                using (var textFile = File.CreateText(outputFileName))
                {
                    var iterationTimes = GetIterationTimes(timeSourceList);
                    // Stopping one short of the end pairs each time with its successor: t0, t1, t2
                    // give the intervals [t0,t1] and [t1,t2]. With fewer than two times, an empty
                    // file is still buffered.
                    for (var i = 0; i < iterationTimes.Count - 1; ++i)
                    {
                        timeService.SetTimeAndMode(iterationTimes[i],
                                                   Range<DateTime>.Create(iterationTimes[i], iterationTimes[i + 1]),
                                                   TimeSeriesMode.Historical);
                        
                            foreach (var cacheId in idRangeList)
                            {
                                // Returning here disposes the writer and the time service but
                                // skips the buffering below, so a cancelled export hands nothing
                                // to the writer.
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    return false;
                                }
                                Log.AtDebug(string.Format("Exporter::Exporting data for {0} ({1})", Provider.GetPath(Guid<IAsset>.FromRaw(cacheId.Id)), cacheId.Id));
                                // Each asset goes through ExportInternal alone, so each asset can
                                // get its own header line within every interval.
                                ExportInternal(textFile, new List<CacheId> {cacheId}, new List<ITimeService> {timeService}, DataRetrievalAlgorithm.Recorded, progress);
                            }
             
                    }
                }
            }
            // Buffer the file.
            using (var fileStream = new MemoryStream())
            using (var fs = File.OpenRead(outputFileName))
            {
                // copy the file to the memory stream
                StreamUtils.Copy(fs, fileStream, new byte[4096]);
                // Reset the fileStream position.
                fileStream.Position = 0;

                // WriteInformation sees the whole file because it was copied through a 4096-byte
                // buffer and the position was reset to 0 first. The name passed here is the same
                // as the name of the file on disk.
                Writer.WriteInformation(fileStream, "ExportToCsv.csv");

            }
            return true;
        }

        /// <summary>
        /// Returns ids only for a ToCsv range export. Measurement and waveform guids from all roots
        /// are deduplicated separately, so an asset found under two roots is exported once. All
        /// measurement ids come before all waveform ids, and the waveform ids carry
        /// "Interestingness" where the measurement ids carry an empty string.
        /// </summary>
        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            // This exporter only handles ToCsv
            IList<CacheId> result = new List<CacheId>();
            if (exportType != ExportType.ToCsv)
            {
                return result;
            }
            if (!isRange)
            {
                return result;
            }
            var measurementIds = new List<Guid<IAsset>>();
            var waveformIds = new List<Guid<IAsset>>();
            rootList.Each(root =>
            {
                measurementIds.Append(Provider.GetGuids(root.AssetId, NormevexAFElementType.Measurement));
                waveformIds.Append(Provider.GetGuids(root.AssetId, NormevexAFElementType.Waveform));
            });

            measurementIds = measurementIds.Distinct().ToList();
            waveformIds = waveformIds.Distinct().ToList();
                measurementIds.Each(meas => result.Add(GetCacheId(meas,
                                                                  Guid.Empty,
                                                                  String.Empty, 
                                                                  DataReference.HasManyValues, 0)));
                 waveformIds.Each(wf => result.Add(GetCacheId(wf, 
                                                              Guid.Empty,
                                                              "Interestingness", 
                                                              DataReference.HasManyValues, 0)));

            return result;
        }

        /// <summary>
        /// Fetches recorded fast-trend values for the given ids over the range of the
        /// ProductionTime source and appends them to textFile. The first non-null result with
        /// points writes a header of id, name and path. Every point becomes a row of id, time,
        /// value and status, or the id followed by NULL when the point is null.
        /// </summary>
        protected void ExportInternal(StreamWriter textFile, IList<CacheId> cacheIdList, IList<ITimeService> timeSourceList, DataRetrievalAlgorithm algorithm, Action<Int32,Int32> dataRetrievedAction)
        {
            Log.AtDebug(String.Format("FastTrendData::Exporting {0} measurements", cacheIdList.Count));
        
            bool first = true;
            // Find the first active data retrieval source.
            var dataSource = DataSources.FirstOrDefault(ds => ds.IsActive());
            // With no active data source the method returns quietly, so the interval adds no rows
            // and reports no progress.
            if (dataSource.IsNull())
            {
                return;
            }
                
                // First throws when the list holds no ProductionTime source; ExportInner passes a
                // service created for ProductionTime.
                var timeSource = timeSourceList.First(ts => ts.TimeSourceId == TimeSources.ProductionTime);
                // Item2 holds the range, and both of its ends are converted to UTC for the query.
                // The retrieval gets Int32.MaxValue as its limit and a new token source, so
                // cancellation is checked only between assets in ExportInner.
                var timeData = timeSource.GetTime(CacheId.Empty);
                // Get the data from the data source
                var results = dataSource.GetValues(CrashFileTypes.FastTrend, 
                                                   cacheIdList, 
                                                   timeData.Item2.Start.ToUniversalTime(), 
                                                   timeData.Item2.End.ToUniversalTime(), 
                                                   Int32.MaxValue, 
                                                   algorithm,
                                                   new CancellationTokenSource());
                var i = 0;
                foreach (var d in results)
                {
                    ++i;
                    // A null result, or one without a point list, writes nothing but still
                    // advances i for progress.
                    if (d.IsNotNull() && d.Points.IsNotNull())
                    {
                        if (first)
                        {
                            var name = Provider.GetName(Guid<IAsset>.FromRaw(d.Id));
                            var path = Provider.GetPath(Guid<IAsset>.FromRaw(d.Id));
                            textFile.WriteLine(String.Format("{0}, {1}, {2}", d.Id, name, path));
                            first = false;
                        }
                        foreach (var normevexValue in d.Points)
                        {
                            if (normevexValue.IsNotNull())
                            {
                                // The time format has no year: 14 March at 09:05:07.250 is written
                                // as 03 14 09:05:07.250.
                                textFile.WriteLine(String.Format("{0}, {1:MM dd HH:mm:ss.fff}, {2}, {3}",
                                                                 d.Id,
                                                                 normevexValue.TimeValue,
                                                                 normevexValue.DataValue,
                                                                 normevexValue.Status));
                            }
                            else
                            {
                                textFile.WriteLine(String.Format("{0}, NULL", d.Id));
                            }
                        }
                    }
                    if (dataRetrievedAction.IsNotNull())
                    {
                        // Progress is relative to this call only: i counts every result seen so
                        // far against results.Count, not against the whole export.
                        dataRetrievedAction(i, results.Count);
                    }
                }
            
        }
    }
}
