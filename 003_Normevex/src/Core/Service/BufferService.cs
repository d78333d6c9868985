using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service.Adapter;
using Setpoint.Core.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Normevex.Core.Service
{
    public class BufferService : IBufferService, IBufferedDataRetrieval, IClientService
    {
        #region Constants
        public const string FlushLastDataTypeTime = "Buffer Service Last Flush Type In Seconds: ";
        #endregion

        #region Private Members

        private readonly Interfaces.IFileTimeHelper fileTimeHelper;

        private readonly string nameId;

        private readonly object writersLock = new object();

        private readonly IDictionary<CrashFileTypes, ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>>> dataBufferMap =
            new Dictionary<CrashFileTypes, ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>>>();

        private readonly IRackBufferHelper bufferHelper =
            new RackBufferHelper();

        private readonly IDataTranslationHelper dataTranslatorHelper =
            new DataTranslationHelper();

        private double totalBufferedMB;

        private readonly int interpolationToleranceSeconds = 4 * 60 * 60; // 4 hr

        private readonly RackToCMSMap rackMap = new RackToCMSMap();

        private readonly Cache<float, string, CacheId> excDevCache =
            new Cache<float, string, CacheId>((cid, s) =>
                                        cid.Id.ToString(), 100, true);

        private IList<Record> configRecords = new List<Record>();
        #endregion

        #region Constructor
        public BufferService(Interfaces.IFileTimeHelper fileTimeHelper, string nameId)
        {
            this.fileTimeHelper = fileTimeHelper;
            this.nameId = nameId;

            if (fileTimeHelper.IsNotNull())
            {
                interpolationToleranceSeconds = fileTimeHelper.MinutesPerInterval * 60;
            }

            foreach (CrashFileTypes crashFileType in Enum.GetValues(typeof(CrashFileTypes)))
            {
                dataBufferMap[crashFileType] = new ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>>();
            }
        }
        #endregion
       
        #region IBufferService - Methods
        public void SetConfig(Stream configStream)
        {
            configRecords.Clear();
            configRecords = configStream.ToObjects();
            rackMap.Initialize(configRecords);
        }

        public void BufferData(IList<Record> records, bool allowDuplicates, bool isSingleGrouping, bool includeIness)
        {
            totalBufferedMB += bufferHelper.ProcessData(records, dataBufferMap, allowDuplicates, isSingleGrouping, includeIness);
        }

        public bool FlushConfig(IList<IBufferedDataWriter> writers)
        {
            var result = false;

            try
            {
                var endTime = DateTime.UtcNow;

                var rootLoc = configRecords.OfType<Location>().FirstOrDefault(loc => loc.AssetType == NormevexAFElementType.Root);
                var ftDataBuffer = dataBufferMap[CrashFileTypes.FastTrend];

                if (ftDataBuffer.Count > 0)
                {
                    if (ftDataBuffer.Values.Any(list => list.Count > 0))
                    {
                        endTime = bufferHelper.GetLatestSample(ftDataBuffer, Guid.Empty);
                        var startTime = endTime.Subtract(TimeSpan.FromHours(1));

                        if (rootLoc.IsNotNull())
                        {
                            CoreConfigurationHelper.UpdateRootLocation(rootLoc, startTime, endTime);
                        }
                        else
                        {
                            var structure = CoreConfigurationHelper.CreateLocations(configRecords, startTime, endTime, false);
                            configRecords = configRecords.Append(structure);
                        }
                    }
                }

                if (writers.IsNotNull())
                {
                    writers.Each(writer =>
                    {
                        if (writer.IsNotNull())
                        {
                            writer.WriteConfiguration(configRecords, endTime, true);
                        }
                    });

                    result = true;
                }     
            }
            catch (Exception e)
            {
                e.Log("Failed to flush config");
            }

            return result;
        }

        public bool Flush(Guid id, IList<IBufferedDataWriter> writers)
        {
            var result = false;

            try
            {
                var updatedItems = 0;

                foreach (CrashFileTypes crashFileType in Enum.GetValues(typeof(CrashFileTypes)))
                {
                    if (!dataBufferMap.TryGetValue(crashFileType, out var dataBuffer))
                        continue;

                    if (dataBuffer.Count <= 0)
                        continue;

                    var endTime = bufferHelper.GetLatestSample(dataBuffer, id);

                    var endTimeFileTime = fileTimeHelper.GetPreviousFileTime(endTime.ToUniversalTime());

                    var maxTime = fileTimeHelper.GetMaxTimeForInterval(endTimeFileTime);

                    updatedItems += FlushData(dataBuffer, crashFileType, maxTime, id, writers);
                }

                result = true;
            }
            catch (Exception e)
            {
                e.Log("CMSSD::BufferService::Flush()");
            }

            return result;
        }

        private static bool UpdateTypeAsGroup(CrashFileTypes crashFileType)
        {
            return crashFileType == CrashFileTypes.Event ||
                   crashFileType == CrashFileTypes.Reference ||
                   crashFileType == CrashFileTypes.FastTrendGroup;
        }

        private static bool UpdateTypeForEach(CrashFileTypes crashFileType)
        {
            return crashFileType == CrashFileTypes.Waveform;
        }

        private bool GetTypeCountByRecord(CrashFileTypes crashFileType)
        {
            return crashFileType == CrashFileTypes.Waveform;
        }

        public bool Flush(IList<IBufferedDataWriter> writers)
        {
            return Flush(Guid.Empty, writers);
        }

        public bool Flush(DateTime maxTime, IList<IBufferedDataWriter> writers, Progress progressViewModel)
        {
            var result = true;

           try
            {
                if (progressViewModel.IsNotNull())
                {
                    progressViewModel.Message = "SavingExportFiles".Translate();
                    progressViewModel.CancelEnabled = false;
                    progressViewModel.CloseEnabled = false;
                }

                foreach (CrashFileTypes crashFileType in Enum.GetValues(typeof(CrashFileTypes)))
                {
                    if (progressViewModel.IsNotNull())
                    {
                        progressViewModel.IncrementStep();
                    }

                    var flushStart = DateTime.UtcNow;

                    result = FlushSpecific(maxTime, crashFileType, Guid.Empty, writers) & result;
                    Diagnostics.Set(FlushLastDataTypeTime + crashFileType, (DateTime.UtcNow - flushStart).TotalSeconds, null, true);
                }
            }
            catch (Exception e)
            {
                e.Log("CMSSD::BufferService::Flush(DateTime)");
            }

            return result;
        }

        private bool FlushSpecific(DateTime maxTime, CrashFileTypes fileType, Guid id, IList<IBufferedDataWriter> writers)
        {
            var result = false;

            try
            {
                var bufferFileType = fileType;

                if (fileType == CrashFileTypes.WaveformFastTrend)
                {
                    bufferFileType = CrashFileTypes.FastTrend;
                }

                if (dataBufferMap.TryGetValue(bufferFileType, out var dataBuffer))
                {
                    ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> bufferToFlush;

                    if (fileType == CrashFileTypes.WaveformFastTrend)
                    {
                        bufferToFlush = GetFastTrendData(dataBuffer, true);
                    }
                    else if (fileType == CrashFileTypes.FastTrend)
                    {
                        bufferToFlush = GetFastTrendData(dataBuffer, false);
                    }
                    else
                    {
                        bufferToFlush = dataBuffer;
                    }

                    var updatedItems = FlushData(bufferToFlush, fileType, maxTime, id, writers);
                    Log.AtDebug("CMSSD::BufferService::FlushSpecific::Max Time: " + maxTime + " File Type: " + fileType + " Id: " + id + " Count: " + updatedItems);
                }

                result = true;
            }
            catch (Exception e)
            {
                e.Log("CMSSD::BufferService::FlushSpecific()");
            }

            return result;
        }

        public bool FlushType(CrashFileTypes fileType, IList<IBufferedDataWriter> writers)
        {
            var result = false;

            try
            {
                IList<Guid> flushedIds = new List<Guid>();

                var bufferFileType = fileType;

                if (fileType == CrashFileTypes.WaveformFastTrend)
                {
                    bufferFileType = CrashFileTypes.FastTrend;
                }

                if (dataBufferMap.TryGetValue(bufferFileType, out var dataBuffer))
                {
                    ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> bufferToFlush;

                    if (fileType == CrashFileTypes.WaveformFastTrend)
                    {
                        bufferToFlush = GetFastTrendData(dataBuffer, true);
                    }
                    else if (fileType == CrashFileTypes.FastTrend)
                    {
                        bufferToFlush = GetFastTrendData(dataBuffer, false);
                    }
                    else
                    {
                        bufferToFlush = dataBuffer;
                    }

                    bufferToFlush.Each(db => flushedIds.Add(db.Key));
                    
                    //Flush everything
                    var updatedItems = FlushData(bufferToFlush, fileType, DateTime.MaxValue, Guid.Empty, writers);

                    foreach (var id in flushedIds)
                    {
                        dataBuffer.TryRemove(id, out var removedData);
                    }

                    Log.AtDebug("CMSSD::BufferService::FlushType::File Type: " + fileType + " Count: " + updatedItems);
                }

                result = true;
            }
            catch (Exception e)
            {
                e.Log("CMSSD::BufferService::FlushType()");
            }

            return result;
        }

        private int FlushData(ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> dataBuffer,
                              CrashFileTypes crashFileType, DateTime maxTime, Guid id, IList<IBufferedDataWriter> writers)
        {
            var updatedItems = 0;

            var sampleTime = bufferHelper.GetEarliestSample(dataBuffer, id);

            if (dataBuffer.Count == 0 && crashFileType.Equals(CrashFileTypes.Reference))
            {
                RemoveReferenceData(writers);

                return updatedItems;
            }

            while (fileTimeHelper.IsNotNull() && sampleTime < maxTime)
            {
                if (UpdateTypeForEach(crashFileType))
                {
                    updatedItems += UpdateForEach(sampleTime, dataBuffer, crashFileType, id, writers);
                }
                else
                {
                    updatedItems += UpdateForAll(sampleTime, dataBuffer, crashFileType, id, writers);
                }

                sampleTime = bufferHelper.GetEarliestSample(dataBuffer, id);
            }

            totalBufferedMB = 0.0;

            return updatedItems;
        }

        private void RemoveReferenceData(IEnumerable<IBufferedDataWriter> writers)
        {
            lock (writersLock)
            {
                foreach (var writer in writers)
                {
                    if (writer is IBufferedDataRemover remover)
                    {
                        remover.ClearData(CrashFileTypes.Reference);
                    }
                }
            }
        }

        private int UpdateForAll(DateTime sampleTime,
                                ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> recordListMap,
                                CrashFileTypes fileType,
                                Guid sampleId,
                                IList<IBufferedDataWriter> writers)
        {
            var updatedCount = 0;

            IList<Record> allRecords = new List<Record>();

            if (fileTimeHelper.IsNotNull())
            {
                var earliestSample = bufferHelper.GetEarliestSample(recordListMap, sampleId);
                var latestSample = bufferHelper.GetLatestSample(recordListMap, sampleId);

                DateTime startDateTime;
                DateTime endDateTime;

                if (UpdateTypeAsGroup(fileType))
                {
                    startDateTime = bufferHelper.GetEarliestSample(recordListMap, sampleId);
                    endDateTime = bufferHelper.GetLatestSample(recordListMap, sampleId);
                }
                else
                {
                    var fileTime = fileTimeHelper.GetFileTime(sampleTime);

                    startDateTime = fileTimeHelper.GetMinTimeForInterval(fileTime);
                    endDateTime = fileTimeHelper.GetMaxTimeForInterval(fileTime);
                }

                foreach (var guid in recordListMap.Keys.ToList())
                {
                    if (sampleId != Guid.Empty && guid != sampleId)
                        continue;

                    var allSampleRecords = new List<Record>();

                    var intervalRecords = new SortedList<DateTime, IList<Record>>();
                    var recordList = recordListMap[guid];
                    bufferHelper.GetRecordsForInterval(startDateTime,
                                                       endDateTime,
                                                       recordList, intervalRecords);

                    intervalRecords.Each(r =>
                    {
                        allSampleRecords.Append(r.Value);
                        recordList.Remove(r.Key);
                    });

                    if (recordList.Count == 0)
                    {
                        recordListMap.TryRemove(guid, out var subDictRemoved);
                    }

                    if ((fileType == CrashFileTypes.FastTrend) || (fileType == CrashFileTypes.WaveformFastTrend))
                    {
                        IList<Record> movingAverageRecords = new List<Record>();

                        var ftList = new FastTrendList(allSampleRecords.OfType<IFastTrend>().ToList());
                        movingAverageRecords.Append(ftList.Compress(fileTimeHelper).ToList().ConvertAll(ft => ft as Record));
                        allRecords.Append(movingAverageRecords);
                    }
                    else
                    {
                        allRecords.Append(allSampleRecords);
                    }
                }

                updatedCount += WriteData(allRecords, startDateTime, fileType, string.Empty, writers);
            }

            return updatedCount;
        }

        private int UpdateForEach(DateTime sampleTime,
                                 ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> recordDict,
                                 CrashFileTypes fileType,
                                 Guid specificGuid,
                                 IList<IBufferedDataWriter> writers)
        {
            var updatedCount = 0;

            if (!fileTimeHelper.IsNotNull())
                return updatedCount;

            var fileTime = fileTimeHelper.GetFileTime(sampleTime);
            var startDateTime = fileTimeHelper.GetMinTimeForInterval(fileTime);
            var endDateTime = fileTimeHelper.GetMaxTimeForInterval(fileTime);

            foreach (var guid in recordDict.Keys.ToList())
            {
                if (specificGuid != Guid.Empty && guid != specificGuid)
                    continue;

                var allRecords = new List<Record>();
                var intervalRecords = new SortedList<DateTime, IList<Record>>();
                var recordList = recordDict[guid];
                
                bufferHelper.GetRecordsForInterval(startDateTime,
                                                   endDateTime,
                                                   recordList, intervalRecords)
                                  .Values.Each(idv => allRecords.Append(idv));

                intervalRecords.Each(r => recordList.Remove(r.Key));

                if (recordList.Count == 0)
                {
                    recordDict.TryRemove(guid, out var subDictRemoved);
                }

                updatedCount += WriteData(allRecords, startDateTime, fileType, guid.ToString(), writers);
            }

            return updatedCount;
        }

        private int WriteData(IList<Record> data, DateTime timestamp, CrashFileTypes fileType, string description, IList<IBufferedDataWriter> writers)
        {
            var updatedCount = 0;

            lock (writersLock)
            {

                foreach (var writer in writers)
                {
                    if (!writer.IsNotNull() || data.Count <= 0)
                        continue;

                    //switch Measurement Id to Waveform Id so we can do wf data versioning
                    foreach (var measToWfPair in rackMap.MeasurementToWaveformIdList())
                    {
                        foreach (var rec in data.Where(rec => rec.Id == measToWfPair.Item1))
                        {
                            rec.Id = measToWfPair.Item2;
                        }
                    }

                    var compressedDescription = description;

                    //waveform filename issue
                    if (description.IsNotNullOrEmpty())
                    {
                        try
                        {
                            var wfGuid = Guid.Empty;
                            var measGuid = Guid.Parse(description);

                            if (rackMap.TryGetWaveformId(measGuid, out wfGuid))
                            {
                                compressedDescription = wfGuid.ToString();
                            }
                        }
                        catch(Exception e)
                        {
                            e.Log("Failed to parse description to guid: " + description);
                        }
                    }

                    writer.WriteData(writer.DatabaseName, fileType, data,
                                     timestamp, timestamp, compressedDescription);
                }
            }

            return updatedCount;
        }

        public IList<Record> GetConfiguration()
        {
            return configRecords.ToList();
        }

        public IList<TimeSeriesData> GetValue(CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTimeUtc)
        {
            IList<TimeSeriesData> retVal = new List<TimeSeriesData>();

            if (fileTimeHelper.IsNull())
            {
                return retVal;
            }

            if (dataBufferMap.TryGetValue(fileType, out var dataBuffer))
            {
                if (fileType == CrashFileTypes.FastTrend)
                {
                    retVal = GetValueFastTrend(idList, dataBuffer, sampleTimeUtc);
                }
                else if ((fileType == CrashFileTypes.Waveform) && 
                         dataBufferMap.TryGetValue(CrashFileTypes.FastTrend, out var fastTrendDataBuffer))
                {
                    retVal = GetValueWaveform(idList, dataBuffer, fastTrendDataBuffer, sampleTimeUtc);
                }
            }

            return retVal;
        }

        private IList<TimeSeriesData> GetValueWaveform(IList<CacheId> idList,
            ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> dataBuffer,
            ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> fastTrendDataBuffer,
            DateTime sampleTime)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();

            var idWFList = idList.Where(id => !DataReference.IsSpeed(id.RelationshipTypeId)).ToList();
            var idSpeedList = idList.Where(id => DataReference.IsSpeed(id.RelationshipTypeId)).ToList();

            idWFList.Each(id =>
            {
                var tsd = GetValue(dataBuffer, CrashFileTypes.Waveform, id, sampleTime);

                if (tsd.IsNotNull())
                {
                    result.Add(tsd);

                    if (tsd.Points.Count > 0)
                    {   
                        tsd.SetWaveformStatus(configRecords, GetValues);

                        idSpeedList.Each(assId =>
                        {
                            var ss = GetValues(fastTrendDataBuffer, CrashFileTypes.FastTrend, assId, tsd.Points[0].TimeValue,
                                               tsd.Points[tsd.Points.Count - 1].TimeValue, 2, DataRetrievalAlgorithm.PlotValues);

                            if (ss.IsNotNull())
                            {
                                result.Add(ss);
                            }
                        });
                    }
                }
            });

            return result;
        }

        private IList<TimeSeriesData> GetValuesWaveform(IList<CacheId> idList,
                                                        ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> dataBuffer,
                                                        ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> fastTrendDataBuffer,
                                                        DateTime startTime, DateTime endTime,
                                                        int maxValues, DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();

            var idWFList = idList.Where(id => !DataReference.IsSpeed(id.RelationshipTypeId)).ToList();
            var idSpeedList = idList.Where(id => DataReference.IsSpeed(id.RelationshipTypeId)).ToList();

            idWFList.Each(id =>
            {
                if (!cancelToken.IsCancellationRequested)
                {
                    var tsd = GetValues(dataBuffer, CrashFileTypes.Waveform, id, startTime, endTime, maxValues, algorithm);

                    if (tsd.IsNotNull())
                    {
                        result.Add(tsd);

                        if (tsd.Points.Count > 0)
                        {
                            tsd.SetWaveformStatus(configRecords, GetValues);

                            idSpeedList.Each(assId =>
                            {
                                var ss = GetValues(fastTrendDataBuffer, CrashFileTypes.FastTrend, assId, tsd.Points[0].TimeValue,
                                                   tsd.Points[tsd.Points.Count - 1].TimeValue, 1024, DataRetrievalAlgorithm.PlotValues);

                                if (ss.IsNotNull())
                                {
                                    result.Add(ss);
                                }
                            });
                        }
                    }
                }
            });

            return result;
        }

        private IList<TimeSeriesData> GetValueFastTrend(IList<CacheId> idList,
            ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> dataBuffer,
            DateTime sampleTime)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();

            idList.Each(id =>
            {
                var tsd = GetValue(dataBuffer, CrashFileTypes.FastTrend, id, sampleTime);

                if (tsd.IsNotNull())
                {
                    result.Add(tsd);
                }
            });

            return result;
        }

        private IList<TimeSeriesData> GetValuesFastTrend(IList<CacheId> idList,
                                                        ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> dataBuffer,
                                                        DateTime startTime, DateTime endTime,
                                                        int maxValues, DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();

            idList.Each(id =>
            {
                if (!cancelToken.IsCancellationRequested)
                {
                    var tsd = GetValues(dataBuffer, CrashFileTypes.FastTrend, id, startTime, endTime, maxValues, algorithm);

                    if (tsd.IsNotNull())
                    {
                        result.Add(tsd);
                    }
                }
            });

            return result;
        }

        public IList<TimeSeriesData> GetValues(CrashFileTypes fileType, IList<CacheId> idList,
                                               DateTime startTimeUtc, DateTime endTimeUtc, int maxValues, 
                                               DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();

            if (fileTimeHelper.IsNull())
            {
                return result;
            }

            if (dataBufferMap.TryGetValue(fileType, out var dataBuffer))
            {
                if (fileType == CrashFileTypes.FastTrend)
                {
                    result = GetValuesFastTrend(idList, dataBuffer, startTimeUtc, endTimeUtc, maxValues, algorithm, cancelToken);
                }
                else if ((fileType == CrashFileTypes.Waveform) && 
                         dataBufferMap.TryGetValue(CrashFileTypes.FastTrend, out var fastTrendDataBuffer))
                {
                    result = GetValuesWaveform(idList, dataBuffer, fastTrendDataBuffer, startTimeUtc, endTimeUtc, maxValues, algorithm, cancelToken);
                }
            }

            return result;
        }

        public int GetValueCount(CrashFileTypes fileType, CacheId id, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            var retVal = 0;
            
            if (fileTimeHelper.IsNull())
            {
                return retVal;
            }

            if (dataBufferMap.TryGetValue(fileType, out var dataBuffer))
            {
                if (GetTypeCountByRecord(fileType))
                {
                    if (dataBuffer.TryGetValue(id.Id, out var assetDict))
                    {
                        retVal = assetDict.Where(r => (r.Key >= startTimeUtc) && (r.Key <= endTimeUtc)).Count();
                    }
                }
                else
                {
                    var ts = GetValues(dataBuffer, fileType, id, startTimeUtc, endTimeUtc, int.MaxValue, DataRetrievalAlgorithm.Recorded);

                    if (ts.IsNotNull() && ts.Points.IsNotNull())
                    {
                        retVal = ts.Points.Count;
                    }
                }
            }
            
            return retVal;
        }

        public DateTime GetMinDataTime(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeRangeUtc, DateTime endTimeRangeUtc)
        {
            var retVal = startTimeRangeUtc;

            if (fileTimeHelper.IsNull())
            {
                return retVal;
            }

            var bufferedData = dataBufferMap[fileType];
            var minStartTime = DateTime.MaxValue;

            idList.Each(id => minStartTime = minStartTime.Min(bufferHelper.GetEarliestSample(bufferedData, id.Id)));

            retVal = startTimeRangeUtc.Max(minStartTime);

            return retVal;
        }


        private TimeSeriesData GetValue(IDictionary<Guid, SortedList<DateTime, IList<Record>>> dataBuffer,
                                        CrashFileTypes fileType, CacheId id, DateTime sampleTime)
        {
            TimeSeriesData timeSeriesData = null;

            if (dataBuffer.IsNotNull())
            {
                if (fileType == CrashFileTypes.FastTrend)
                {
                    if (dataBuffer.TryGetValue(id.Id, out var subDict))
                    {
                        var prevRecord = subDict.LastOrDefault(r => r.Key.ToUniversalTime() <= sampleTime.ToUniversalTime());
                        var nextRecord = subDict.FirstOrDefault(r => r.Key.ToUniversalTime() >= sampleTime.ToUniversalTime());

                        var prevFt = prevRecord.IsNotNull() ? prevRecord.Value?.OfType<IFastTrend>().FirstOrDefault() : null;
                        var nextFt = nextRecord.IsNotNull() ? nextRecord.Value?.OfType<IFastTrend>().FirstOrDefault() : null;

                        timeSeriesData = new TimeSeriesData(id, Range<DateTime>.Create(sampleTime, sampleTime), sampleTime)
                        {
                            Points = new List<NormevexValue>()
                            {
                                new FastTrendList(new List<IFastTrend>() { prevFt, nextFt })
                                                    .FindSample(sampleTime, interpolationToleranceSeconds)
                            }
                        };
                    }
                }
                else if (fileType == CrashFileTypes.Waveform)
                {
                    if (dataBuffer.TryGetValue(id.Id, out var subDict))
                    {
                        var prevRecord = subDict.LastOrDefault(r => r.Key.ToUniversalTime() <= sampleTime.ToUniversalTime());
                        
                        var prevWF = prevRecord.IsNotNull() ? prevRecord.Value?.OfType<WaveformData>().FirstOrDefault() : null;
                       
                        timeSeriesData = new TimeSeriesData(id, Range<DateTime>.Create(sampleTime, sampleTime), sampleTime)
                        {
                            Points = dataTranslatorHelper.WaveformToNormevexValues(prevWF)
                        };
                    }
                }
            }

            return timeSeriesData;
        }

        private float GetExceptionDeviation(CacheId id)
        {
            return excDevCache.Check("ExceptionDeviation", id, (cid) =>
            {
                var retVal = 0.0f;

                var records = GetConfiguration();
                var meas = (Measurement) records.FirstOrDefault(rec =>
                                                               (rec is Measurement) &&
                                                               (rec.Id == cid.Id));
                if (meas.IsNotNull())
                {
                    var excDevice = new ExceptionDeviationHelper().CreateExceptionDeviation(meas, records);

                    if(excDevice.IsNotNull())
                    {
                        retVal = excDevice.ExceptionDeviation;
                    }
                }

                return retVal;
            });
        }

        private TimeSeriesData GetValues(IDictionary<Guid, SortedList<DateTime, IList<Record>>> dataBuffer,
                                       CrashFileTypes fileType, CacheId id,
                                       DateTime startTime, DateTime endTime, int maxValues, DataRetrievalAlgorithm algorithm)
        {
            if (dataBuffer.IsNull())
            {
                return null;
            }

            TimeSeriesData result = null;

            if (fileType == CrashFileTypes.FastTrend)
            {
                if (dataBuffer.TryGetValue(id.Id, out var subDict))
                {
                    var retList = subDict.Where(r => r.Key >= startTime && r.Key <= endTime)
                                         .SelectMany(ft => ft.Value.OfType<IFastTrend>()).ToList();

                    IList<NormevexValue> ftPoints = new List<NormevexValue>();

                    if (algorithm == DataRetrievalAlgorithm.PlotValues)
                    {
                        var excDev = GetExceptionDeviation(id);
                        ftPoints = new FastTrendList(retList).FindRange(startTime, endTime, algorithm, excDev, maxValues);
                    }
                    else
                    {
                        foreach (var ft in retList)
                        {
                            var ftValues = ft.GetAll().Take(maxValues).ToList();

                            if (ftPoints.Count + ftValues.Count <= maxValues)
                            {
                                ftPoints.Append(ftValues);
                            }
                            else
                            {
                                ftPoints.Append(ftValues.Take(maxValues - ftPoints.Count));
                                break;
                            }    
                        }
                    }
                     
                    result = new TimeSeriesData(id, Range<DateTime>.Create(startTime, endTime), startTime)
                    {
                        Points = ftPoints
                    };
                }
            }
            else if (fileType == CrashFileTypes.Waveform)
            {
                if (dataBuffer.TryGetValue(id.Id, out var subDict))
                {
                    var retList = subDict.Where(r => r.Key >= startTime && r.Key <= endTime)
                                         .SelectMany(wf => wf.Value.OfType<WaveformData>()).ToList();

                    result = new TimeSeriesData(id, Range<DateTime>.Create(startTime, endTime), startTime)
                    {
                        Points = dataTranslatorHelper.WaveformToNormevexValuesRange(retList.Take(maxValues).ToList())
                    };
                }
            }
            else if ((fileType == CrashFileTypes.Event) || (fileType == CrashFileTypes.Reference))
            {
                if (dataBuffer.TryGetValue(id.Id, out var subDict))
                {
                    var retList = subDict.Where(r => r.Key >= startTime && r.Key <= endTime)
                                        .ToList().ConvertAll(ev => ev.Value as Record);

                    result = new TimeSeriesData(id, Range<DateTime>.Create(startTime, endTime), startTime)
                    {
                        Points = dataTranslatorHelper.RecordToNormevexValuesRange(retList, startTime.Kind)
                    };
                }
            }

            return result;
        }
        #endregion

        #region  - Utility Generator Methods
        ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>>
               GetFastTrendData(ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> ftBuffer, bool isIness)
        {
            var retVal = new ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>>();

            foreach (var subList in ftBuffer.ToArray())
            {
                if (isIness && rackMap.TryGetWaveformId(subList.Key, out var wfId) ||
                   (!isIness && (rackMap.TryGetWaveformId(subList.Key, out wfId) == false)))
                {
                    retVal[subList.Key] = subList.Value;
                }
            }

            return retVal;
        }
        #endregion

        #region IBufferedDataRetrieval - Methods/Properties
        public void Start()
        {
        }

        public string RackName { get; private set; }

        public string DatabaseName { get; private set; }

        public void Initialize(string databaseName, string rackName)
        {
            DatabaseName = databaseName;
            RackName     = rackName;
        }

        public string Error { get; private set; }

        public void CloseReader()
        {
            DatabaseName = string.Empty;

            excDevCache.Clear();
        }

        public IList<string> GetInformationItems()
        {
            return new List<string>();
        }

        public MemoryStream GetInformation(string itemName)
        {
            return null;
        }

        public IList<Range<DateTime>> GetFileIntervals(in Guid<IAsset> rackId)
        {
            return new List<Range<DateTime>>();
        }

        public bool IsActive()
        {
            return DatabaseName.IsNotNullOrEmpty();
        }

        IList<Range<DateTime>> IBufferedDataRetrieval.GetFileIntervals(in Guid<IAsset> rackId)
        {
            return GetFileIntervals(in rackId);
        }
        #endregion
    }
}
