/*
 * Answers point and range queries for fast trend, waveform, event and reference data stored as
 * files under a folder that is derived from the configured database path. Initialize sets that
 * path and clears state, and categorization then maps each file type to files keyed by id and
 * interval time. Each query picks the files for its time window and reads their records, either
 * through a static reader pool shared by all instances or by direct reads. It then reduces the
 * records to TimeSeriesData per id. GetConfiguration fills CurrentConfigRecords, which exception
 * deviation, waveform status, the virtual rack configuration item and IsMyRack all read later, so
 * it must run after Initialize for those to see data. Most public methods hold _lock or catch and
 * log exceptions, returning empty results instead of throwing.
 */
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service.Adapter.File;
using Normevex.Core.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Guid = System.Guid;

namespace Normevex.Core.Service
{
    public class CMSHistoricalDatabaseReader : MediaBase, IBufferedDataRetrieval, IDataRetrievalEvents, IClientService
    {
        #region const
        /// <summary>
        /// Virtual item name: GetInformationItems lists it next to the real file keys, and
        /// GetInformation builds its content from CurrentConfigRecords instead of reading a file.
        /// </summary>
        public const string MPSRackConfigurationFile = "storeConfiguration.txt";
        /// <summary>
        /// Non-waveform range queries widen both ends by this many minutes when choosing files,
        /// unless the end is DateTime.MinValue or DateTime.MaxValue.
        /// </summary>
        private const int MinutesToExtendDataQuery = 1;
        /// <summary>
        /// Capacity given to the static ReaderPool; the pool is shared by every instance of this
        /// class in the process.
        /// </summary>
        private const int PoolSize = 600;
        #endregion

        #region fields
        protected readonly CategorizeDatabase DatabaseCategories;
        /// <summary>
        /// Configuration records from the last successful GetConfiguration; Initialize empties
        /// them. GetConfiguration replaces the list reference rather than clearing it in place.
        /// </summary>
        protected IList<Record> CurrentConfigRecords = new List<Record>();
        /// <summary>
        /// Static and process-wide: readers are created through whatever archiveReaderCreator holds
        /// when the pool needs a new one, and CloseInner or UnlockItems on any instance clears or
        /// removes entries for all instances.
        /// </summary>
        private static readonly Pool<IArchiveReader> ReaderPool = new Pool<IArchiveReader>((file) => archiveReaderCreator.Create(file), PoolSize, true);
        /// <summary>
        /// Set by every constructor call, so the most recently constructed instance decides how all
        /// pooled readers are created.
        /// </summary>
        private static IArchiveReaderCreator archiveReaderCreator;

        private readonly IFileTimeHelper fileNameTimeIdHelper;
        /// <summary>
        /// Seconds of tolerance passed to FastTrendList.FindSample; the default 14400 is four
        /// hours. The constructor replaces it with one file interval when a file-name time helper
        /// is supplied, e.g. 60 minutes per interval gives 3600.
        /// </summary>
        private readonly int interpolationToleranceSeconds = 14400;

        /// <summary>
        /// Caches exception deviation per CacheId, with the key taken from the id's Guid text, so
        /// values computed from one configuration stay in place until CloseReader clears the cache.
        /// </summary>
        private readonly Cache<float, string, CacheId> excDevCache =
            new Normevex.Core.Model.Cache<float, string, CacheId>((cid, s) => cid.Id.ToString(), 100, true);

        #endregion

        #region constructor
        /// <summary>
        /// fileContentTimeService goes to the base class as its time helper, while
        /// fileNameTimeService drives file-interval math here (query time rounding, interval bounds
        /// in GetApplicableFiles and the interpolation tolerance).
        /// </summary>
        public CMSHistoricalDatabaseReader(IFileTimeHelper fileNameTimeService, IFileTimeHelper fileContentTimeService, IArchiveReaderCreator archiveReaderCreator, string nameId)
            : base(nameId, fileContentTimeService)
        {
            CMSHistoricalDatabaseReader.archiveReaderCreator = archiveReaderCreator;
            DatabaseCategories = new CategorizeDatabase(nameId);
            fileNameTimeIdHelper = fileNameTimeService;
            if (fileNameTimeIdHelper.IsNotNull())
            {
                interpolationToleranceSeconds = fileNameTimeIdHelper.MinutesPerInterval * 60;
            }
            NumberOfWeeksToCache = 1;
        }
        #endregion

        #region IDataRetrieval interface
        /// <summary>
        /// Recomputed on each read, so it follows the current database name after Initialize.
        /// </summary>
        public string NameId => nameId + " CMSHistoricalDatabase: " + DatabaseName;

        public int NumberOfWeeksToCache { get; set; }

        public string DatabaseName => CrashFileName;

        public string RackName { get; internal set; }

        public bool UseRackName { get; set; }

        public CategorizeDatabase FileMap => DatabaseCategories;

        /// <summary>
        /// Only a change of database name (compared ignoring case) triggers a reset; calling again
        /// with the same name leaves RackName unchanged, even if rackName differs.
        /// </summary>
        public void Initialize(string databaseName, string rackName)
        {
            lock (_lock)
            {
                if (String.Compare(CrashFileName, databaseName, StringComparison.CurrentCultureIgnoreCase) != 0)
                {
                    Log.AtInfo("Initializing CMS Reader (" + NameId + ").  Was: " + CrashFileName + " Is: " + databaseName);
                    // Closing first drops every pooled reader and the file categories that belong
                    // to the previous database, before the new reference is set.
                    CloseInner();
                    RackName = rackName;
                    SetFileReference(databaseName, true);
                    // Configuration belongs to the old database; callers must call
                    // GetConfiguration again before config-dependent queries see records.
                    CurrentConfigRecords.Clear();
                }
            }
        }

        public string Error { get; private set; }

        /// <summary>
        /// Clears the exception-deviation cache before closing, so deviations are recomputed from
        /// fresh configuration after a later Initialize.
        /// </summary>
        public void CloseReader()
        {
            lock (_lock)
            {
                Log.AtInfo("Closing CMS Reader: " + CrashFileName);
                excDevCache.Clear();
                Close();
            }
        }


        protected override void CloseInner()
        {
            lock (_lock)
            {
                // ReaderPool is static, so this also drops readers that other instances have open.
                ReaderPool.Clear();
                DatabaseCategories.Close();
                Log.AtInfo("CMS Media Reader Closed");
            }
        }

        /// <summary>
        /// Treats the database path as a placeholder file whose name without extension is the data
        /// folder beside it, e.g. "root/db.ext" gives "root/db". A null or empty path gives an
        /// empty string.
        /// </summary>
        public static string GetBaseFolder(string folderPlaceholderFile)
        {
            var result = String.Empty;
            if (folderPlaceholderFile.IsNotNullOrEmpty())
            {
                var rootPath = Path.GetDirectoryName(folderPlaceholderFile);
                var folderPath = Path.GetFileNameWithoutExtension(folderPlaceholderFile);
                result = Path.Combine(rootPath, folderPath);
            }
            return result;
        }

        /// <summary>
        /// Runs the initial categorization inside a timed log scope; the folder is created if
        /// missing, so a new database starts with an empty map instead of failing.
        /// </summary>
        protected override void CreateInitialMediaMapFromFile()
        {
            Log.It("Initial Categorization Complete for: " + CrashFileName, () =>
            {
                var baseFolder = GetBaseFolder(CrashFileName);
                if (!Directory.Exists(baseFolder))
                {
                    Directory.CreateDirectory(baseFolder);
                }
                // Closing is checked before categorizing and again before raising DataLoaded,
                // because categorization can take long enough for a close to begin in between.
                if (!Closing)
                {
                    Log.AtInfo("Initializing files in: " + baseFolder + " instance: " + NameId);
                    DatabaseCategories.Initialize(baseFolder, RackName);
                }
                if (!Closing)
                {
                    DataLoaded();
                }
            });
        }

        /// <summary>
        /// Only entries under this database's base folder are removed; the match ignores case, and
        /// the lowercased forms are what get removed from the entry keys and the categories.
        /// </summary>
        protected void RemoveFiles(IEnumerable<string> fileEntries)
        {
            // With no database set there is no base folder to match against, so nothing is
            // removed.
            if (CrashFileName.IsNullOrEmpty()) return;
            lock (_lock)
            {
                string lowerFolderKey = GetBaseFolder(CrashFileName).ToLower();
                var removals = fileEntries.Where(f => f.ToLower().StartsWith(lowerFolderKey)).ToList().ConvertAll(f => f.ToLower());
                removals.Each(file =>
                {
                    CrashFileEntryKeys.Remove(file);
                });
                DatabaseCategories.RemoveFiles(removals);
            }
        }

        /// <summary>
        /// Loads rack configuration from the config folder and CMS configuration from its CMS
        /// subfolder, then merges them. A rack record whose Id also appears among the CMS records
        /// is dropped, so the CMS version wins, and the result lists CMS records before rack
        /// records. Example: rack {A, B} and CMS {B, C} give {B from CMS, C, A}.
        /// </summary>
        public virtual IList<Record> GetConfiguration()
        {
            if (!CrashFileName.IsNotNullOrEmpty()) return new List<Record>();

            try
            {
                IList<Record> rackConfigRecords = new List<Record>();
                IList<Record> cmsConfigRecords = new List<Record>();
                lock (_lock)
                {
                    var configFolder = Path.Combine(GetBaseFolder(CrashFileName), ConfigFolderIndicator);
                    rackConfigRecords = CMSDatabaseReaderWriter.GetConfigRecords(configFolder, RackConfigFileIndicator);
                }
                lock (_lock)
                {
                    var configFolder = Path.Combine(GetBaseFolder(CrashFileName), ConfigFolderIndicator, CMSConfigFolderIndicator);
                    cmsConfigRecords = CMSDatabaseReaderWriter.GetConfigRecords(configFolder, CMSConfigFileIndicator);
                    // Materializing with ToList before removing avoids changing rackConfigRecords
                    // while the Where is still enumerating it.
                    rackConfigRecords.Where(rec => cmsConfigRecords.Any(cmsRec => cmsRec.Id == rec.Id)).ToList().Each(rec => rackConfigRecords.Remove(rec));
                }
                // A new list is assigned instead of clearing the old one, so callers that kept the
                // previous result are not changed under them.
                CurrentConfigRecords = new List<Record>();
                CurrentConfigRecords.Append(cmsConfigRecords);
                CurrentConfigRecords.Append(rackConfigRecords);
                return CurrentConfigRecords;
            }
            catch (Exception e)
            {
                e.Log("Failed to GetConfiguration");
                // On failure CurrentConfigRecords keeps whatever it held before; only the returned
                // list is empty.
                return new List<Record>();
            }
        }

        public virtual IList<TimeSeriesData> GetValue(CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTimeUtc)
        {
            return GetHistoricalValue(fileType, idList, sampleTimeUtc);
        }

        /// <summary>
        /// Point lookup. fileQueryTime is the end of the file interval that holds the sample time
        /// and is used to pick per-id waveform files around it. Non-waveform types use the shared
        /// file map under Guid.Empty for the exact sample time. Fast trend additionally searches
        /// per-id waveform fast trend files, so one call can return points from both sources.
        /// </summary>
        private IList<TimeSeriesData> GetHistoricalValue(CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTimeUtc)
        {
            // With no database set, an empty list is returned without touching the categories.
            if (!IsActive()) return new List<TimeSeriesData>();

            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            try
            {
                var fileListPerIdMap = DatabaseCategories.GetFileList(fileType);
                var fileQueryTime = fileNameTimeIdHelper.GetMaxTimeForInterval(fileNameTimeIdHelper.GetFileTime(sampleTimeUtc));
                if (fileType == CrashFileTypes.Waveform)
                {
                    result = GetValueWaveform(idList, sampleTimeUtc, fileListPerIdMap, fileQueryTime);
                    IList<TimeSeriesData> wfFtResult = new List<TimeSeriesData>();
                    // Speed ids are excluded from waveform reading in GetValueWaveform and
                    // answered instead from fast trend data over the time span of each returned
                    // waveform.
                    List<CacheId> ftIdList = idList.Where(id => DataReference.IsSpeed(id.RelationshipTypeId)).ToList();
                    foreach (var tsd in result.Where(tsd => tsd.Points.Count > 0))
                    {
                        // Waveform status uses the current configuration and may issue further
                        // range queries through GetHistoricalValues.
                        tsd.SetWaveformStatus(CurrentConfigRecords, GetHistoricalValues);
                        if (ftIdList.Any())
                        {
                            // The fast trend window runs from the first to the last point time of
                            // this waveform, with no value limit and its own token, so the
                            // caller's cancellation does not stop it. Running it once per waveform
                            // repeats the speed lookup for every waveform found.
                            wfFtResult.Append(GetHistoricalValues(CrashFileTypes.FastTrend, ftIdList.ToList(), tsd.Points[0].TimeValue, tsd.Points[tsd.Points.Count - 1].TimeValue, Int32.MaxValue, DataRetrievalAlgorithm.PlotValues, new CancellationTokenSource()));
                        }
                    }
                    result.Append(wfFtResult);
                }
                else
                {
                    var fileList = DatabaseCategories.GetFileListInRange(fileListPerIdMap, (Guid.Empty), sampleTimeUtc, sampleTimeUtc);
                    result.Append(GetValueInner(fileList, fileType, idList, sampleTimeUtc));
                    if (fileType == CrashFileTypes.FastTrend)
                    {
                        var wfFtListPerIdMap = DatabaseCategories.GetFileList(CrashFileTypes.WaveformFastTrend);
                        // fileType stays FastTrend here, so records from the waveform fast trend
                        // files are read with the fast trend point logic.
                        result.Append(GetIndividualValue(fileType, idList, sampleTimeUtc, wfFtListPerIdMap, fileQueryTime));
                    }
                }

            }
            catch (Exception e)
            {
                e.Log("Failed to GetValue");
            }
            return result;
        }

        private IList<TimeSeriesData> GetValueWaveform(IList<CacheId> idList, DateTime sampleTime, IDictionary<Guid, SortedList<DateTime, IList<string>>> wfFileMap, DateTime fileQueryTime)
        {
            var wfFileIdList = idList.Where(id => DataReference.IsSpeed(id.RelationshipTypeId) == false).ToList(); // Speeds are done above.
            return GetIndividualValue(CrashFileTypes.Waveform, wfFileIdList, sampleTime, wfFileMap, fileQueryTime);
        }

        /// <summary>
        /// For each id, picks at most three groups of files from that id's time-sorted map: the
        /// last entry before fileQueryTime, every entry exactly at it, and the first entry after
        /// it, then reads the sample from those files for that id alone.
        /// </summary>
        private IList<TimeSeriesData> GetIndividualValue(CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTime, IDictionary<Guid, SortedList<DateTime, IList<string>>> fileListPerIdMap, DateTime fileQueryTime)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            foreach (var id in idList) // GetValueInner doesn't work for individual waveform/range (portrait) files.
            {
                SortedList<DateTime, IList<string>> lists;
                if (fileListPerIdMap.TryGetValue(id.Id, out lists))
                {
                    var sameKeyFileLists = lists.Where(kvp => kvp.Key == fileQueryTime);
                    // When no earlier entry exists, LastOrDefault yields a default pair whose
                    // Value is null.
                    var lastLowerKeyFileList = lists.LastOrDefault(kvp => kvp.Key < fileQueryTime);
                    var firstHigherKeyFileList = lists.FirstOrDefault(kvp => kvp.Key > fileQueryTime);
                    IList<string> wfFileList = new List<string>();
                    wfFileList.Append(lastLowerKeyFileList.Value);
                    sameKeyFileLists.Each(flp => wfFileList.Append(flp.Value));
                    // The Key check skips the default pair that FirstOrDefault returns when
                    // nothing is later, since its Key is DateTime.MinValue and can never be
                    // greater than fileQueryTime.
                    if (firstHigherKeyFileList.Key > fileQueryTime) wfFileList.Append(firstHigherKeyFileList.Value);
                    result.Append(GetValueInner(wfFileList, fileType, new List<CacheId> { id }, sampleTime));
                }
            }
            return result;
        }

        /// <summary>
        /// Borrows a reader from the static pool for the file and returns it when the using block
        /// ends; the result is whatever GetRecords returned while the reader was held.
        /// </summary>
        private static IEnumerable<IList<Record>> GetFileData(string fileName, IList<Guid> recordIds, DateTime startTime, DateTime endTime, bool getPrevAndNext)
        {
            IEnumerable<IList<Record>> result;
            using (var pooledReader = ReaderPool.Get(fileName, "pmr"))
            {
                var reader = pooledReader.Get();
                result = reader.GetRecords(recordIds, startTime, endTime, getPrevAndNext);
            }
            return result;
        }

        /// <summary>
        /// Reads the file directly without the pool; event and reference queries use this path.
        /// </summary>
        private static IEnumerable<IList<Record>> GetFileDataNoCaching(string fileName, IList<Guid> recordIds, DateTime startTime, DateTime endTime, bool getPrevAndNext)
        {
            return CMSDatabaseReaderWriter.GetFileRecords(fileName, recordIds, startTime, endTime, getPrevAndNext);
        }

        /// <summary>
        /// Computed once per id from the Measurement record with the same Id in
        /// CurrentConfigRecords, then served from excDevCache. Gives 0 when no such measurement
        /// exists or the helper returns null, and that 0 is cached too.
        /// </summary>
        private float GetExceptionDeviation(CacheId id)
        {
            return excDevCache.Check("ExceptionDeviation", id, cid =>
            {
                var excDev = 0f;
                var records = CurrentConfigRecords;
                var meas = records.OfType<Measurement>().FirstOrDefault(m => m.Id == cid.Id);
                if (meas.IsNotNull())
                {
                    var excDevHelper = new ExceptionDeviationHelper();
                    var excDevList = excDevHelper.CreateExceptionDeviation(meas, records);
                    if (excDevList.IsNotNull())
                    {
                        excDev = excDevList.ExceptionDeviation;
                    }
                }
                return excDev;
            });
        }

        /// <summary>
        /// Dispatches a range query by file type; any type other than fast trend, waveform fast
        /// trend, waveform, event or reference yields an empty list. Only the fast trend types
        /// receive an exception deviation per id.
        /// </summary>
        private IList<TimeSeriesData> GetValuesInner(CrashFileTypes fileType, IList<string> fileList, IList<CacheId> idList, DateTime startTime, DateTime endTime, int maxValues, DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            if (fileType == CrashFileTypes.FastTrend || fileType == CrashFileTypes.WaveformFastTrend)
            {
                var fastTrendAlgorithm = algorithm;
                if (fileType == CrashFileTypes.WaveformFastTrend)
                {
                    // Waveform fast trend files are always read with OnlyRecorded, whatever
                    // algorithm the caller asked for.
                    fastTrendAlgorithm = DataRetrievalAlgorithm.OnlyRecorded;
                }
                var idListWithExcDev = idList.Select(id => Tuple.Create(id, GetExceptionDeviation(id))).ToList();
                result = Log.It("GetFtValues for: " + fileList.FirstOrDefault() + " " + startTime + " " + endTime + " file count: " + fileList.Count + " id count: " + idList.Count,
                                () => GetFastTrendValues(fileList, idListWithExcDev, startTime, endTime, maxValues, fastTrendAlgorithm, cancelToken));
            }
            else if (fileType == CrashFileTypes.Waveform)
            {
                result = Log.It(
                    "GetWfValues for: " + fileList.FirstOrDefault() + " " + startTime + " " + endTime + " file count: " +
                    fileList.Count + " id count: " + idList.Count,
                    () => GetWaveformValues(fileList, idList, startTime, endTime, maxValues, cancelToken));
            }
            else if (fileType == CrashFileTypes.Event)
            {
                result = Log.It(
                    "GetEvValues for: " + fileList.FirstOrDefault() + " " + startTime + " " + endTime + " file count: " +
                    fileList.Count + " id count: " + idList.Count,
                    () => GetEventValues(fileList, idList, startTime, endTime, maxValues, cancelToken));
            }
            else if (fileType == CrashFileTypes.Reference)
            {
                result = Log.It(
                    "GetRefValues for: " + fileList.FirstOrDefault() + " " + startTime + " " + endTime + " file count: " +
                    fileList.Count + " id count: " + idList.Count,
                    () => GetReferenceValues(fileList, idList, startTime, endTime, cancelToken));
            }
            return result;
        }





        /// <summary>
        /// Point-query counterpart of GetValuesInner; it handles only fast trend, waveform and
        /// event files, and every other type returns an empty list.
        /// </summary>
        private IList<TimeSeriesData> GetValueInner(IList<string> fileList, CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTime)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            if (fileType == CrashFileTypes.FastTrend)
            {
                Log.It("GetFtValue for: " + fileList.FirstOrDefault() + " " + sampleTime + " file count: " + fileList.Count + " id count: " + idList.Count, () => result = GetFastTrendValue(fileList, idList, sampleTime));
            }
            else if (fileType == CrashFileTypes.Waveform)
            {
                Log.It("GetWfValue for: " + fileList.FirstOrDefault() + " " + sampleTime + " file count: " + fileList.Count + " id count: " + idList.Count, () => result = GetWaveformValue(fileList, idList, sampleTime));
            }
            else if (fileType == CrashFileTypes.Event)
            {
                Log.It("GetEvValue for: " + fileList.FirstOrDefault() + " " + sampleTime + " file count: " + fileList.Count + " id count: " + idList.Count, () => result = GetEventValue(fileList, idList, sampleTime));
            }
            return result;
        }

        /// <summary>
        /// Reads events at the sample time from each file without neighbouring records, collects
        /// them all, and lets GetBestEvent choose one per id.
        /// </summary>
        private static IList<TimeSeriesData> GetEventValue(IList<string> fileList, IList<CacheId> idList, DateTime sampleTime)
        {
            IList<EventView> recList = new List<EventView>();
            foreach (var file in fileList)
            {
                foreach (var records in GetFileDataNoCaching(file, idList.ToList().ConvertAll(cid => cid.Id), sampleTime, sampleTime, false))
                {
                    recList.Append(records.Select(rec => rec as EventView));
                }
            }
            return GetBestEvent(idList, sampleTime, recList);
        }

        /// <summary>
        /// For each id, sorts its events by time and picks the latest one at or before the sample
        /// time. If all of them are later, it picks the earliest. Example: events at 10:00 and
        /// 10:05 with a sample at 10:03 give 10:00, while a sample at 09:50 gives 10:00 as well.
        /// Ids with no events get no entry.
        /// </summary>
        public static IList<TimeSeriesData> GetBestEvent(IList<CacheId> idList, DateTime sampleTime,
            IList<EventView> eventList)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            foreach (var id in idList)
            {
                var list = eventList.Where(ft => ft.Id == id.Id).OrderBy(ft => ft.TimeStamp).ToList(); // All the samples in the little list we got.
                if (list.Any())
                {
                    var ev = list.LastOrDefault(e => e.TimeStamp <= sampleTime);
                    if (ev.IsNull())
                    {
                        ev = list.First();
                    }
                    // The event goes into the point's Description; the point's TimeValue is not
                    // set here.
                    var tsd = new TimeSeriesData(id, Range<DateTime>.Create(sampleTime, sampleTime), sampleTime) { Points = new List<NormevexValue> { new NormevexValue { Description = ev } } };
                    result.Add(tsd);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads with getPrevAndNext true so that records just before and after the sample come
        /// back and FindSample has neighbours to pick from or interpolate between. Duplicate ids
        /// are removed before reading.
        /// </summary>
        private IList<TimeSeriesData> GetFastTrendValue(IList<string> fileList, IList<CacheId> idList, DateTime sampleTime)
        {
            IList<IFastTrend> fastTrendList = new List<IFastTrend>();
            foreach (var file in fileList)
            {
                Log.AtDebug("Getting fast trend data from: " + file);
                var ids = idList.ToList().ConvertAll(cid => cid.Id).Distinct().ToList();
                foreach (var records in GetFileData(file, ids, sampleTime, sampleTime, true))
                {
                    fastTrendList.Append(records.Select(rec => rec as IFastTrend));
                }
            }

            return GetBestSample(idList, sampleTime, fastTrendList, interpolationToleranceSeconds);
        }

        /// <summary>
        /// Groups samples by id, sorts each group by TimestampBase and asks FastTrendList for the
        /// point at the sample time within the given tolerance in seconds. Ids with no samples are
        /// omitted, so the result can be shorter than idList.
        /// </summary>
        public static IList<TimeSeriesData> GetBestSample(IList<CacheId> idList, DateTime sampleTime, IList<IFastTrend> fastTrendList, int interpolationToleranceInSeconds)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            foreach (var id in idList)
            {
                var list = fastTrendList.Where(ft => ft.Id == id.Id).OrderBy(ft => ft.TimestampBase).ToList(); // All the samples in the little list we got.
                if (list.Any())
                {
                    var flist = new FastTrendList(list);
                    var tsd = new TimeSeriesData(id, Range<DateTime>.Create(sampleTime, sampleTime), sampleTime) { Points = new List<NormevexValue> { flist.FindSample(sampleTime, interpolationToleranceInSeconds) } };
                    result.Add(tsd);
                }
            }
            return result;
        }

        /// <summary>
        /// Checks both the reader's closing flag and the caller's token, so closing the reader
        /// stops in-flight range loops as well.
        /// </summary>
        private bool ShouldStopProcessing(CancellationTokenSource cancelToken)
        {
            return Closing || cancelToken.IsCancellationRequested;
        }

        /// <summary>
        /// Hands the whole file list to FastTrendFileQuery, which reads through the shared pool and
        /// applies the algorithm, the maximum value count and cancellation.
        /// </summary>
        private static IList<TimeSeriesData> GetFastTrendValues(IList<string> fileList, IList<Tuple<CacheId, float>> idListWithExcDev, DateTime startTime, DateTime endTime, int maxValues, DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken)
        {
            var mapper = new FastTrendFileQuery(ReaderPool, idListWithExcDev, startTime, endTime, cancelToken, algorithm, maxValues);
            return mapper.MapReduce(fileList);
        }

        /// <summary>
        /// Each id only considers files whose path contains its Guid text, narrowed by
        /// GetApplicableFiles to the sample time. All requested ids are then read from every
        /// selected file.
        /// </summary>
        private IList<TimeSeriesData> GetWaveformValue(IList<string> fileList, IList<CacheId> idList, DateTime sampleTime)
        {
            var filePaths = idList.SelectMany(id => GetApplicableFiles(fileList.Where(fName => fName.Contains(id.Id.ToString())).ToList(), sampleTime, sampleTime)).ToList();
            var recordIds = idList.Select(x => x.Id).ToList();

            // Files are read through RunForEach, and the reads may run concurrently; each one
            // borrows its own pooled reader.
            var fileData = filePaths.RunForEach(fileName =>
            {
                Log.AtDebug("Getting waveform data from: " + fileName);
                return GetFileData(fileName, recordIds, sampleTime, sampleTime, true);
            });


            return GetBestWaveform(idList, sampleTime, fileData.SelectMany(r => r).Cast<WaveformData>().ToList());
        }

        /// <summary>
        /// For each id, keeps the waveforms whose first timestamp (ticks added to
        /// FastTrendData.BaseTime) is not after the sample time in UTC, and takes the one with the
        /// largest first timestamp, i.e. the most recent waveform starting at or before the sample.
        /// </summary>
        public static IList<TimeSeriesData> GetBestWaveform(IList<CacheId> idList, DateTime sampleTime, IList<WaveformData> waveformList)
        {
            List<TimeSeriesData> result = new List<TimeSeriesData>();
            foreach (var id in idList)
            {
                var wf = waveformList.Where(w => w.Id == id.Id && (FastTrendData.BaseTime.AddTicks(w.TimeStamps[0]) <= sampleTime.ToUniversalTime())).ElementAtMax(w => w.TimeStamps[0]);
                if (wf.IsNotNull())
                {
                    var tsd = new TimeSeriesData(id, Range<DateTime>.Create(sampleTime, sampleTime), sampleTime) { Points = wf.ToNormevexValues() };
                    result.Add(tsd);
                }
            }
            return result;
        }
        #endregion

        #region  implementation

        /// <summary>
        /// Walks the files from the end of the list backwards and prepends each file's events, so
        /// recList keeps the list's file order while reading can stop once enough events are
        /// gathered.
        /// </summary>
        private IList<TimeSeriesData> GetEventValues(IList<string> fileList, IList<CacheId> idList, DateTime startTime, DateTime endTime, int maxEvents, CancellationTokenSource cancelToken)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            IList<EventView> recList = new List<EventView>();
            int eventCount = 0;
            foreach (var file in fileList.Reverse())
            {
                IList<EventView> fileEvents = new List<EventView>();
                if (ShouldStopProcessing(cancelToken))
                {
                    break;
                }
                foreach (var records in GetFileDataNoCaching(file, idList.ToList().ConvertAll(cid => cid.Id), startTime, endTime, false))
                {
                    if (ShouldStopProcessing(cancelToken))
                    {
                        break;
                    }
                    // eventCount grows by the full batch size, not by the number taken. Example
                    // with maxEvents 10: a batch of 8 takes 8 (count 8), then a batch of 5 takes 2
                    // (count 13) and reading stops. When the count lands exactly on 10, reading
                    // continues, but Take(0) adds nothing.
                    fileEvents.Append(records.Select(rec => rec as EventView).Take(maxEvents - eventCount));
                    eventCount += records.Count;
                    if (eventCount > maxEvents)
                    {
                        break;
                    }
                }
                recList = fileEvents.Append(recList);
                if (eventCount > maxEvents)
                {
                    break;
                }
            }
            // A cancelled or closing reader returns an empty list instead of partial events.
            if (!ShouldStopProcessing(cancelToken))
            {
                result = GetRangeEvents(idList, startTime, endTime, recList);
            }
            return result;
        }

        /// <summary>
        /// Every id receives the same points: all events in recList, sorted by time, each with its
        /// timestamp as TimeValue. Events are not filtered by id here. An empty recList gives no
        /// entries at all.
        /// </summary>
        public static IList<TimeSeriesData> GetRangeEvents(IList<CacheId> idList, DateTime startTime, DateTime endTime, IList<EventView> recList)
        {
            if (!recList.Any())
            {
                return new List<TimeSeriesData>();
            }
            return idList.Select(id => new TimeSeriesData(id, Range<DateTime>.Create(startTime, endTime), startTime) { Points = recList.OrderBy(ev => ev.TimeStamp).Select(ev => new NormevexValue { Description = ev, TimeValue = ev.TimeStamp }).ToList() }).ToList();
        }

        /// <summary>
        /// Collects records from every file in order, then translates the entire record list into
        /// points for each id, so each TimeSeriesData carries the same translated points. The
        /// points keep the DateTimeKind of startTime.
        /// </summary>
        private IList<TimeSeriesData> GetReferenceValues(IList<string> fileList, IList<CacheId> idList, DateTime startTime, DateTime endTime, CancellationTokenSource cancelToken)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            IList<Record> recList = new List<Record>();
            foreach (var file in fileList)
            {
                if (ShouldStopProcessing(cancelToken))
                {
                    break;
                }
                foreach (var records in GetFileDataNoCaching(file, idList.ToList().ConvertAll(cid => cid.Id), startTime, endTime, false))
                {
                    if (ShouldStopProcessing(cancelToken))
                    {
                        break;
                    }
                    recList.Append(records);
                }
            }
            var translator = new DataTranslationHelper();
            foreach (var id in idList)
            {
                if (ShouldStopProcessing(cancelToken))
                {
                    break;
                }
                if (recList.Any())
                {
                    var tsd = new TimeSeriesData(id, Range<DateTime>.Create(startTime, endTime), startTime) { Points = translator.RecordToNormevexValuesRange(recList, startTime.Kind) };
                    result.Add(tsd);
                }
            }
            return result;
        }

        /// <summary>
        /// Portrait range mode: per id, the applicable files are streamed lazily through
        /// GetWaveformsFromFile, so Take(maxValues) stops reading once that many waveforms are
        /// found. Each waveform adds all of its points to the id's series.
        /// </summary>
        private IList<TimeSeriesData> GetWaveformRangeValues(IList<string> fileList, IList<CacheId> idList, DateTime startTime, DateTime endTime, int maxValues, CancellationTokenSource cancelToken)
        {
            DateTime startTimeUtc = startTime.ToUniversalTime();
            DateTime endTimeUtc = endTime.ToUniversalTime();
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            foreach (var id in idList)
            {
                IList<string> wfEntries = new List<string>();
                wfEntries.Append(GetApplicableFiles(fileList.Where(fName => fName.Contains(id.Id.ToString())).ToList(), startTimeUtc, endTimeUtc));
                var waveforms = wfEntries.SelectMany(file => GetWaveformsFromFile(file, new List<CacheId> { id }, startTimeUtc, endTimeUtc, cancelToken)).Take(maxValues).ToList();
                if (waveforms.Any())
                {
                    var tsd = new TimeSeriesData(id, Range<DateTime>.Create(startTimeUtc, endTimeUtc), startTimeUtc);
                    foreach (var w in waveforms.Take(maxValues))
                    {
                        tsd.Points.Append(w.ToNormevexValues());
                    }
                    result.Append(tsd);
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the latest waveform before the end time for each id. It searches files from the
        /// last applicable one backwards and stops at the first file that yields any waveform in
        /// the widened window, taking that file's last waveform.
        /// </summary>
        private IList<TimeSeriesData> GetWaveformPreviousValue(IList<string> fileList, IList<CacheId> idList, DateTime startTime,
            DateTime endTime, CancellationTokenSource cancelToken)
        {
            //If the previous value is on the last sample of an hour the query will fail because the previous record is in the next file. So get an extra day if we're looking for previous.
            var startTimeUtc = startTime.AddDays(-1).ToUniversalTime();
            var endTimeUtc = endTime.ToUniversalTime();
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            foreach (var id in idList)
            {
                IList<string> files = new List<string>();
                files.Append(GetApplicableFiles(
                    fileList.Where(fName => fName.Contains(id.Id.ToString())).ToList(), startTimeUtc,
                    endTimeUtc));
                foreach (var file in files.Reverse())    //Handles the case where it is right at the boundary between two files.
                {
                    var waveforms = GetWaveformsFromFile(file, new List<CacheId> { id }, startTimeUtc, endTimeUtc, cancelToken).ToList();
                    if (waveforms.Any())
                    {
                        var tsd = new TimeSeriesData(id, Range<DateTime>.Create(startTimeUtc, endTimeUtc),
                            startTimeUtc);
                        tsd.Points.Append(waveforms.Last().ToNormevexValues());
                        result.Append(tsd);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Range mode is used only when more than one value is wanted over a non-empty span; a
        /// single value or equal start and end falls back to the previous-value lookup.
        /// </summary>
        private IList<TimeSeriesData> GetWaveformValues(IList<string> fileList, IList<CacheId> idList, DateTime startTime, DateTime endTime, int maxValues, CancellationTokenSource cancelToken)
        {
            if (maxValues != 1 && startTime != endTime) //get waveform range values (portrait mode)
            {
                return GetWaveformRangeValues(fileList, idList, startTime, endTime, maxValues, cancelToken);
            }
            return GetWaveformPreviousValue(fileList, idList, startTime, endTime, cancelToken);
        }

        /// <summary>
        /// Lazy iterator that reads each id separately. getPrevAndNext brings in neighbouring
        /// records, and the filter then keeps only waveforms of that id whose record time is inside
        /// [startTime, endTime]. Cancellation is checked once per id, not per record.
        /// </summary>
        private IEnumerable<WaveformData> GetWaveformsFromFile(string file, IList<CacheId> idList, DateTime startTime, DateTime endTime, CancellationTokenSource cancelToken)
        {
            using (var idIter = idList.GetEnumerator())
            {
                while (idIter.MoveNext())
                {
                    var id = idIter.Current;
                    if (ShouldStopProcessing(cancelToken))
                    {
                        break;
                    }
                    Log.AtDebug("Getting waveforms data from file: " + file);
                    foreach (var records in GetFileData(file, new List<Guid> { id.Id }, startTime, endTime, true))
                    {
                        // Every record here is cast to IRecordTime, so records from these files
                        // are expected to implement it.
                        var wfData = records.Where(rec => rec.Id == id.Id && ((IRecordTime)rec).GetRecordTime(false) >= startTime && ((IRecordTime)rec).GetRecordTime(false) <= endTime).Select(r =>
                        {
                            return r as WaveformData;
                        }).ToList();
                        foreach (var wf in wfData)
                        {
                            yield return wf;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Selects, from a name-sorted file list, the files that can hold data for the window, plus
        /// the last file ending before it (it may hold the previous sample) and the first file
        /// starting after it. A list of one or no files is returned unchanged, and files failing
        /// IsValidFile are skipped.
        /// </summary>
        private IList<string> GetApplicableFiles(IList<string> fileList, DateTime startTime_u, DateTime endTime_u)
        {
            IList<string> result = fileList;
            if (fileList.Count > 1)
            {
                // Sorting by name is what puts the files in time order for the interval math that
                // follows.
                var localFiles = fileList.OrderBy(f => f).ToList();
                result = new List<string>();
                string tentativeFile = string.Empty;
                for (int localIndex = 0; localIndex < localFiles.Count; localIndex++)
                {
                    IList<string> parts = new List<string>();
                    var fileIds = GetCrashFileEntryParts(localFiles[localIndex], parts);
                    if (IsValidFile(parts, fileIds))
                    {
                        DateTime file_min = fileNameTimeIdHelper.GetMinTimeForInterval(fileIds.Item1);
                        DateTime file_max = fileNameTimeIdHelper.GetMaxTimeForInterval(fileIds.Item2);
                        if (localIndex < localFiles.Count - 1)
                        {
                            IList<string> nextParts = new List<string>();
                            var nextFileIds = GetCrashFileEntryParts(localFiles[localIndex + 1], nextParts);
                            if (IsValidFile(nextParts, nextFileIds))
                            {
                                // This is needed because for whatever reason, the last sample in some waveform files have timestamps that indicate they are the last sample of the hour, but the file... isn't. By setting the end time to just before
                                // the next start time, it gets around that problem.
                                file_max = fileNameTimeIdHelper.GetMinTimeForInterval(nextFileIds.Item1);
                            }
                        }
                        // Example with hourly files A 0–1h, B 1–2h, C 2–3h, D 3–4h and a window of
                        // 1:30–2:10. A ends at B's start (1h), before 1:30, so it becomes
                        // tentative. B (ends 2h) and C (starts 2h) are included, and A is added
                        // just before B. D starts after 2:10, so it is included and the loop
                        // stops. Only the latest tentative file is ever kept.
                        if (file_max < startTime_u) // Ends before the start time; kept in case it holds the previous sample.
                        {
                            tentativeFile = localFiles[localIndex];
                        } // Overlaps the requested time range.
                        else if (file_max <= endTime_u || file_min <= endTime_u)
                        {
                            if (tentativeFile.IsNotNullOrEmpty())
                            {
                                result.Add(tentativeFile);
                                tentativeFile = string.Empty;
                            }
                            result.Add(localFiles[localIndex]);
                        }
                        else // First file after the end time: include it and stop.
                        {
                            if (tentativeFile.IsNotNullOrEmpty())
                            {
                                // Tentative file is now part of result.
                                result.Add(tentativeFile);
                                tentativeFile = string.Empty;
                            }
                            result.Add(localFiles[localIndex]);
                            break;
                        }
                    }
                }
                // Reached when every file ends before the start time: only the last of them is
                // returned, as the source of the previous sample.
                if (tentativeFile.IsNotNullOrEmpty())
                {
                    result.Add(tentativeFile);
                }
            }
            return result;
        }

        public virtual IList<TimeSeriesData> GetValues(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeUtc, DateTime endTimeUtc, int maxValues, DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken)
        {
            return GetHistoricalValues(fileType, idList, startTimeUtc, endTimeUtc, maxValues, algorithm, cancelToken);
        }

        /// <summary>
        /// Main range query. It builds the file list for the type (per-id files for waveform types,
        /// the shared Guid.Empty map for the others, plus per-id waveform fast trend files for fast
        /// trend), removes duplicate paths, and dispatches unless already cancelled. Exceptions are
        /// logged, and whatever result was assigned by then is returned.
        /// </summary>
        private IList<TimeSeriesData> GetHistoricalValues(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeUtc, DateTime endTimeUtc, int maxValues, DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken)
        {
            if (cancelToken.IsNull())
            {
                // A missing token is replaced by a fresh one that is never cancelled, so the query
                // still runs and only Closing can stop it.
                cancelToken = new CancellationTokenSource();
                Log.AtWarning("Someone forgot to add a token");
            }
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            try
            {
                var fileListPerIdMap = DatabaseCategories.GetFileList(fileType);
                IList<string> fileList = new List<string>();
                if (fileType == CrashFileTypes.Waveform || fileType == CrashFileTypes.WaveformFastTrend)
                {
                    fileList.Append(GetIndividualFileList(idList, startTimeUtc, endTimeUtc, fileListPerIdMap));
                }
                else
                {
                    // MinValue and MaxValue are left as they are, because adding or subtracting
                    // minutes at those limits would throw.
                    var widenedStartTimeUtc = startTimeUtc == DateTime.MinValue ? startTimeUtc : startTimeUtc.AddMinutes(-MinutesToExtendDataQuery);
                    var widenedEndTimeUtc = endTimeUtc == DateTime.MaxValue ? endTimeUtc : endTimeUtc.AddMinutes(MinutesToExtendDataQuery);
                    fileList.Append(DatabaseCategories.GetFileListInRange(fileListPerIdMap, Guid.Empty, widenedStartTimeUtc, widenedEndTimeUtc));
                    if (fileType == CrashFileTypes.FastTrend) // Gets appended files when loading FT because it can have wf FT.
                    {
                        var secondFileListPerIdMap = DatabaseCategories.GetFileList(CrashFileTypes.WaveformFastTrend);
                        if (secondFileListPerIdMap.Any())
                        {
                            // Per-id files use the caller's exact window, not the widened one.
                            fileList.Append(GetIndividualFileList(idList, startTimeUtc, endTimeUtc, secondFileListPerIdMap));
                        }
                    }
                }
                fileList = fileList.Distinct().ToList();
                if (!cancelToken.IsCancellationRequested)
                {
                    if (fileType == CrashFileTypes.Waveform)
                    {
                        result = GetValuesWaveforms(fileList, idList, startTimeUtc, endTimeUtc, maxValues, algorithm, cancelToken);
                        IList<TimeSeriesData> wfFtResult = new List<TimeSeriesData>();
                        List<CacheId> ftIdList = idList.Where(id => DataReference.IsSpeed(id.RelationshipTypeId)).ToList();
                        foreach (var tsd in result.Where(tsd => tsd.Points.Count > 0))
                        {
                            // Same status and speed handling as the point query, but the waveform
                            // status gets GetValues for any further lookups.
                            tsd.SetWaveformStatus(CurrentConfigRecords, GetValues);
                            if (ftIdList.Any())
                            {
                                wfFtResult.Append(GetHistoricalValues(CrashFileTypes.FastTrend, ftIdList.ToList(), tsd.Points[0].TimeValue, tsd.Points[tsd.Points.Count - 1].TimeValue, Int32.MaxValue, DataRetrievalAlgorithm.PlotValues, new CancellationTokenSource()));
                            }
                        }
                        result.Append(wfFtResult);
                    }
                    else
                    {
                        result = GetValuesInner(fileType, fileList, idList, startTimeUtc, endTimeUtc, maxValues, algorithm, cancelToken);
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to GetValues");
            }
            return result;
        }

        /// <summary>
        /// Strips speed ids so that they are answered from fast trend data in GetHistoricalValues
        /// rather than from waveform files.
        /// </summary>
        private IList<TimeSeriesData> GetValuesWaveforms(IList<string> wfFileList, IList<CacheId> idList, DateTime startTime, DateTime endTime, int maxValues, DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken)
        {
            var wfFileIdList = idList.Where(id => DataReference.IsSpeed(id.RelationshipTypeId) == false).ToList(); // Speeds are done above.
            return GetValuesInner(CrashFileTypes.Waveform, wfFileList, wfFileIdList.ToList(), startTime, endTime, maxValues, algorithm, cancelToken);
        }

        /// <summary>
        /// Concatenates each id's files in range; the same path can appear more than once, and
        /// callers remove duplicates later.
        /// </summary>
        private IList<string> GetIndividualFileList(IList<CacheId> idList, DateTime startTime, DateTime endTime, IDictionary<Guid, SortedList<DateTime, IList<string>>> fileListPerIdMap)
        {
            IList<string> result = new List<string>();
            foreach (var id in idList) // GetValueInner doesn't work for individual waveform/range (portrait) files.
            {
                result.Append(DatabaseCategories.GetFileListInRange(fileListPerIdMap, id.Id, startTime, endTime));
            }
            return result;
        }

        /// <summary>
        /// For waveforms, counts the waveform records in the window, not their points. For other
        /// types, it runs a full Recorded range query without a value limit and sums the points.
        /// Any failure yields 0.
        /// </summary>
        public virtual int GetValueCount(CrashFileTypes fileType, CacheId id, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            int result = 0;
            try
            {
                if (fileType == CrashFileTypes.Waveform)
                {
                    IList<string> fileList = new List<string>();
                    var fileListPerIdMap = DatabaseCategories.GetFileList(fileType);
                    fileList.Append(GetIndividualFileList(new List<CacheId> { id }, startTimeUtc, endTimeUtc, fileListPerIdMap));
                    IList<string> wfEntries = new List<string>();
                    wfEntries.Append(GetApplicableFiles(fileList.Where(fName => fName.Contains(id.Id.ToString())).ToList(), startTimeUtc, endTimeUtc));
                    result = wfEntries.SelectMany(file => GetWaveformsFromFile(file, new List<CacheId> { id }, startTimeUtc, endTimeUtc, new CancellationTokenSource())).ToList().Count;
                }
                else
                {
                    var data = GetHistoricalValues(fileType, new List<CacheId> { id }, startTimeUtc, endTimeUtc, Int32.MaxValue, DataRetrievalAlgorithm.Recorded, new CancellationTokenSource());
                    result = data.Sum(tsd => tsd.Points.Count);
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to GetValueCount");
            }
            return result;
        }

        /// <summary>
        /// Returns the start of the first file interval at or after the window start for the first
        /// id (an empty id when none is given). If no such file exists or lookup fails, the window
        /// start is returned unchanged.
        /// </summary>
        public virtual DateTime GetMinDataTime(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeRangeUtc, DateTime endTimeRangeUtc)
        {
            var result = startTimeRangeUtc;
            try
            {
                var ftStart = DataTimeIdHelper.GetFileTime(startTimeRangeUtc);
                var id = String.Empty;
                if (idList.Count > 0)
                {
                    id = idList.First().Id.ToString();
                }
                // Check if there is a file in the right range (might not be the case in start-of-day situations).
                var firstFile = GetFilesIncludingPreviousAndNext(fileType, id, startTimeRangeUtc, endTimeRangeUtc).FirstOrDefault(ft => (ft.BaseTime == ftStart.BaseTime && ft.IntervalTime >= ftStart.IntervalTime) || ft.BaseTime > ftStart.BaseTime);
                if (firstFile.IsNotNull())
                {
                    result = DataTimeIdHelper.GetMinTimeForInterval(firstFile);
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to GetMinDataTime");
            }
            return result;
        }

        /// <summary>
        /// Lists the current file entry keys plus the virtual rack configuration item, copied under
        /// the lock so that later changes to the keys do not affect the result.
        /// </summary>
        public IList<string> GetInformationItems()
        {
            IList<string> result = new List<string>();
            try
            {
                lock (_lock)
                {
                    result = CrashFileEntryKeys.ToList().Append(MPSRackConfigurationFile);
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to GetInformationItems");
            }
            return result;
        }

        /// <summary>
        /// Removes the pooled readers for the given items from the shared pool. A failure is logged
        /// with the item count rather than thrown.
        /// </summary>
        protected static void UnlockItems(IList<string> itemNames)
        {
            try
            {
                itemNames.Each(item => { ReaderPool.Remove(item); });
            }
            catch (Exception e)
            {
                e.Log("Failed to unlock files: " + itemNames.Count);
            }
        }

        /// <summary>
        /// Always returns a stream, which stays empty when the item is missing, outside the base
        /// folder or unreadable. A name ending in the rack configuration name is served from
        /// CurrentConfigRecords wrapped as a config MetFile, and any other name is read from under
        /// the base folder.
        /// </summary>
        public MemoryStream GetInformation(string itemName)
        {
            MemoryStream ms = new MemoryStream();
            try
            {
                if (itemName.EndsWith(MPSRackConfigurationFile))
                {
                    MemoryStream str = new MemoryStream();
                    CurrentConfigRecords.ToStream(str);
                    MetFile result = new MetFile(MetFileType.Config);
                    str.Position = 0;
                    result.ToStream(ms, str, false);
                }
                else
                {
                    var baseFolder = GetBaseFolder(CrashFileName);
                    var fullPath = Path.Combine(baseFolder, itemName);
                    // The combined path must resolve inside the base folder, e.g. an item "../x"
                    // resolves beside the folder and is refused.
                    if (IsWithinFolder(baseFolder, fullPath) && System.IO.File.Exists(fullPath))
                    {
                        var stream = CMSDatabaseReaderWriter.GetFileStream(fullPath);
                        if (stream.IsNotNull())
                        {
                            stream.Position = 0;
                            stream.CopyTo(ms);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to GetInformation: " + itemName);
            }
            return ms;
        }

        /// <summary>
        /// Both paths are made absolute, and the root gets exactly one trailing separator so that a
        /// sibling such as "root/db2" does not match "root/db". The comparison ignores case. An
        /// empty base folder means the current directory.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            var root = Path.GetFullPath(baseFolder.IsNullOrEmpty() ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        public virtual void Start()
        {
        }

        #region Events

        /// <summary>
        /// Compares the rack id with the Id of the first SystemRecord in the current configuration;
        /// without configuration loaded it returns false.
        /// </summary>
        private bool IsMyRack(in Guid<IAsset> rackId)
        {
            bool result = false;
            var rec = CurrentConfigRecords.FirstOrDefault(r => r is SystemRecord);
            if (rec.IsNotNull())
            {
                result = rec.Id == rackId;
            }
            return result;
        }

        public event Action DataLoadedEvent;

        /// <summary>
        /// Handlers run on a separate task, so the caller does not wait for them, and
        /// categorization returns before subscribers react.
        /// </summary>
        public void DataLoaded()
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                DataLoadedEvent?.Invoke();
            });
        }
        #endregion

        /// <summary>
        /// The reader counts as active whenever a database name is set, whether or not
        /// categorization has finished.
        /// </summary>
        public bool IsActive()
        {
            return CrashFileName.IsNotNullOrEmpty();
        }

        /// <summary>
        /// The reader reads one database, not a set of rack files, so there are no file intervals.
        /// </summary>
        public virtual IList<Range<DateTime>> GetFileIntervals(in Guid<IAsset> rackId)
        {
            return new List<Range<DateTime>>();
        }
    }
}
