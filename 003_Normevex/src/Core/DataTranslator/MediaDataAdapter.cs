/*
 * Reads and writes crash data through an IMediaReaderWriter and turns its data files into Record
 * lists. Writes, deletes and item listings go straight to the media. The fast trend and waveform
 * readers first pick the files around a time range. They load each file through OpenDataFile into
 * one of two record caches, then filter, sort and trim the records for the caller. A shared lock
 * hands out one lock object per file, and per measurement for waveforms, so each file is loaded
 * under its own lock while other files load in parallel. Close shuts the media and empties both
 * caches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.DataTranslator {
    public class MediaDataAdapter : IMediaDataAdapter {
        /// <summary>
        /// When true, the three GetAll readers time themselves with Log.Start and Log.Lap under
        /// their own labels.
        /// </summary>
        public bool instrumentDataHelper { get; set; } = false;

        /// <summary>
        /// Reads and sets the MaximumSize of staticDataCache, which holds whole fast trend files.
        /// </summary>
        public int StaticDataCacheSize {
            get => staticDataCache.MaximumSize;
            set => staticDataCache.MaximumSize = value;
        }

        /// <summary>
        /// Reads and sets the MaximumSize of wfDataCache, which holds waveform records per file and
        /// measurement.
        /// </summary>
        public int DynamicDataCacheSize {
            get => wfDataCache.MaximumSize;
            set => wfDataCache.MaximumSize = value;
        }

        /// <summary>
        /// Held only briefly: to create entries in the two lock maps and to write the shared
        /// sortedResult. It is never held while a file is loaded.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// One lock object per fast trend file time id. Every measurement shares it because a fast
        /// trend file is cached whole under Guid.Empty.
        /// </summary>
        private readonly IDictionary<CrashFileTimeId, object> _staticCacheLockMap = new ConcurrentDictionary<CrashFileTimeId, object>();
        /// <summary>
        /// Two levels, time id then measurement id, matching the waveform cache key, so different
        /// measurements in the same file load independently.
        /// </summary>
        private readonly IDictionary<CrashFileTimeId, IDictionary<Guid, object>>_dynamicCacheLockMap = new ConcurrentDictionary<CrashFileTimeId, IDictionary<Guid, object>>();
        private readonly IMediaReaderWriter crashMedia;
        /// <summary>
        /// The key text comes from the type name, the Guid, and the base and interval times joined
        /// as Type_Guid_Base::Interval. The string argument is not used, so the
        /// "GetFastTrend"/"GetWaveformData" labels passed to Check do not change the key.
        /// </summary>
        private readonly Cache<IList<Record>, string, Tuple<CrashFileTypes, Guid, CrashFileTimeId>> wfDataCache
            = new Cache<IList<Record>, string, Tuple<CrashFileTypes, Guid, CrashFileTimeId>>((tupleOfCftGFt, s) =>
                $"{Enum.GetName(typeof(CrashFileTypes), tupleOfCftGFt.Item1)}_{tupleOfCftGFt.Item2.ToString()}_{tupleOfCftGFt.Item3.BaseTime.ToString()}::{tupleOfCftGFt.Item3.IntervalTime.ToString()}",
                30, true);

        private readonly Cache<IList<Record>, string, Tuple<CrashFileTypes, Guid, CrashFileTimeId>> staticDataCache
            = new Cache<IList<Record>, string, Tuple<CrashFileTypes, Guid, CrashFileTimeId>>((tupleOfCftGFt, s) =>
                    $"{Enum.GetName(typeof(CrashFileTypes), tupleOfCftGFt.Item1)}_{tupleOfCftGFt.Item2.ToString()}_{tupleOfCftGFt.Item3.BaseTime.ToString()}::{tupleOfCftGFt.Item3.IntervalTime.ToString()}",
                25, true);

        public MediaDataAdapter(IMediaReaderWriter crashReaderWriter) {
            crashMedia = crashReaderWriter;
        }

        /// <summary>
        /// Leaves crashMedia null. Only ClearCrashFile, WriteConfigData and WriteCrashData check
        /// for that; the other members dereference it directly.
        /// </summary>
        public MediaDataAdapter() {
        }

        public bool Save(string fileName) {
            return crashMedia.Save(fileName);
        }

        public void Delete() {
            crashMedia.Delete();
        }

        public IList<string> GetInformationItems() {
            return crashMedia.GetEntries();
        }

        public MemoryStream GetInformation(string itemName) {
            return crashMedia.GetStream(itemName);
        }

        public bool ClearCrashFile(CrashFileTypes crashType) {
            // Returns false without touching the media when none was supplied.
            return crashMedia.IsNotNull() && crashMedia.ClearStreamFile(crashType);
        }

        public void WriteInformation(Stream infoStream, string infoName) {
            crashMedia.SaveStream(infoStream, infoName);
        }

        public void WriteConfigData(Stream configStream) {
            if (crashMedia.IsNotNull()) {
                crashMedia.SaveCrashConfigFile(configStream);
            }
        }

        public void WriteCrashData(DateTime sampleTime, CrashFileTypes crashType, Stream dataStream, string description) {
            if (crashMedia.IsNotNull() && crashMedia.FileTimeHelper.IsNotNull()) {
                // The sample time is mapped to a file time id, so the stream is stored in the file
                // that covers that moment. Nothing is written if the media or its FileTimeHelper
                // is missing.
                var crashFileId = crashMedia.FileTimeHelper.GetFileTime(sampleTime);
                crashMedia.SaveDataStreamFile(crashFileId, crashType, description, dataStream);
            }
        }

        /// <summary>
        /// Returns fast trend records for the given ids from every file touching the range, plus
        /// the neighbouring files. Records are not clipped to startTime/endTime. A cancel request
        /// skips the remaining files and returns what was gathered so far.
        /// </summary>
        public IList<IFastTrend> GetFtFileContents(IList<Guid> idList, DateTime startTime, DateTime endTime, CancellationTokenSource cancelToken) {
            var sortedResult = new SortedList<DateTime, IList<IFastTrend>>();
            IList<IFastTrend> result = new List<IFastTrend>();
            crashMedia.GetFilesIncludingPreviousAndNext(CrashFileTypes.FastTrend, string.Empty, startTime, endTime).RunForEach(ftFileId => {
                if (cancelToken.IsCancellationRequested == false) {
                    object saveLock = null;
                    var crashFileTimeId = CrashFileTimeId.Create(ftFileId.BaseTime, ftFileId.IntervalTime);
                    // Lock objects are created under _lock so two callers for the same file end up
                    // sharing a single object.
                    lock(_lock) {
                        if (_staticCacheLockMap.TryGetValue(crashFileTimeId, out saveLock) == false) {
                            saveLock = new object();
                            _staticCacheLockMap[crashFileTimeId] = saveLock;
                        }
                    }
                    IList<Record> list = new List<Record>();
                    // Only one caller at a time runs Check for this file, so a file is not parsed
                    // twice by concurrent callers.
                    lock (saveLock) {
                        list = staticDataCache.Check("GetFastTrend",
                            Tuple.Create(CrashFileTypes.FastTrend,
                                Guid.Empty, crashFileTimeId),
                            get => {
                                // The loader concatenates every record set OpenDataFile yields for
                                // the file into one list for the cache.
                                IList<Record> records = new List<Record>();
                                foreach (var rSet in OpenDataFile(ftFileId, CrashFileTypes.FastTrend, string.Empty)) {
                                    records.Append(rSet);
                                }
                                return records;
                            });
                    }
                    // The cached list holds all measurements, so it is filtered to idList here,
                    // each time it is read.
                    var data = list.OfType<IFastTrend>().Where(ft => idList.Contains(ft.Id)).OrderBy(ft => ft.TimestampBase).ToList();
                    // Trims trailing samples that make a record's Duration negative before the
                    // data is returned.
                    VerifyAndFixFastTrendData(data);

                    // sortedResult is shared across the per-file callbacks, so writes go through
                    // _lock. Files with the same minimum interval time overwrite each other, and
                    // data is dropped when FileTimeHelper is missing.
                    lock (_lock) {
                        if (crashMedia.FileTimeHelper.IsNotNull()) {
                            sortedResult[crashMedia.FileTimeHelper.GetMinTimeForInterval(ftFileId)] = data;
                        }
                    }
                }
            }, false);

            // SortedList keeps keys in ascending time, so the flattened result is ordered file by
            // file, and by TimestampBase within a file.
            sortedResult.Each(r => result.Append(r.Value));
            return result;
        }

        /// <summary>
        /// Returns waveforms of one measurement whose start lies in [startTime, stopTime].
        /// Otherwise it returns the one just before startTime, or, for PlotValues only, the
        /// earliest one found.
        /// </summary>
        public IList<WaveformData> GetWaveformCrashData(Guid measurementRecordId, DateTime startTime, DateTime stopTime, DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken) {
            IList<WaveformData> result = new List<WaveformData>();
            IList<WaveformData> list = new List<WaveformData>();
            var measurementIdString = measurementRecordId.ToString();
            var filesToOpen = crashMedia.GetFilesIncludingPreviousAndNext(CrashFileTypes.Waveform, measurementIdString, startTime, stopTime);
            // With no file in range, the nearest file before startTime and the nearest after
            // stopTime are read instead, so a fallback waveform can still be found.
            if (filesToOpen.Count == 0) {
                filesToOpen.Append(crashMedia.GetClosestPreviousFile(CrashFileTypes.Waveform, measurementIdString, startTime));
                filesToOpen.Append(crashMedia.GetClosestNextFile(CrashFileTypes.Waveform, measurementIdString, stopTime));
            }
            foreach (var wfFileId in filesToOpen) {
                if (cancelToken.IsCancellationRequested == false) {
                    IDictionary<Guid, object> _wfCacheMap = null;
                    object saveLock = null;
                    var crashFileTimeId = CrashFileTimeId.Create(wfFileId.BaseTime, wfFileId.IntervalTime);
                    // Creates the per-time-id map, then the per-measurement lock inside it, both
                    // under _lock so concurrent callers share the same objects.
                    lock (_lock)
                    {
                        if (_dynamicCacheLockMap.TryGetValue(crashFileTimeId, out _wfCacheMap) == false) {
                            _wfCacheMap = new ConcurrentDictionary<Guid, object>();
                            _dynamicCacheLockMap[crashFileTimeId] = _wfCacheMap;
                        }

                        if (_wfCacheMap.TryGetValue(measurementRecordId, out saveLock) == false) {
                            saveLock = new object();
                            _wfCacheMap[measurementRecordId] = saveLock;
                        }
                    }
                    IList<Record> records = new List<Record>();
                    lock (saveLock) {
                        // The key includes the measurement id, and the loader opens the file
                        // qualified by that id, so each measurement's data is cached separately.
                        records = wfDataCache.Check("GetWaveformData",
                            Tuple.Create(CrashFileTypes.Waveform, measurementRecordId, crashFileTimeId),
                            get => {
                                IList<Record> recordSet = new List<Record>();
                                foreach (var rSet in OpenDataFile(wfFileId, CrashFileTypes.Waveform, measurementRecordId.ToString())) {
                                    recordSet.Append(rSet);
                                }
                                return recordSet;
                            });
                    }
                    // Keeps only this measurement's WaveformData, dropping other record types the
                    // file may contain.
                    list.Append(records.OfType<WaveformData>().Where(wd => wd.Id == measurementRecordId).ToList());
                }
            }
            // TimeStamps[0] is a tick offset from FastTrendData.BaseTime. Every waveform needs at
            // least one timestamp for this sort and the checks below.
            var sortedResult = list.OrderBy(wf => wf.TimeStamps[0]).ToList();
            sortedResult.Each(wfData => {
                // Both bounds are inclusive: a waveform starting exactly at startTime or stopTime
                // is kept.
                if (FastTrendData.BaseTime.AddTicks(wfData.TimeStamps[0]) >= startTime) {
                    if (FastTrendData.BaseTime.AddTicks(wfData.TimeStamps[0]) <= stopTime) {
                        result.Append(wfData);
                    }
                }
            });
            // Example: starts at 10:00, 10:05 and 10:20 with range 10:06–10:10 give no match, so
            // 10:05 is returned. With range 09:00–09:30, nothing precedes the range, so only
            // PlotValues returns 10:00 and other algorithms return an empty list.
            if (result.Count == 0) {
                WaveformData wfd = sortedResult.LastOrDefault(wfData
                    => (FastTrendData.BaseTime.AddTicks(wfData.TimeStamps[0]) < startTime));
                if (wfd.IsNotNull()) {
                    result.Add(wfd);
                } else if (algorithm == DataRetrievalAlgorithm.PlotValues) {
                    WaveformData earliestWaveform = sortedResult.FirstOrDefault();
                    if(earliestWaveform.IsNotNull())
                        result.Add(earliestWaveform);
                }

            }
            return result;
        }

        /// <summary>
        /// A lazy iterator that yields one record list per stream the media returns for the file,
        /// skipping null streams.
        /// </summary>
        private IEnumerable<IList<Record>> OpenDataFile(IFileTimeId fileId, CrashFileTypes fileType, string fileQualifier) {
            foreach (var fileStream in crashMedia.GetDataStream(fileId, fileType, fileQualifier)) {
                if (fileStream.IsNotNull()) {
                    // Because of the yield inside using, each stream is disposed when the caller
                    // asks for the next item or ends the loop, not before its records are handed
                    // out.
                    using (fileStream) {
                        var eneFile = new MetFile(MetFileType.Data);
                        var eneStream = eneFile.Validate(fileStream, false);
                        yield return eneStream.ToObjects();
                    }
                }
            }
        }


        /// <summary>
        /// Reads the crash configuration file into records. A missing stream gives an empty list.
        /// </summary>
        public IList<Record> GetConfiguration() {
            IList<Record> result = new List<Record>();
            Log.It(LogAt.Debug, nameof(MediaDataAdapter) + "::GetConfiguration", () =>
            {
                try {
                    // A using statement on a null stream is legal in C#; the null check inside
                    // decides whether anything is parsed.
                    using (var configFileStream = crashMedia.GetConfigStream()) {
                        if (configFileStream.IsNotNull()) {
                            var configFile = new MetFile(MetFileType.CrashConfig);
                            var configStream = configFile.Validate(configFileStream, false);
                            result.Append(configStream.ToObjects());
                        }
                    }
                }
                catch (Exception x) {
                    // Errors are logged and swallowed, so the caller gets whatever was appended
                    // before the failure, often an empty list.
                    x.Log("Failed to open configuration file.");
                }
            });
            return result;
        }

        /// <summary>
        /// Merges every reference file into one list, keeping the first record seen for each Id and
        /// skipping nulls. Cancellation skips the remaining files.
        /// </summary>
        public IList<Record> GetAllReferenceData(CancellationTokenSource cancelToken) {
            if (instrumentDataHelper) {
                Log.Start("GetAllReferenceData");
            }
            IList<Record> result = new List<Record>();
            foreach (var refFileId in crashMedia.GetFilesOfType(CrashFileTypes.Reference, string.Empty)) {
                if (cancelToken.IsCancellationRequested == false) {
                    IList<Record> refDataFile = new List<Record>();
                    foreach (var rSet in OpenDataFile(refFileId, CrashFileTypes.Reference, string.Empty))
                        refDataFile.Append(rSet);

                    foreach (var refData in refDataFile) {
                        // Example: if files A and B both hold Id X, A is read first, so A's X is
                        // kept and B's is ignored. Each check scans the whole result.
                        if (refData.IsNotNull() && result.Any(rd => rd.Id == refData.Id) == false) {
                            result.Add(refData);
                        }
                    }
                }
            }
            if (instrumentDataHelper) {
                Log.Lap("GetAllReferenceData", "Get Reference Data", true);
            }
            return result;
        }

        /// <summary>
        /// Collects IFastTrend records from every fast trend group file, without cancellation and
        /// without removing duplicates.
        /// </summary>
        public IList<IFastTrend> GetAllFastTrendGroupData() {
            if (instrumentDataHelper) {
                Log.Start("GetAllFastTrendGroupData");
            }

            IList<IFastTrend> result = new List<IFastTrend>();
            foreach (var ftgFileId in crashMedia.GetFilesOfType(CrashFileTypes.FastTrendGroup, string.Empty)) {
                IList<Record> ftgData = new List<Record>();
                foreach (var rSet in OpenDataFile(ftgFileId, CrashFileTypes.FastTrendGroup, string.Empty))
                    ftgData.Append(rSet);
                result.Append(ftgData.OfType<IFastTrend>().ToList());
            }
            if (instrumentDataHelper) {
                Log.Lap("GetAllFastTrendGroupData", "Get FastTrend Group Data", true);
            }

            return result;
        }

        /// <summary>
        /// Concatenates all records from every event file, of any record type and without removing
        /// duplicates. Cancellation skips the remaining files.
        /// </summary>
        public IList<Record> GetAllEventData(CancellationTokenSource cancelToken) {
            if (instrumentDataHelper) {
                Log.Start("GetEventCrashData");
            }
            IList<Record> result = new List<Record>();
            foreach (var evntFileId in crashMedia.GetFilesOfType(CrashFileTypes.Event, string.Empty)) {
                if (cancelToken.IsCancellationRequested == false) {
                    IList<Record> eventData = new List<Record>();
                    foreach (var rSet in OpenDataFile(evntFileId, CrashFileTypes.Event, string.Empty))
                        eventData.Append(rSet);
                    result.Append(eventData);
                }
            }
            if (instrumentDataHelper) {
                Log.Lap("GetEventCrashData", "Get Event Data", true);
            }
            return result;
        }

        /// <summary>
        /// Closes the media first, then empties both record caches so later reads load from files
        /// again.
        /// </summary>
        public void Close() {
            crashMedia.Close();
            wfDataCache.Clear();
            staticDataCache.Clear();
        }

        /// <summary>
        /// Each element is cast to FastTrendCompressedData by the foreach. Samples are removed from
        /// the end while Duration stays negative, and Duration is re-read after each removal.
        /// </summary>
        private void VerifyAndFixFastTrendData(IList<IFastTrend> fastTrendData) {
            foreach (FastTrendCompressedData ftd in fastTrendData) {
                if (ftd.IsNotNull()) {
                    while (ftd.Duration < 0) {
                        // The tick offset and data value share an index, so both lists are trimmed
                        // together. Example: with 5 offsets, index 4 is removed. If
                        // StatusIndexList ends in 4 or more, that status entry and its StatusList
                        // value are removed as well.
                        var lastIndex = ftd.TickOffsetList.Count - 1;
                        ftd.TickOffsetList.RemoveAt(lastIndex);
                        ftd.DataList.RemoveAt(lastIndex);
                        // The last status entry is checked only when StatusIndexList is not empty.
                        if (ftd.StatusIndexList.Count > 0 && ftd.StatusIndexList[ftd.StatusIndexList.Count - 1] >= lastIndex) {
                            var slLastIndex = ftd.StatusIndexList.Count - 1;
                            ftd.StatusIndexList.RemoveAt(slLastIndex);
                            ftd.StatusList.RemoveAt(slLastIndex);
                        }
                    }
                }
            }
        }
    }
}
