/*
 * Answers time-series, interval, minimum-time and configuration queries by combining the
 * historical reader it extends with an optional online buffer, which is read only when a buffer
 * was supplied and UpdateOnline has switched it on. Query ids are first filtered against the
 * current configuration records, then translated into the buffer's measurement ids through a rack
 * map, and buffered results are translated back before they are merged with historical results.
 * The rack map is filled by GetConfiguration, so id translation only has entries after that call.
 * Start hooks the writer's file events so that configuration and category state follow files
 * written or deleted on disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service.Adapter;

using guid = Normevex.Core.Model.Guid<Normevex.Core.Interfaces.IAsset>;

namespace Normevex.Core.Service
{
    /// <summary>
    /// Reads remote protobuf data
    /// </summary>
    public class CMSDatabase : CMSHistoricalDatabaseReader
    {
        /// <summary>
        /// Translates between the ids used by queries and the ids used by the online buffer; it is
        /// empty until GetConfiguration initializes it from the configuration records.
        /// </summary>
        private readonly RackToCMSMap rackMap = new RackToCMSMap();
        private readonly IBufferedDataRetrieval bufferedData;
        private readonly IBufferedDataWriterEvents dataWriterEvents;
        /// <summary>
        /// Starts false, so the buffer is ignored until UpdateOnline(true) is called, even when a
        /// buffer was supplied.
        /// </summary>
        private bool canUseOnlineReader = false;

        public CMSDatabase(IBufferedDataRetrieval bufferedData, IFileTimeHelper fileNameTimeService,
            IFileTimeHelper fileContentTimeService, IBufferedDataWriterEvents writerEvents, 
            Normevex.Core.Interfaces.IArchiveReaderCreator archiveReaderCreator, string nameId)
            : base(fileNameTimeService, fileContentTimeService, archiveReaderCreator, nameId)
        {
            this.bufferedData = bufferedData;
            this.dataWriterEvents = writerEvents;            
        }

        /// <summary>
        /// Subscribes to write and delete events before starting the base reader, and only when an
        /// events source was supplied. Any failure is logged and swallowed, so a caller gets no
        /// exception from a failed start.
        /// </summary>
        public override void Start()
        {
            try
            {
                if (dataWriterEvents.IsNotNull())
                {
                    dataWriterEvents.WrittenEvent += OnFileWritten;
                    dataWriterEvents.DeletedEvent += OnFileDeleted;
                }

                base.Start();
            }
            catch (Exception ex)
            {
                ex.Log("Failed to start RemoteProtobufCMSMediaReader");
            }
        }

        /// <summary>
        /// Returns the value at one sample time, preferring the buffer per id and falling back to
        /// history for ids the buffer could not fill. Errors are logged and whatever was gathered
        /// so far is returned.
        /// </summary>
        public override IList<TimeSeriesData> GetValue(CrashFileTypes fileType, IList<CacheId> idQueryList, DateTime sampleTimeUtc)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();

            try
            {
                IList<TimeSeriesData> bufferedValueResult = new List<TimeSeriesData>();
                IList<TimeSeriesData> savedValueResult = new List<TimeSeriesData>();

                IList<CacheId> myRackIdList = GetRackIdList(idQueryList, false);

                if (CanReadFromOnlineBuffer())
                {                
                    IList<CacheId> myOnlineRackIdList = GetRackIdList(myRackIdList, true);


                    // The buffer is read only when its earliest data is at or before the sample
                    // time; for example, if the buffer starts at 10:05 and the sample is 10:00,
                    // every id goes to history.
                    if (bufferedData.GetMinDataTime(fileType, myOnlineRackIdList, sampleTimeUtc, sampleTimeUtc) <= sampleTimeUtc)
                    {

                        IList<TimeSeriesData> bufferedValueResult1 = bufferedData.GetValue(fileType, myOnlineRackIdList, sampleTimeUtc);
                        bufferedValueResult = GetQueryIdData(bufferedValueResult1);
                    }
                }

                // An id goes to history when no buffered series has the same id with at least one
                // point, so a buffered series with no points does not stop the historical lookup.
                var idsToQueryFromHistoryDB = myRackIdList.Where(id => bufferedValueResult.Any(
                    bufferedResult => bufferedResult.Id == id.Id && bufferedResult.Points.Any()) == false).ToList();
                
                if (idsToQueryFromHistoryDB.Any())                
                {
                    var savedValueResult1 = base.GetValue(fileType, idsToQueryFromHistoryDB.ToList(), sampleTimeUtc);
                    foreach (var item in savedValueResult1)
                    {
                        savedValueResult.Add(item);
                    }
                }


                // Historical series are added before buffered ones, so callers see saved data
                // first.
                savedValueResult.Each(v => result.Add(v));
                bufferedValueResult.Each(v => result.Add(v));

                // For waveform queries, each non-empty series gets its waveform status set and
                // speed values fetched over the span from its first to its last point.
                if (fileType == CrashFileTypes.Waveform)
                {
                    IList<TimeSeriesData> speedResult = new List<TimeSeriesData>();

                    var speedIdList = myRackIdList.Where(id => DataReference.IsSpeed(id.RelationshipTypeId)).ToList();


                    foreach (var tsd in result)
                    {
                        if (tsd.Points.Count > 0)
                        {
                            tsd.SetWaveformStatus(CurrentConfigRecords, GetValues);

                            speedResult.Append(GetSpeedValues(new System.Threading.CancellationTokenSource(), speedIdList, 
                                tsd.Points[0].TimeValue, tsd.Points[tsd.Points.Count - 1].TimeValue));
                        }
                    }

                    result.Append(speedResult);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get remote value");
            }

            return result;
        }

        /// <summary>
        /// Reads a range from both sources and builds one series per filtered id, with historical
        /// points up to the start of the buffered data followed by the buffered points. The whole
        /// body runs inside a logged section, and errors are logged rather than thrown.
        /// </summary>
        public override IList<TimeSeriesData> GetValues(CrashFileTypes fileType, IList<CacheId> idQueryList, DateTime startTimeUtc, 
            DateTime endTimeUtc, int maxValues, DataRetrievalAlgorithm algorithm, System.Threading.CancellationTokenSource cancelToken)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();

            Log.It("Remote Get Values", () =>
            {
                try
                {
                    IList<TimeSeriesData> bufferedValueResult = new List<TimeSeriesData>();
                    IList<TimeSeriesData> savedValueResult = null;

                    IList<CacheId> myRackIdList = GetRackIdList(idQueryList, false);             

                    // Returns an empty result when no requested id is in the current configuration
                    // and none is Guid.Empty.
                    if (myRackIdList.IsEmptyList())
                        return; // none of the ids found in the db. Probably already deleted

                    if (CanReadFromOnlineBuffer())
                    {                        
                        IList<CacheId> myOnlineRackIdList = GetRackIdList(myRackIdList, true);                        
                        Log.It("Buffered Get Values", () =>
                        {
                            IList<TimeSeriesData> bufferedValueResult1 = bufferedData.GetValues(fileType, myOnlineRackIdList, startTimeUtc, endTimeUtc, maxValues, algorithm, cancelToken);
                            bufferedValueResult = GetQueryIdData(bufferedValueResult1);
                        });                        
                    }
                    // History is always queried for the full range with the unmapped ids, even
                    // when the buffer also holds data.
                    Log.It<IList<TimeSeriesData>>("Historical Get Values", () =>
                    {
                        return savedValueResult = base.GetValues(fileType, myRackIdList, startTimeUtc, endTimeUtc, maxValues, algorithm, cancelToken);
                    });


                    foreach (CacheId id in myRackIdList)
                    {
                        TimeSeriesData bufferedResult = bufferedValueResult.FirstOrDefault(tsd => tsd.Id == id.Id);
                        TimeSeriesData savedResult = savedValueResult.FirstOrDefault(tsd => tsd.Id == id.Id);

                        // Each output series covers the requested range and starts empty, so an id
                        // with no data in either source still gets an entry with no points.
                        TimeSeriesData newResult = new TimeSeriesData(id, new Range<DateTime>(startTimeUtc, endTimeUtc), startTimeUtc)
                        {
                            Points = new List<NormevexValue>()
                        };

                        List<NormevexValue> bufferedPoints = new List<NormevexValue>();

                        if (bufferedResult.IsNotNull())
                        {
                            bufferedPoints.Append(bufferedResult.Points);
                        }

                        if (savedResult.IsNotNull())
                        {
                            // Historical points are cut off strictly before the first buffered
                            // time to avoid duplicates; for example, with buffered data starting
                            // at 10:00 and saved points at 9:58, 9:59 and 10:00, only 9:58 and
                            // 9:59 are kept from history.
                            if (bufferedPoints.Any())
                            {
                                var limit = bufferedPoints.First().TimeValue;
                                newResult.Points.Append(savedResult.Points.Where(pt => pt.TimeValue < limit));
                            }
                            else
                            {
                                newResult.Points.Append(savedResult.Points);
                            }
                        }

                        newResult.Points.Append(bufferedPoints);

                        result.Add(newResult);
                    }
                  
                    if (fileType == CrashFileTypes.Waveform)
                    {
                        // Waveform results are trimmed and enriched in place, and speed series are
                        // appended to the same list.
                        GetWaveforms(myRackIdList, cancelToken, result, maxValues);
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to get values");
                }
            });
            
            return result;
        }

        /// <summary>
        /// Trims each non-speed series to at most maxValues waveforms, sets its waveform status,
        /// and appends the speed values that cover the trimmed span to result.
        /// </summary>
        private void GetWaveforms(IList<CacheId> idList, System.Threading.CancellationTokenSource cancelToken, 
            IList<TimeSeriesData> result, int maxValues)
        {            
            IList<TimeSeriesData> speedResult = new List<TimeSeriesData>();

            var speedIdList = idList.Where(id => DataReference.IsSpeed(id.RelationshipTypeId)).ToList();

            var configRecords = this.CurrentConfigRecords;


            foreach (var tsd in result)
            {
                if (tsd.Points.Count > 0 && !DataReference.IsSpeed(tsd.RelationshipTypeID))
                {
                    // A maxValues of zero is treated as one, so at least one waveform is kept.
                    maxValues = maxValues == 0 ? 1 : maxValues;
                    var waveformCount = 0;
                    // The keep flag is read before the counter is bumped, so the point that ends
                    // the maxValues-th waveform is still kept. With maxValues 2, points are kept
                    // through the second end marker and all later points are dropped. An end
                    // marker at index 0 is not counted.
                    var pts = tsd.Points.Where((m, i) =>
                    {
                        var retVal = waveformCount < maxValues;

                        if (i > 0 && m != null && m.IsWaveformEnd)
                        {
                            waveformCount++;
                        }

                        return retVal;
                    }).ToList();

                    // If trimming left nothing, the original points are kept, so the first and
                    // last points used for the speed range exist.
                    if (pts.Count > 0)
                    {
                        tsd.Points = pts;
                    }

                    tsd.SetWaveformStatus(configRecords, GetValues);

                    speedResult.Append(GetSpeedValues(cancelToken, speedIdList, 
                        tsd.Points[0].TimeValue, tsd.Points[tsd.Points.Count - 1].TimeValue));
                }
            }

            result.Append(speedResult);
        }

        /// <summary>
        /// Fetches fast-trend speed data for the given span with no limit on the number of values.
        /// If none of the returned series has points, it falls back to the single value at the
        /// span's start. Because the query uses the FastTrend type, GetValues does not call back
        /// into the waveform path.
        /// </summary>
        private IList<TimeSeriesData> GetSpeedValues(System.Threading.CancellationTokenSource cancelToken,
            List<CacheId> speedIdList, DateTime startTime, DateTime endTime)
        {
            IList<TimeSeriesData> speedResult = new List<TimeSeriesData>();

            if (speedIdList.Any())
            {
                speedResult.Append(GetValues(CrashFileTypes.FastTrend, speedIdList.ToList(), startTime,
                    endTime, int.MaxValue, DataRetrievalAlgorithm.PlotValues, cancelToken));

                if (speedResult.Any(wfSpeed => wfSpeed.Points.Any()) == false)
                {
                    speedResult.Append(GetValue(CrashFileTypes.FastTrend, speedIdList.ToList(), 
                        startTime));
                }
            }

            return speedResult;
        }

        /// <summary>
        /// Counts recorded points for one id over a range. For waveforms, the point count is
        /// divided by the waveform size to give a waveform count. Returns 0 when nothing is found
        /// or on error.
        /// </summary>
        public override int GetValueCount(CrashFileTypes fileType, CacheId id, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            int count = 0;

            try
            {
                IList<TimeSeriesData> data = GetValues(fileType, new List<CacheId> { id }, startTimeUtc,
                    endTimeUtc, int.MaxValue, DataRetrievalAlgorithm.Recorded, new System.Threading.CancellationTokenSource());

                if ((data.Any()) && data.First().Points.IsNotNull())
                {
                    count = data.First().Points.Count;

                    if (fileType == CrashFileTypes.Waveform)
                    {
                        // This size is used when no WaveformData record matches the id; for
                        // example, 4096 points at this size give a count of 2.
                        int wfSize = 2048;

                        WaveformData wfData = CurrentConfigRecords.FirstOrDefault(x => x.Id == id.Id) as WaveformData;

                        if (wfData.IsNotNull())
                        {
                            wfSize = (int)wfData.WaveformSize;
                        }

                        // Integer division drops a partial waveform, so 3000 points at a size of
                        // 2048 count as 1.
                        count = count / wfSize;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get value count");
            }

            return count;
        }

        /// <summary>
        /// Returns the earlier of the buffer's and history's minimum times. If an exception occurs,
        /// it returns the range start instead.
        /// </summary>
        public override DateTime GetMinDataTime(CrashFileTypes fileType, IList<CacheId> idQueryList, DateTime startTimeRangeUtc, DateTime endTimeRangeUtc)
        {
            DateTime result = startTimeRangeUtc;

            try
            {
                // Starts at MaxValue so the historical minimum wins whenever the buffer is not
                // read.
                DateTime onlineResult = DateTime.MaxValue;

                IList<CacheId> myRackIdList = GetRackIdList(idQueryList, false);

                if (CanReadFromOnlineBuffer())
                {                    
                    IList<CacheId> myOnlineRackIdList = GetRackIdList(myRackIdList, true);

                    onlineResult = bufferedData.GetMinDataTime(fileType, myOnlineRackIdList, startTimeRangeUtc, endTimeRangeUtc);
                }

                var savedResult = base.GetMinDataTime(fileType, myRackIdList, startTimeRangeUtc, endTimeRangeUtc);


                result = onlineResult < savedResult ? onlineResult : savedResult;
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get minimum data time");
            }

            return result;
        }

        /// <summary>
        /// Returns historical intervals followed by buffer intervals, merging a buffer interval
        /// that overlaps the last historical interval into it.
        /// </summary>
        public override IList<Range<DateTime>> GetFileIntervals(in guid rackId)
        {
            IList<Range<DateTime>> result = new List<Range<DateTime>>();

            try
            {
                IList<Range<DateTime>> onlineResult = new List<Range<DateTime>>();

                IList<Range<DateTime>> savedResult = base.GetFileIntervals(in rackId);

                if (CanReadFromOnlineBuffer())
                {
                    onlineResult = this.bufferedData.GetFileIntervals(in rackId);
                   
                }

                 savedResult.Each(v => result.Add(v));

                if (onlineResult.Count > 0)
                {
                    // With no historical intervals, this sentinel ends at MinValue, so every
                    // buffer interval is appended as it is.
                    Range<DateTime> lastOfSaved = new Range<DateTime>(DateTime.MinValue, DateTime.MinValue);

                    if (savedResult.Any())
                    {
                        lastOfSaved = savedResult.Last();
                    }

                    foreach (Range<DateTime> r in onlineResult)
                    {
                        // Each buffer interval is compared with the last historical interval as it
                        // was before the loop. For example, with saved [1,5], an online [3,8]
                        // replaces [1,5] with [1,8], an online [3,4] is dropped as already
                        // covered, and an online [6,9] is appended.
                        if (r.Start <= lastOfSaved.End)
                        {
                            // if the end is later, need to combine them with the earliest timestamp so we 
                            // don't include least amount of data while including all data
                            if (r.End > lastOfSaved.End)
                            {
                                result.RemoveAt(result.Count - 1);
                                result.Add(new Range<DateTime>(lastOfSaved.Start, r.End));
                            }
                        }
                        else
                        {
                            result.Add(r);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get file intervals");
            }

            return result;
        }

        /// <summary>
        /// Must match what we got from the other machine
        /// </summary>
        /// <returns></returns>
        public override IList<Record> GetConfiguration()
        {
            IList<Record> result = new List<Record>();

            try
            {
                result = base.GetConfiguration();

                // The warning marks the fallback path, where configuration comes from the buffer
                // rather than history.
                if (result.Any() == false && CanReadFromOnlineBuffer())
                {
                    Log.AtWarning("Getting remote configuration from online buffer");

                    result = bufferedData.GetConfiguration();
                }

                rackMap.Initialize(result);
            }
            catch(Exception ex)
            {
                ex.Log("Failed to get configuration");
            }
            return result;
        }

        /// <summary>
        /// On a write events check to see if it is the CMS_Config.xml
        /// </summary>
        /// <param name="fileName"></param>
        private void OnFileWritten(string databaseName, string fileName)
        {
            try
            {
                string baseFileName = GetBaseFolder(databaseName).ToLower();

                string fileToCheck = CMSHistoricalDatabaseWriter.GetCmsConfigFileName(baseFileName);

                if (string.Compare(fileName, fileToCheck, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    lock (_lock)
                    {
                    }
                }

                fileToCheck = CMSHistoricalDatabaseWriter.GetConfigFileName(baseFileName);

                if (string.Compare(fileName, fileToCheck, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    lock (_lock)
                    {
                        if (UseRackName)
                        {
                            // Takes the first system record whose rack name is non-empty from the
                            // rack configuration in the config folder under the crash file's base
                            // folder.
                            SystemRecord sysRecord = CMSDatabaseReaderWriter.GetConfigRecords(
                                System.IO.Path.Combine(GetBaseFolder(CrashFileName), MediaBase.ConfigFolderIndicator),
                                MediaBase.RackConfigFileIndicator).OfType<SystemRecord>().FirstOrDefault(x => x.RackName.IsNotNullOrEmpty());


                            // Categories are reinitialized only when the rack name actually
                            // differs, ignoring case, so rewriting the same name does not rebuild
                            // them.
                            if (sysRecord.IsNotNull() && string.Compare(DatabaseCategories.RackName, sysRecord.RackName, StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                RackName = sysRecord.RackName;
                                DatabaseCategories.Initialize(GetBaseFolder(CrashFileName), sysRecord.RackName);
                            }
                        }
                    }
                }

                // Both sides are lower-cased, so any file under the base folder, including the
                // configuration files, is added to the categories regardless of case.
                if (fileName.ToLower().StartsWith(baseFileName))
                {
                    DatabaseCategories.AddFiles(new List<string> { fileName });
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to handle file written: " + fileName + " db: " + databaseName);
            }
        }

        /// <summary>
        /// Unlocks the deleted files and then removes them from the reader. Failures are logged
        /// with the file count and not rethrown to the event source.
        /// </summary>
        private void OnFileDeleted(string databaseName, IList<string> fileList)
        {
            try
            {
                UnlockItems(fileList);

                RemoveFiles(fileList);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to handle files deleted: " + fileList.Count.ToString() + " db: " + databaseName);
            }
        }

        /// <summary>
        /// Keeps only ids present in the current configuration records, except that Guid.Empty ids
        /// always pass through, and other unknown ids are dropped. With isOnlineId set, each known
        /// id that has a measurement mapping is replaced by a copy that carries the measurement id,
        /// and unmapped ids are kept unchanged.
        /// </summary>
        private IList<CacheId> GetRackIdList(IList<CacheId> queryIdList, bool isOnlineId)
        {
            IList<CacheId> myRackIdList = new List<CacheId>();

            foreach (CacheId id in queryIdList)
            {
                if (CurrentConfigRecords.Any(r => r.Id == id.Id))
                {
                    bool found = false;

                    if (isOnlineId && rackMap.TryGetMeasurementId(id.Id, out Guid measId))
                    {
                        // A copy is made so the caller's CacheId keeps its original id.
                        CacheId mapId = new CacheId(id);
                        mapId.Id = measId;

                        myRackIdList.Add(mapId);

                        found = true;
                    }

                    if (!found)
                    {
                        myRackIdList.Add(id);
                    }
                }
                else if (id.Id == Guid.Empty)
                {
                    myRackIdList.Add(id);
                }
            }
            return myRackIdList;
        }

        /// <summary>
        /// Maps buffered series back to query ids by changing each series' Id in place where the
        /// rack map has a waveform mapping. Unmapped series pass through, and a null input gives an
        /// empty list.
        /// </summary>
        private IList<TimeSeriesData> GetQueryIdData(IList<TimeSeriesData> rackDataList)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();

            if (rackDataList.IsNotNull())
            {                
                foreach (TimeSeriesData data in rackDataList)
                {

                    if (rackMap.TryGetWaveformId(data.Id, out Guid mapId))
                    {
                        data.Id = mapId;
                    }

                    result.Add(data);
                }
            }

            return result;
        }

        /// <summary>
        /// Both a supplied buffer and the online flag are required, so every buffer read in this
        /// class is skipped until both hold.
        /// </summary>
        private bool CanReadFromOnlineBuffer()
        {
            return this.bufferedData.IsNotNull() && this.canUseOnlineReader;
        }

        /// <summary>
        /// Switches buffer reads on or off for all later queries. Configuration and the rack map
        /// are not reloaded here.
        /// </summary>
        public void UpdateOnline(bool newCanUseOnlineReader)
        {
            this.canUseOnlineReader = newCanUseOnlineReader;
        }
    }
}
