/*
 * Serves historical machine data from a folder-based archive whose root is derived from the
 * current database file name. Initialize points the instance at a database file, and
 * CreateInitialMediaMapFromFile scans that folder into a CategorizeDatabase that maps each file
 * type and id to time-keyed file names. Point queries (GetValue) and range queries (GetValues)
 * first choose files from that map, then dispatch by file type to fast trend, waveform, event or
 * reference readers, which read records through a static reader pool or directly through
 * CMSDatabaseReaderWriter. Configuration records are loaded lazily, cached per instance, and also
 * back exception deviation lookups, waveform status and rack checks. Shared state is guarded by
 * the inherited _lock, and until a database file is set IsActive is false and most queries return
 * empty results.
 */
namespace Normevex.Core.Service
{
    using Adapter.File;
    using Client.Helpers;
    using Domain;
    using Domain.CMS;
    using Domain.DataRecords;
    using DataTranslator;
    using Extensions;
    using Interfaces;
    using Model;
    using Threading;
    using Normevex.Core.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Threading;

    /// <summary>
    /// Combines the inherited file-reference handling with retrieval, client-proxy and data-loaded
    /// event members; the static reader pool and creator are shared by every instance in the
    /// process.
    /// </summary>
    public class CMSHistoricalDatabase : MediaBase, IBufferedDataRetrieval, IDataRetrievalEvents, IClientService
    {
        /// <summary>
        /// Name of a synthetic item that is not a real file: GetInformationItems appends it to the
        /// file list, and GetInformation matches it by suffix and answers with serialized
        /// configuration instead of file bytes.
        /// </summary>
        public static string MPSRackConfigurationFile = "storeConfiguration.txt";
        private const int MinutesOfWaveformsToQueryForSingleValue = 40;
        /// <summary>
        /// Range queries on non-waveform types widen the file-selection window by this many minutes
        /// at each end, unless the bound is DateTime.MinValue or DateTime.MaxValue, which would
        /// overflow.
        /// </summary>
        private const int MinutesToExtendDataQuery = 1;
        /// <summary>
        /// Passed to the reader pool constructor in the static constructor as its size argument.
        /// </summary>
        public const int PoolSize = 600;
        protected CategorizeDatabase database_categories;
        /// <summary>
        /// Tolerance handed to FastTrendList.FindSample for single-value fast trend lookups; the
        /// constructor replaces this default when a file-name time helper is supplied.
        /// </summary>
        protected int interpolationToleranceSeconds = MediaFileTimeIdAdapter.DefaultNumberOfMinutesInInterval * 60;
        protected IFileTimeHelper fileNameTimeIdHelper;
        protected string rackName;
        /// <summary>
        /// Lazily loaded by GetConfiguration; an empty list means "not loaded yet", so a config
        /// folder with no records is re-read on every call.
        /// </summary>
        protected IList<Record> rackConfigRecords = new List<Record>();
        /// <summary>
        /// Loaded after the rack records; any rack record whose Id also appears here is dropped
        /// from the rack list, so these records take precedence.
        /// </summary>
        protected IList<Record> cmsConfigRecords = new List<Record>();
        /// <summary>
        /// Static, so every instance draws readers from the same pool and CloseInner on any
        /// instance clears it for all of them.
        /// </summary>
        private static Pool<IArchiveReader> reader_pool;
        /// <summary>
        /// Static and overwritten by each constructor; the pool's factory lambda reads it only when
        /// a reader is created, so the creator from the most recently constructed instance is the
        /// one used.
        /// </summary>
        private static IArchiveReaderCreator archiveReaderCreator;
        /// <summary>
        /// Per-id exception deviation cache keyed by the CacheId's Guid string; CloseReader clears
        /// it so values from a previous database are not reused.
        /// </summary>
        protected Cache<float, string, CacheId> excDevCache = new Cache<float, string, CacheId>((cid, s) => cid.Id.ToString(), 100)
        {
            IsReadOnly = true
        };
        /// <summary>
        /// The name helper decides interval sizes and the interpolation tolerance; the content
        /// helper goes to the base class together with nameId.
        /// </summary>
        public CMSHistoricalDatabase(IFileTimeHelper fileNameTimeService, IFileTimeHelper fileContentTimeService,
            IArchiveReaderCreator archiveReaderCreator, string nameId)
            : base(nameId, fileContentTimeService)
        {
            // Must be assigned before the pool creates its first reader, because the pool's
            // factory reads this static field at creation time.
            CMSHistoricalDatabase.archiveReaderCreator = archiveReaderCreator;

            database_categories = new CategorizeDatabase(nameId);
            fileNameTimeIdHelper = fileNameTimeService;
            // Without a name helper the tolerance stays at the default; with one, for example
            // MinutesPerInterval = 10, the tolerance becomes 600 seconds.
            if (fileNameTimeIdHelper.IsNotNull())
            {
                interpolationToleranceSeconds = fileNameTimeIdHelper.MinutesPerInterval * 60;
            }
            NumberOfWeeksToCache = 1;
        }
        /// <summary>
        /// Runs once, before the type is first used; the factory lambda defers reading
        /// archiveReaderCreator until a reader is actually needed, after an instance constructor
        /// has assigned it.
        /// </summary>
        static CMSHistoricalDatabase()
        {
            reader_pool = new Pool<IArchiveReader>(
                file => archiveReaderCreator.Create(file)
                , PoolSize
                , true
                );
        }

        #region Public Properties
        /// <summary>
        /// Combines the constructor's nameId with the current database file name, so log lines show
        /// both the instance and the file it is reading.
        /// </summary>
        public string NameId
        {
            get { return nameId + " CMSHistoricalDatabase: " + DatabaseName; }
        }
        public int NumberOfWeeksToCache { get; set; }

        /// <summary>
        /// Simply the inherited CrashFileName; it is empty until Initialize sets a file reference.
        /// </summary>
        public string DatabaseName
        {
            get { return CrashFileName; }
        }
        public string RackName { get { return rackName; } }
        public string Error { get; private set; }
        
        /// <summary>
        /// Exposes the categorized file map directly, so callers share the same instance that
        /// RemoveFiles and CloseInner modify.
        /// </summary>
        public CategorizeDatabase FileMap { get { return database_categories; } }
        #endregion

        #region Public Methods
        /// <summary>
        /// Re-points the instance at another database file; a case-insensitive match with the
        /// current name does nothing, so repeated calls with the same file keep caches and readers
        /// intact.
        /// </summary>
        public void Initialize(string databaseName, string rackName)
        {
            lock (_lock)
            {
                if (string.Compare(CrashFileName, databaseName, true) != 0)
                {
                    Log.AtInfo("Initializing CMS Reader (" + NameId + ").  Was: " + CrashFileName + " Is: " + databaseName);
                    // Closes readers and the file map for the old database before the new
                    // reference is set, so no pooled reader for the old files survives the switch.
                    CloseInner();
                    this.rackName = rackName;
                    SetFileReference(databaseName, true);
                    // Emptying both config lists makes the next GetConfiguration call reload from
                    // the new database's folders.
                    rackConfigRecords.Clear();
                    cmsConfigRecords.Clear();
                }
            }
        }

        /// <summary>
        /// Clears the exception deviation cache before the base Close, both under the same lock, so
        /// no query can repopulate it from the old configuration in between.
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
        #endregion

        #region Protected Methods

        /// <summary>
        /// Clearing the static pool affects every instance sharing it, not only this one.
        /// </summary>
        protected override void CloseInner()
        {
            lock (_lock)
            {
                reader_pool.Clear();
                database_categories.Close();
                Log.AtInfo("CMS Media Reader Closed");
            }
        }

        /// <summary>
        /// Turns a placeholder file path into the folder beside it named after the file without its
        /// extension; for example a file "D:\data\rack1.db" gives "D:\data\rack1". A null or empty
        /// argument gives an empty string.
        /// </summary>
        public static string GetBaseFolder(string folderPlaceholderFile)
        {
            string result = string.Empty;
            if (folderPlaceholderFile.IsNotNullOrEmpty())
            {
                var rootbasedir = Path.GetDirectoryName(folderPlaceholderFile);
                var baseFolderName = Path.GetFileNameWithoutExtension(folderPlaceholderFile);
                result = Path.Combine(rootbasedir, baseFolderName);
            }
            return result;
        }

        /// <summary>
        /// Builds the file map inside Log.It, creating the base folder first so the categorization
        /// scan always has a directory to walk.
        /// </summary>
        protected override void CreateInitialMediaMapFromFile()
        {
            Log.It("Initial Categorization Complete for: " + CrashFileName
                , () =>
                {
                    string baseFolder = GetBaseFolder(CrashFileName);
                    if (!Directory.Exists(baseFolder))
                    {
                        Directory.CreateDirectory(baseFolder);
                    }
                    // The Closing flag is checked before and after categorization so a close
                    // during the slow folder scan skips both the scan and the loaded notification.
                    if (!Closing)
                    {
                        Log.AtInfo("Initializing files in: " + baseFolder + " instance: " + NameId);
                        database_categories.Initialize(baseFolder, rackName);
                    }
                    if (!Closing)
                    {
                        // Fires the data-loaded event on a background task, so listeners run after
                        // the map is built and do not block this thread.
                        DataLoaded();
                    }
                });
        }
        /// <summary>
        /// Drops files that lie under this database's base folder from both the inherited entry
        /// keys and the categorized map; paths outside the folder are ignored.
        /// </summary>
        protected void RemoveFiles(IEnumerable<string> fileEntries)
        {
            if (CrashFileName.IsNotNullOrEmpty())
            {
                lock (_lock)
                {
                    // Both the folder prefix and the incoming paths are lowercased, so the prefix
                    // test is case-insensitive and the collections receive lowercased paths.
                    string lowerFolderKey = GetBaseFolder(CrashFileName).ToLower();
                    var removeFileList = fileEntries
                        .Where(f => f.ToLower().StartsWith(lowerFolderKey)).ToList()
                        .ConvertAll(f => f.ToLower());

                    removeFileList.Each(file => CrashFileEntryKeys.Remove(file));
                    database_categories.RemoveFiles(removeFileList);
                }
            }
        }
        #endregion

        #region IDataRetrieval Implementation

        /// <summary>
        /// Returns CMS records followed by rack records, loading each list on first use under the
        /// lock; with no database file, or when loading throws, it returns an empty list and logs
        /// the error.
        /// </summary>
        public virtual IList<Record> GetConfiguration()
        {
            IList<Record> records = new List<Record>();

            try
            {
                if (CrashFileName.IsNotNullOrEmpty())
                {
                    if (rackConfigRecords.Count == 0)
                    {
                        lock (_lock)
                        {
                            var rackConfigPath = Path.Combine(GetBaseFolder(CrashFileName), ConfigFolderIndicator);
                            rackConfigRecords = CMSDatabaseReaderWriter.GetConfigRecords(rackConfigPath, RackConfigFileIndicator);
                        }
                    }

                    if (cmsConfigRecords.Count == 0)
                    {
                        lock (_lock)
                        {
                            var cmsConfigPath = Path.Combine(GetBaseFolder(CrashFileName), ConfigFolderIndicator, CMSConfigFolderIndicator);
                            cmsConfigRecords = CMSDatabaseReaderWriter.GetConfigRecords(cmsConfigPath, CMSConfigFileIndicator);
                            // Rack records are removed when a CMS record has the same Id, so a
                            // record present in both lists is returned only once, in its CMS form.
                            var deletedCmsRecs = rackConfigRecords.Where(rec => cmsConfigRecords.Any(cmsRec => cmsRec.Id == rec.Id)).ToList();
                            deletedCmsRecs.Each(rec => rackConfigRecords.Remove(rec));
                        }
                    }

                    // A fresh list is built on each call, so callers that change the returned list
                    // do not alter the cached rack and CMS lists.
                    var allRecords = new List<Record>();
                    allRecords.Append(cmsConfigRecords);
                    allRecords.Append(rackConfigRecords);
                    records = allRecords;
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to GetConfiguration");
            }

            return records;
        }

        /// <summary>
        /// Public entry point for single-time queries; the work is done by GetHistoricalValue.
        /// </summary>
        public virtual IList<TimeSeriesData> GetValue(CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTimeUtc)
        {
            return GetHistoricalValue(fileType, idList, sampleTimeUtc);
        }
        

        /// <summary>
        /// Answers a query at one instant: waveforms go through per-id file selection, other types
        /// through the range map at exactly sampleTimeUtc; an inactive instance returns an empty
        /// list, and an exception is logged with whatever results were gathered so far returned.
        /// </summary>
        private IList<TimeSeriesData> GetHistoricalValue(CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTimeUtc)
        {
            IList<TimeSeriesData> sampleList = new List<TimeSeriesData>();
            if (!IsActive())
            {
                return new List<TimeSeriesData>();
            }

            try
            {
                var fileListPerIdMap = database_categories.GetFileList(fileType);
                // The end time of the file interval that contains the sample time;
                // GetIndividualValue uses it as the key to find the files just before, at and
                // after that interval.
                DateTime wfFileQueryTime
                    = fileNameTimeIdHelper.GetMaxTimeForInterval(fileNameTimeIdHelper.GetFileTime(sampleTimeUtc));

                if (fileType == CrashFileTypes.Waveform)
                {
                    // this method will call GetSample for all waveform CacheIds
                    sampleList = GetValueWaveform(idList, sampleTimeUtc, fileListPerIdMap, wfFileQueryTime);

                    // Overall speed must be computed from stored speed channels
                    var speedList = new List<TimeSeriesData>();
                    // Speed ids are excluded from the waveform read in GetValueWaveform and are
                    // instead answered from FastTrend data over each waveform's time span.
                    var speedIds = idList.Where(id => DataReference.IsSpeed(id.RelationshipTypeId)).ToList();
                    foreach (var wv in sampleList)
                    {
                        if (wv.Points.Count > 0)
                        {
                            // Status is derived from the configuration and from further range
                            // queries through GetHistoricalValues, which this call passes in as a
                            // callback.
                            wv.SetWaveformStatus(GetConfiguration(), GetHistoricalValues);
                            if (speedIds.Any())
                            {
                                // The speed query spans the waveform's first to last point time
                                // with no value limit and a new token, so the caller's
                                // cancellation does not stop it.
                                speedList.Append(GetHistoricalValues(CrashFileTypes.FastTrend, speedIds.ToList(),
                                    wv.Points[0].TimeValue, wv.Points[wv.Points.Count - 1].TimeValue,
                                    Int32.MaxValue, DataRetrievalAlgorithm.PlotValues, new CancellationTokenSource()));
                            }
                        }

                    }
                    sampleList.Append(speedList);
                }
                else
                {
                    // Guid.Empty is passed instead of an id here, unlike GetIndividualFileList,
                    // which passes each id's Guid.
                    var fileList = database_categories.GetFileListInRange(
                        fileListPerIdMap, Guid.Empty,
                        sampleTimeUtc, sampleTimeUtc);

                    sampleList.Append(GetValueInner(fileList, fileType, idList, sampleTimeUtc));

                    // A FastTrend point query also draws on the per-id WaveformFastTrend files,
                    // read through the same FastTrend reader path.
                    if (fileType == CrashFileTypes.FastTrend)
                    {
                        // Get the Waveform files for Waveform Records
                        fileListPerIdMap = database_categories.GetFileList(CrashFileTypes.WaveformFastTrend);
                        sampleList.Append(
                            GetIndividualValue(fileType, idList, sampleTimeUtc,
                                fileListPerIdMap, wfFileQueryTime)
                            );
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to GetValue");
            }

            return sampleList;
        }

        /// <summary>
        /// Removes speed ids from the list before reading, then delegates to GetIndividualValue
        /// with the Waveform file type.
        /// </summary>
        protected IList<TimeSeriesData> GetValueWaveform(IList<CacheId> idList,
            DateTime sampleTime, IDictionary<Guid, SortedList<DateTime, IList<string>>> wfFileMap, DateTime fileQueryTime)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            var wfIdList = idList.Where(id => !DataReference.IsSpeed(id.RelationshipTypeId)).ToList();
            result = GetIndividualValue(CrashFileTypes.Waveform, wfIdList.ToList(), sampleTime, wfFileMap, fileQueryTime);
            return result;
        }
        
        private IFileTimeId GetTimeId(string path)
        {
            IFileTimeId result = null;
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            var entryParts = dirInfo.Name.Split(FilePartsSeparator[0]);

            if (entryParts.Length == 2)
            {
                try
                {
                    var baseTime = Convert.ToInt32(entryParts[0]);
                    var intervalTime = Convert.ToInt32(entryParts[1]) * 1000;
                    result = CrashFileTimeId.Create(baseTime, intervalTime);
                }
                catch (Exception ex)
                {
                    ex.Log("Not a data directory: " + path);
                }
            }

            return result;
        }

        /// <summary>
        /// For each id found in the map, collects up to three groups of files around fileQueryTime
        /// (the last group keyed before it, any keyed exactly at it, and the first keyed after it)
        /// and reads that id alone from them; ids with no map entry produce nothing.
        /// </summary>
        private IList<TimeSeriesData> GetIndividualValue(CrashFileTypes fileType,
            IList<CacheId> idList,
            DateTime sampleTime,
            IDictionary<Guid, SortedList<DateTime, IList<string>>> fileListPerIdMap,
            DateTime fileQueryTime)
        {
            IList<TimeSeriesData> sampleList = new List<TimeSeriesData>();
            
            foreach (var id in idList)
            {
                SortedList<DateTime, IList<string>> crashFileList;
                if (fileListPerIdMap.TryGetValue(id.Id, out crashFileList))
                {
                    // For example, with keys 10:00, 10:10 and 10:20 and a query key of 10:10, the
                    // before, exact and after groups are those of 10:00, 10:10 and 10:20.
                    var exactList = crashFileList.Where(kvp => kvp.Key == fileQueryTime);
                    
                    var lastBeforeList = crashFileList.Where(kvp => kvp.Key < fileQueryTime);
                   
                    var lastBefore = lastBeforeList.LastOrDefault();

                    // Check for next sequence for wf files.
                    var nextAfterList = crashFileList.Where(kvp => kvp.Key > fileQueryTime);

                    var nextAfter = nextAfterList.FirstOrDefault();
                    
                    IList<String> wfFileList = new List<string>();
                    wfFileList.Append(lastBefore.Value);
                    exactList.Each(flp => wfFileList.Append(flp.Value));
                    
                    // When no key is later than the query time, FirstOrDefault yields a default
                    // pair whose Key is DateTime.MinValue, so this test keeps that empty entry out
                    // of the list.
                    if (nextAfter.Key > fileQueryTime)
                    {
                        wfFileList.Append(nextAfter.Value);
                    }
                   
                    // Each id is read on its own with a one-element id list, so the selected files
                    // are queried once per id.
                    sampleList.Append(
                        GetValueInner(wfFileList, fileType, new List<CacheId> { id}, sampleTime
                        )
                    );
                }
            }
            return sampleList;
        }

        /// <summary>
        /// Reads records for the given ids and time window through a reader taken from the static
        /// pool under the file name; the using block disposes the pool handle when the read is
        /// done.
        /// </summary>
        private IEnumerable<IList<Record>> GetFileData(string fileName,
                                                            IList<Guid> recordIds,
                                                            DateTime startTime,
                                                            DateTime endTime,
                                                            bool getPrevAndNext)
        {
            IEnumerable<IList<Record>> recordLists = new List<IList<Record>>();
            using (var archiveReaderLocal = reader_pool.Get(fileName, "pmr"))
            {
                recordLists = archiveReaderLocal.Get().GetRecords(recordIds, startTime, endTime, getPrevAndNext);
                var count = recordLists.Sum(list => list.Count);
            }
            return recordLists;
        }

        /// <summary>
        /// Reads the same kind of records directly through CMSDatabaseReaderWriter, bypassing the
        /// reader pool; the event and reference paths use this.
        /// </summary>
        private IEnumerable<IList<Record>> GetFileDataNoCaching(string fileName,
                                                            IList<Guid> recordIds,
                                                            DateTime startTime,
                                                            DateTime endTime,
                                                            bool getPrevAndNext)
        {
            return CMSDatabaseReaderWriter.GetFileRecords(fileName, recordIds, startTime, endTime, getPrevAndNext);
        }

        /// <summary>
        /// Looks up the id's Measurement in the configuration and asks ExceptionDeviationHelper for
        /// its deviation; a missing measurement or a null helper result gives 0, and that 0 is
        /// cached like any other value.
        /// </summary>
        protected float GetExceptionDeviation(CacheId id)
        {
            return excDevCache.Check("ExceptionDeviation", id
                , cid =>
                    {
                        float excDeviation = 0;
                        IList<Record> configRecords = GetConfiguration();
                        var measurement = configRecords.FirstOrDefault(rec => rec is Measurement && rec.Id == cid.Id) as Measurement;
                        if (measurement.IsNotNull())
                        {
                            var settingsHelper = new ExceptionDeviationHelper();
                            var excMeasurement = settingsHelper.CreateExceptionDeviation(measurement, configRecords);
                            if (excMeasurement.IsNotNull())
                            {
                                excDeviation = excMeasurement.ExceptionDeviation;
                            }
                        }
                        return excDeviation;
                    });
        }

        /// <summary>
        /// Dispatches a range query by file type; FastTrendGroup and any other unlisted type fall
        /// through and return an empty list.
        /// </summary>
        protected IList<TimeSeriesData> GetValuesInner(CrashFileTypes fileType, IList<string> fileList,
                                                    IList<CacheId> idList,
                                                    DateTime startTime,
                                                    DateTime endTime,
                                                    int maxValues,
                                                    DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            if (fileType == CrashFileTypes.FastTrend || fileType == CrashFileTypes.WaveformFastTrend)
            {
                var fastTrendAlgorithm = algorithm;
                if (fileType == CrashFileTypes.WaveformFastTrend)
                {
                    fastTrendAlgorithm = DataRetrievalAlgorithm.OnlyRecorded; // Do not allow waveform FastTrends to interpolate
                }

                // Each id is paired with its exception deviation before the fast trend query runs,
                // so configuration is read once per id, through the cache, before any file work
                // starts.
                IList<Tuple<CacheId, float>> idListWithExcDev = new List<Tuple<CacheId, float>>();
                idList.Each(id => idListWithExcDev.Add(Tuple.Create(id, GetExceptionDeviation(id))));
                Log.It("GetFtValues for: " + fileList.FirstOrDefault() + " " + startTime + " " + endTime + " file count: " + fileList.Count + " id count: " + idList.Count
                    , () => result = GetFastTrendValues(fileList, idListWithExcDev, startTime, endTime, maxValues, fastTrendAlgorithm, cancelToken)
                    );
            }
            else if (fileType == CrashFileTypes.Waveform)
            {
                Log.It("GetWfValues for: " + fileList.FirstOrDefault() + " " + startTime + " " + endTime + " file count: " + fileList.Count + " id count: " + idList.Count
                    , () => result = GetWaveformValues(fileList, idList, startTime, endTime, maxValues, cancelToken)
                    );
            }
            else if (fileType == CrashFileTypes.Event)
            {
                Log.It("GetEvValues for: " + fileList.FirstOrDefault() + " " + startTime + " " + endTime + " file count: " + fileList.Count + " id count: " + idList.Count
                    , () => result = GetEventValues(fileList, idList, startTime, endTime, maxValues, cancelToken)
                    );
            }
            else if (fileType == CrashFileTypes.Reference)
            {
                // The reference path takes no value limit, so maxValues does not cap reference
                // results.
                Log.It("GetRefValues for: " + fileList.FirstOrDefault() + " " + startTime + " " + endTime + " file count: " + fileList.Count + " id count: " + idList.Count
                    , () => result = GetReferenceValues(fileList, idList, startTime, endTime, cancelToken)
                    );
            }
            return result;
        }
        /// <summary>
        /// Dispatches a single-time query by file type; only FastTrend, Waveform and Event are
        /// handled, and every other type returns an empty list.
        /// </summary>
        protected IList<TimeSeriesData> GetValueInner(IList<string> fileList, CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTime)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            if (fileType == CrashFileTypes.FastTrend)
            {
                Log.It("GetFtValue for: " + fileList.FirstOrDefault() + " " + sampleTime + " file count: " + fileList.Count + " id count: " + idList.Count
                    , () => result = GetFastTrendValue(fileList, idList, sampleTime)
                    );
            }
            else if (fileType == CrashFileTypes.Waveform)
            {
                Log.It("GetWfValue for: " + fileList.FirstOrDefault() + " " + sampleTime + " file count: " + fileList.Count + " id count: " + idList.Count
                    , () => result = GetWaveformValue(fileList, idList, sampleTime)
                    );
            }
            else if (fileType == CrashFileTypes.Event)
            {
                Log.It("GetEvValue for: " + fileList.FirstOrDefault() + " " + sampleTime + " file count: " + fileList.Count + " id count: " + idList.Count
                    , () => result = GetEventValue(fileList, idList, sampleTime)
                    );
            }
            return result;
        }

        /// <summary>
        /// Reads every listed file without the pool for a zero-width window at sampleTime, with no
        /// previous or next records requested, then picks one event per id.
        /// </summary>
        protected IList<TimeSeriesData> GetEventValue(IList<string> fileList, IList<CacheId> idList, DateTime sampleTime)
        {
            IList<TimeSeriesData> results = new List<TimeSeriesData>();
            IList<EventView> recList = new List<EventView>();

            foreach (var file in fileList)
            {
                // gets records >= startTime and <= endTime
                var fileRecLists = GetFileDataNoCaching(file, idList.ToList().ConvertAll(cid => cid.Id), sampleTime, sampleTime, false);

                foreach (var fileRecList in fileRecLists)
                {
                    recList.Append(fileRecList.Select(rec => rec as EventView));
                }
            }
            results = GetBestEvent(idList, sampleTime, recList);
            return results;
        }

        /// <summary>
        /// For each id, sorts its events by timestamp and picks the latest at or before sampleTime,
        /// falling back to the earliest event when all are later; ids with no events get no series.
        /// </summary>
        public static IList<TimeSeriesData> GetBestEvent(IList<CacheId> idList, DateTime sampleTime, IList<EventView> eventList)
        {
            IList<TimeSeriesData> sampleList = new List<TimeSeriesData>();
            foreach (var id in idList)
            {
                var events = eventList.Where(ft => ft.Id == id.Id).OrderBy(ft => ft.TimeStamp).ToList();
                if (events.Any())
                {
                    // For example, with events at 09:00 and 11:00, a sample at 10:00 returns the
                    // 09:00 event, and a sample at 08:00 falls back to the 11:00 event.
                    var evItem = events.LastOrDefault(ev => ev.TimeStamp <= sampleTime);
                    if (evItem.IsNull())
                    {
                        evItem = events.First();
                    }
                    var sample = new TimeSeriesData(id, Range<DateTime>.Create(sampleTime, sampleTime), sampleTime);
                    // The event is stored as the point's Description; no TimeValue is set on this
                    // point.
                    sample.Points = new List<NormevexValue>() {new NormevexValue() {Description = evItem}};
                    sampleList.Add(sample);
                }
            }
            return sampleList;
        }

        /// <summary>
        /// Reads each file through the pool for the sample instant with the previous-and-next flag
        /// set to true, then reduces the records to one sample per id with the instance's
        /// interpolation tolerance.
        /// </summary>
        protected IList<TimeSeriesData> GetFastTrendValue(IList<string> fileList, IList<CacheId> idList, DateTime sampleTime)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            IList<IFastTrend> fastTrendList = new List<IFastTrend>();
            // Duplicate ids are removed before reading so each record Guid is requested once per
            // file.
            IList<Guid> recordIds = idList.ToList().ConvertAll(cid => cid.Id).Distinct().ToList();

            foreach (var file in fileList)
            {
                Log.AtInfo("Getting fast trend data from: " + file);
                // gets records >= startTime and <= endTime
                foreach (var fileRecList in GetFileData(file, recordIds, sampleTime, sampleTime, true))
                {
                    fastTrendList.Append(fileRecList.Select(rec => rec as IFastTrend));
                }
            }
            result = GetBestSample(idList, sampleTime, fastTrendList, interpolationToleranceSeconds);

            return result;
        }

        /// <summary>
        /// Groups the records by id, orders them by TimestampBase, and lets
        /// FastTrendList.FindSample pick or interpolate a single point within the given tolerance;
        /// ids with no records are left out.
        /// </summary>
        public static IList<TimeSeriesData> GetBestSample(IList<CacheId> idList, DateTime sampleTime, IList<IFastTrend> fastTrendList, int interpolationToleranceInSeconds)
        {
            IList<TimeSeriesData> sampleList = new List<TimeSeriesData>();
            foreach (var id in idList)
            {
                var recs = fastTrendList.Where(ft => ft.Id == id.Id).OrderBy(ft => ft.TimestampBase).ToList();
                if (recs.Any())
                {
                    var list = new FastTrendList(recs);
                    var sample = new TimeSeriesData(id, Range<DateTime>.Create(sampleTime, sampleTime), sampleTime);
                    sample.Points = new List<NormevexValue>() { list.FindSample(sampleTime, interpolationToleranceInSeconds) };
                    sampleList.Add(sample);
                }
            }
            return sampleList;
        }

        /// <summary>
        /// Shared stop test for the range readers: true when the instance is closing or the
        /// caller's token is cancelled.
        /// </summary>
        private bool ShouldStopProcessing(CancellationTokenSource cancelToken)
        {
            return Closing || cancelToken.IsCancellationRequested;
        }

        /// <summary>
        /// Hands the whole file list, the ids with their deviations, the static pool and the
        /// cancellation token to FastTrendFileQuery, whose MapReduce produces the series.
        /// </summary>
        private IList<TimeSeriesData> GetFastTrendValues(IList<string> fileList, IList<Tuple<CacheId, float>> idListWithExcDev,
                                                        DateTime startTime,
                                                        DateTime endTime,
                                                        int maxValues,
                                                        DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken)
        {
            FastTrendFileQuery query = new FastTrendFileQuery(CMSHistoricalDatabase.reader_pool, idListWithExcDev, startTime, endTime, cancelToken, algorithm, maxValues);

            return query.MapReduce(fileList); 
        }

        /// <summary>
        /// Narrows the file list per id to files whose names contain that id's Guid, refines each
        /// group with GetApplicableFiles, reads every chosen file for all ids, then picks one
        /// waveform per id.
        /// </summary>
        protected IList<TimeSeriesData> GetWaveformValue(IList<string> fileList, IList<CacheId> idList, DateTime sampleTime)
        {
            IList<TimeSeriesData> results = new List<TimeSeriesData>();
            IList<WaveformData> waveformList = new List<WaveformData>();
            ConcurrentQueue<Record> concurrentCollection = new ConcurrentQueue<Record>();

            IList<string> validWfFiles = new List<string>();
            foreach (var id in idList)
            {
                // First Filter the files which have the same guid as that
                // of the id. Since the fileName is in the format
                // BaseTime.Interval.Guid.Guid we are looking for occurrences
                // of the guid in each of the file name strings.
                validWfFiles.Append(GetApplicableFiles(fileList.Where(fName => fName.Contains(id.Id.ToString())).ToList(), sampleTime, sampleTime));
            }
            foreach (var file in validWfFiles)
            {
                Log.AtInfo("Getting waveform data from: " + file);
                // Get the records in the file for the corresponting waveform ids between the given time range
                // If clicking into the plot area - it should display the Wf points clicked on or even exact time the
                // waveform event took place if no points were clicked on, instead of empty wf display.
                foreach (var fileRecList in GetFileData(file, idList.Select(x => x.Id).ToList(), sampleTime, sampleTime, true))
                {
                    foreach (var rec in fileRecList)
                    {
                        concurrentCollection.Enqueue(rec);
                    }
                }
            }
            waveformList.Append(
                // get the entire lists then convert back to IList<WaveformData> so that it doesn't try to concurrently modify
                // it as it is being enumerated
                concurrentCollection.ToList().ConvertAll(rec => rec as WaveformData));

            // Records of other ids that come back from a file are sorted out here, because
            // GetBestWaveform filters by id.
            results = GetBestWaveform(idList, sampleTime, waveformList);

            return results;
        }

        /// <summary>
        /// For each id, orders its waveforms by first timestamp and takes the latest one that
        /// starts at or before the sample time; unlike events there is no fallback, so an id whose
        /// waveforms all start later gets no series.
        /// </summary>
        public static IList<TimeSeriesData> GetBestWaveform(IList<CacheId> idList, DateTime sampleTime, IList<WaveformData> waveformList)
        {
            IList<TimeSeriesData> sampleList = new List<TimeSeriesData>();
            foreach (var id in idList)
            {
                var wfs = waveformList.Where(wf => wf.Id == id.Id).OrderBy(wf => wf.TimeStamps[0]).ToList();
                if (wfs.Any())
                {
                    // Start times are FastTrendData.BaseTime plus the first timestamp in ticks and
                    // are compared against the sample time converted to UTC.
                    var waveform = wfs.LastOrDefault(wf => FastTrendData.BaseTime.AddTicks(wf.TimeStamps[0]) <= sampleTime.ToUniversalTime());
                    if (waveform.IsNotNull())
                    {
                        var sample = new TimeSeriesData(id, Range<DateTime>.Create(sampleTime, sampleTime), sampleTime);
                        sample.Points = waveform.ToNormevexValues();
                        sampleList.Add(sample);
                    }
                }
            }
            return sampleList;
        }

        /// <summary>
        /// Walks the files from the last in the list to the first and stops once the running record
        /// count passes maxEvents; a cancelled or closing query ends the loop early.
        /// </summary>
        protected IList<TimeSeriesData> GetEventValues(IList<string> fileList, IList<CacheId> idList,
                                                    DateTime startTime,
                                                    DateTime endTime,
                                                    int maxEvents, CancellationTokenSource cancelToken)
        {
            IList<TimeSeriesData> eventList = new List<TimeSeriesData>();
            IList<EventView> recList = new List<EventView>();
            var cntRecs = 0;
            foreach (var file in fileList.Reverse())
            {
                IList<EventView> reversedRecs = new List<EventView>();

                if (ShouldStopProcessing(cancelToken))
                    break;

                // gets records >= startTime and <= endTime
                var fileRecLists = GetFileDataNoCaching(file, idList.ToList().ConvertAll(cid => cid.Id), startTime, endTime, false);

                foreach (var fileRecList in fileRecLists)
                {
                    if (ShouldStopProcessing(cancelToken))
                        break;

                    // Take caps what is kept, while the counter adds each list's full size; for
                    // example, with maxEvents 100, a 70-record list keeps 70 (count 70), then a
                    // 50-record list keeps 30 (count 120), which ends both loops.
                    reversedRecs.Append(fileRecList.Select(rec => rec as EventView).Take(maxEvents - cntRecs));
                    cntRecs += fileRecList.Count;
                    if (cntRecs > maxEvents)
                        break;
                }
                // Each earlier file's records are placed ahead of those already gathered, which
                // keeps file order in the list; GetRangeEvents sorts by timestamp anyway.
                recList = reversedRecs.Append(recList);
                if (cntRecs > maxEvents)
                    break;
            }

            // A cancelled or Closing query returns an empty list rather than partial events.
            if (!ShouldStopProcessing(cancelToken))
                eventList = GetRangeEvents(idList, startTime, endTime, recList);

            return eventList;
        }

        /// <summary>
        /// For each id, when the record list is not empty, builds a series over the range from the
        /// whole list sorted by timestamp, with each event as Description and its timestamp as
        /// TimeValue; an empty list yields no series for any id.
        /// </summary>
        public static IList<TimeSeriesData> GetRangeEvents(IList<CacheId> idList, DateTime startTime, DateTime endTime, IList<EventView> recList)
        {
            IList<TimeSeriesData> eventList = new List<TimeSeriesData>();
            foreach (var id in idList)
            {
                if (recList.Any())
                {
                    var seriesData = new TimeSeriesData(id, Range<DateTime>.Create(startTime, endTime), startTime);
                    seriesData.Points = recList.OrderBy(ev => ev.TimeStamp).ToList().ConvertAll(rec => new NormevexValue() { Description = rec, TimeValue = rec.TimeStamp });
                    eventList.Add(seriesData);
                }
            }
            return eventList;
        }

        /// <summary>
        /// Reads every listed file without the pool for the given window, stopping early on cancel
        /// or close, then converts the gathered records into values for each id.
        /// </summary>
        protected IList<TimeSeriesData> GetReferenceValues(IList<string> fileList, IList<CacheId> idList,
                                                            DateTime startTime,
                                                            DateTime endTime, CancellationTokenSource cancelToken)
        {
            IList<TimeSeriesData> refList = new List<TimeSeriesData>();
            IList<Record> recList = new List<Record>();

            foreach (var file in fileList)
            {
                if (ShouldStopProcessing(cancelToken))
                    break;

                // gets records >= startTime and <= endTime
                var fileRecLists = GetFileDataNoCaching(file, idList.ToList().ConvertAll(cid => cid.Id), startTime, endTime, false);

                foreach (var fileRecList in fileRecLists)
                {
                    if (ShouldStopProcessing(cancelToken))
                        break;

                    recList.Append(fileRecList);
                }
            }
            {
                DataTranslationHelper converter = new DataTranslationHelper();
                foreach (var id in idList)
                {
                    if (ShouldStopProcessing(cancelToken))
                        break;

                    if (recList.Any())
                    {
                        var seriesData = new TimeSeriesData(id, Range<DateTime>.Create(startTime, endTime), startTime);
                        // The whole record list is converted for each id, and the start time's
                        // DateTimeKind is passed to the converter.
                        seriesData.Points = converter.RecordToNormevexValuesRange(recList, startTime.Kind);
                        refList.Add(seriesData);
                    }
                }
                return refList;
            }
        }

        /// <summary>
        /// Works in UTC, and for each id selects files whose names contain its Guid, reads
        /// waveforms lazily and puts the points of up to maxValues waveforms into one series.
        /// </summary>
        protected IList<TimeSeriesData> GetWaveformRangeValues(IList<string> fileList, IList<CacheId> idList,
                                                    DateTime startTime,
                                                    DateTime endTime,
                                                    int maxValues, CancellationTokenSource cancelToken)
        {
            DateTime startTime_u = startTime.ToUniversalTime();
            DateTime endTime_u = endTime.ToUniversalTime();
            IList<TimeSeriesData> waveformList = new List<TimeSeriesData>();
            foreach (var id in idList)
            {
                IList<string> validWfFiles = new List<string>();
                // First Filter the files which have the same guid as that
                // of the id. Since the fileName is in the format
                // BaseTime.Interval.Guid.Guid we are looking for occurrences
                // of the guid in each of the file name strings.
                validWfFiles.Append(GetApplicableFiles(fileList.Where(fName => fName.Contains(id.Id.ToString())).ToList(),
                    startTime_u, endTime_u));
                // GetWaveformsFromFile is an iterator, so SelectMany with Take stops opening
                // further files once maxValues waveforms have been produced.
                var wfList = validWfFiles.SelectMany(file => GetWaveformsFromFile(file, new List<CacheId> { id }, startTime_u, endTime_u, cancelToken))
                    .Take(maxValues).ToList();

                if (wfList.Any())
                {
                    var seriesData = new TimeSeriesData(id, Range<DateTime>.Create(startTime_u, endTime_u), startTime_u);

                    foreach (var wf in wfList.Take(maxValues))
                    {
                        seriesData.Points.Append(wf.ToNormevexValues());
                    }
                    waveformList.Append(seriesData);
                }
            }
            return waveformList;
        }
        /// <summary>
        /// Returns, per id, the last waveform in the newest file that has any waveform between one
        /// day before startTime and endTime; older files are read only when newer ones have none.
        /// </summary>
        protected IList<TimeSeriesData> GetWaveformPreviousValue(IList<string> fileList, IList<CacheId> idList,
                                                            DateTime startTime, DateTime endTime, CancellationTokenSource cancelToken)
        {
            //Show waveform displays the largest complete FT1K cycle of a waveform just previous to the time queried
            DateTime startTime_u = startTime.AddDays(-1).ToUniversalTime();
            DateTime endTime_u = endTime.ToUniversalTime();

            IList<TimeSeriesData> waveformList = new List<TimeSeriesData>();
            foreach (var id in idList)
            {
                IList<string> validWfFiles = new List<string>();

                validWfFiles.Append(GetApplicableFiles(fileList.Where(fName => fName.Contains(id.Id.ToString())).ToList(),
                    startTime_u, endTime_u));
                foreach (string file in validWfFiles.Reverse())
                {
                    var wfList = GetWaveformsFromFile(file, new List<CacheId> { id }, startTime_u, endTime_u, cancelToken).ToList();
                    if(wfList.Any())
                    {
                        var seriesData = new TimeSeriesData(id, Range<DateTime>.Create(startTime_u, endTime_u), startTime_u);
                        seriesData.Points.Append(wfList.Last().ToNormevexValues());
                        waveformList.Append(seriesData);
                        break;
                    }
                }
            }
            return waveformList;
        }

        /// <summary>
        /// A limit of one value or a zero-width window is answered with the most recent earlier
        /// waveform; any other request returns the waveforms inside the range.
        /// </summary>
        protected IList<TimeSeriesData> GetWaveformValues(IList<string> fileList, IList<CacheId> idList,
                                                    DateTime startTime,
                                                    DateTime endTime,
                                                    int maxValues, CancellationTokenSource cancelToken)
        {
            if (maxValues == 1 || startTime == endTime)
            {
                return GetWaveformPreviousValue(fileList, idList, startTime, endTime, cancelToken);
            }
            return GetWaveformRangeValues(fileList, idList, startTime, endTime, maxValues, cancelToken);
        }

        #region GetWaveformValues Helpers

        /// <summary>
        /// Lazily yields the waveforms of each id whose record time falls inside startTime to
        /// endTime, inclusive at both ends; cancellation is checked once per id, before its file
        /// read.
        /// </summary>
        private IEnumerable<WaveformData> GetWaveformsFromFile(
            string file
            , IList<CacheId> idList
            , DateTime startTime
            , DateTime endTime
            , CancellationTokenSource cancelToken)
        {
            foreach (var id in idList)
            {
                if (ShouldStopProcessing(cancelToken))
                    break;
                IList<Record> fileRecList = new List<Record>();
                Log.AtInfo("Getting waveforms data from file: " + file);
                // The read asks for previous and next records too, and the filter below then drops
                // any record outside the window or with another id.
                foreach (var fileRecords in this.GetFileData(file, new List<Guid> { id.Id }, startTime, endTime, true))
                {
                    fileRecList = fileRecords;
                    var records = fileRecList
                        .Where(rec => rec.Id == id.Id && (rec as IRecordTime).GetRecordTime(false) >= startTime && (rec as IRecordTime).GetRecordTime(false) <= endTime)
                        .Select(r => r as WaveformData)
                        .ToList();
                    foreach (var rec in records)
                    {
                        yield return rec;
                    }
                }
            }
        }

        #endregion

        #region Resolve file list for the date(s)

        // Problem here: events files can extend from FileTime X to the next multiple of 46 hours for the interval of the Event File.  Therefore
        // we may need to extract the last file before the query START time to correctly resolve events inside the search range.

        private IList<string> GetApplicableFiles(IList<string> fileList, DateTime startTime_u, DateTime endTime_u)
        {
            // A list with zero or one file is returned unchanged; the trimming below runs only
            // when there is a choice to make.
            IList<string> resultList = fileList;

            if (fileList.Count > 1)
            {
                // Files are ordered by name, so the name format must sort in time order for the
                // window logic below to hold.
                var filelist = fileList.OrderBy(f => f).ToList();
                resultList = new List<string>();
                string queryOneBack = string.Empty;

                for (int i = 0; i < filelist.Count; ++i)
                {
                    var fileEntryParts = new List<string>();
                    // GetCrashFileEntryParts and IsValidFile are inherited; a file they reject is
                    // skipped entirely and never added to the result.
                    Tuple<IFileTimeId, IFileTimeId> fileRange = GetCrashFileEntryParts(filelist[i], fileEntryParts);

                    if (IsValidFile(fileEntryParts, fileRange))
                    {
                        var fileMinTimeUtc = fileNameTimeIdHelper.GetMinTimeForInterval(fileRange.Item1);
                        var fileMaxTimeUtc = fileNameTimeIdHelper.GetMaxTimeForInterval(fileRange.Item2);
                        //if there are more files in the filterList - grab the next file
                        if (i < filelist.Count - 1)
                        {
                            //do for next file and check edge case, if next file out of range then max time of range should be min time of next file
                            var fileEntryNextParts = new List<string>();
                            Tuple<IFileTimeId, IFileTimeId> fileRangeNext = GetCrashFileEntryParts(filelist[i + 1], fileEntryNextParts);
                            if (IsValidFile(fileEntryNextParts, fileRangeNext))
                            {
                                // A file's end is taken as the next file's start, because a file's
                                // data can run up to its successor; for example, files starting at
                                // 00:00 and 10:00 give the first one an end of 10:00.
                                fileMaxTimeUtc = fileNameTimeIdHelper.GetMinTimeForInterval(fileRangeNext.Item1);
                            }
                        }
                        // A file that ends before the query start is not added yet; only the
                        // latest such file is kept, so a query can still use the one file that
                        // ends before it starts.
                        if (fileMaxTimeUtc < startTime_u)
                        {
                            queryOneBack = filelist[i];
                        }
                        else if (fileMaxTimeUtc <= endTime_u ||
                            fileMinTimeUtc <= endTime_u)
                        { // start of file or end of file is within query range
                            if (queryOneBack.IsNotNullOrEmpty())
                            {
                                resultList.Add(queryOneBack);
                                queryOneBack = string.Empty;
                            }
                            resultList.Add(filelist[i]);
                        }
                        else // must be at the end of the range
                        {
                            // The first file that starts after the query end is still added, then
                            // the scan stops, so at most one file past the range is included.
                            if (queryOneBack.IsNotNullOrEmpty())
                            {
                                resultList.Add(queryOneBack);
                                queryOneBack = string.Empty;
                            }
                            resultList.Add(filelist[i]);
                            break;
                        }
                    }
                }

                // When every file ended before the query start, the last of them is returned
                // alone.
                if (queryOneBack.IsNotNullOrEmpty())
                {
                    resultList.Add(queryOneBack);
                    queryOneBack = string.Empty;
                }
            }
            return resultList;
        }
        
        #endregion

        /// <summary>
        /// Gathers every file name of the five listed types from the categorized map, whatever the
        /// time arguments; a file listed under several ids appears once per id.
        /// </summary>
        public IList<string> GetDataItems(DateTime startTimeUtc, DateTime endTimeUtc)
        {
            IList<string> allFiles = new List<string>();
            IList<CrashFileTypes> fileTypes = new List<CrashFileTypes>()
            {
                CrashFileTypes.FastTrend,
                CrashFileTypes.Event,
                CrashFileTypes.Reference,
                CrashFileTypes.WaveformFastTrend,
                CrashFileTypes.Waveform
            };
            foreach (var type in fileTypes)
            {
                var fileListPerIdMap = database_categories.GetFileList(type);
                foreach (var pair in fileListPerIdMap)
                {
                    var filenames = pair.Value.Values;
                    filenames.Each(entry => allFiles.Append(entry));
                }
            }
            return allFiles;
        }

        /// <summary>
        /// Public entry point for range queries; the work is done by GetHistoricalValues.
        /// </summary>
        public virtual IList<TimeSeriesData> GetValues(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeUtc,
                                                        DateTime endTimeUtc, int maxValues, DataRetrievalAlgorithm algorithm,
                                                        CancellationTokenSource cancelToken)
        {
            return GetHistoricalValues(fileType, idList, startTimeUtc, endTimeUtc, maxValues, algorithm, cancelToken);
        }
        /// <summary>
        /// Selects files for the range, per id for waveform types and through the Guid.Empty lookup
        /// for others, then dispatches by type; a null token is replaced with a fresh one, and
        /// exceptions are logged with the results gathered so far returned.
        /// </summary>
        private IList<TimeSeriesData> GetHistoricalValues(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeUtc,
                                                        DateTime endTimeUtc, int maxValues, DataRetrievalAlgorithm algorithm,
                                                        CancellationTokenSource cancelToken)
        {
            if (cancelToken == null)
            {
                cancelToken = new CancellationTokenSource();
                Log.AtWarning("Someone forgot to add a token");
            }
            IList<TimeSeriesData> results = new List<TimeSeriesData>();
            try
            {
                var fileListPerIdMap = database_categories.GetFileList(fileType);
                IList<string> fileEntryList = new List<string>();
                if (fileType == CrashFileTypes.Waveform || fileType == CrashFileTypes.WaveformFastTrend)
                {
                    fileEntryList.Append(GetIndividualFileList(idList, startTimeUtc, endTimeUtc, fileListPerIdMap));
                }
                else
                {
                    // For example, a 10:00 to 11:00 query selects files for 09:59 to 11:01, while
                    // the read below still uses the caller's 10:00 and 11:00.
                    var startQueryTime = startTimeUtc == DateTime.MinValue ? startTimeUtc : startTimeUtc.AddMinutes(-MinutesToExtendDataQuery);
                    var endQueryTime = endTimeUtc == DateTime.MaxValue ? endTimeUtc : endTimeUtc.AddMinutes(MinutesToExtendDataQuery);

                    fileEntryList.Append(database_categories.GetFileListInRange(
                        fileListPerIdMap, Guid.Empty,
                        startQueryTime, endQueryTime));

                    // Exception Deviation calcs may require us to scan an additional FastTrend file
                    // because the exception deviation calc is performed over a Max 20 minute interval,
                    // and FastTrend files may contain a max of 46 hours of data.

                    if (fileType == CrashFileTypes.FastTrend)
                    {
                        // Get the Waveform files for Waveform Records; do not re-query and get re-entrant IEnumerable executions with multiple threads
                        fileListPerIdMap = database_categories.GetFileList(CrashFileTypes.WaveformFastTrend);
                        if (fileListPerIdMap.Any())
                        {
                            fileEntryList.Append(GetIndividualFileList(idList, startTimeUtc, endTimeUtc,
                                fileListPerIdMap));
                        }
                    }
                }
                // Files can be listed more than once, once per id and from both maps, so
                // duplicates are removed before any file is read.
                fileEntryList = fileEntryList.Distinct().ToList();

                // A token cancelled during file selection returns an empty list before any file is
                // opened.
                if (cancelToken.IsCancellationRequested) return results;

                if (fileType == CrashFileTypes.Waveform)
                {
                    var ftFilteredryListPerIdMap = database_categories.GetFileList(CrashFileTypes.FastTrend);
                    var ftFilteredFileEntryList = database_categories.GetFileListInRange(
                        ftFilteredryListPerIdMap, Guid.Empty,
                        startTimeUtc, endTimeUtc);

                    results = GetValuesWaveforms(fileEntryList, ftFilteredFileEntryList, idList,
                        startTimeUtc, endTimeUtc, maxValues, algorithm, cancelToken); // get Waveform values

                    // Overall speed must be computed from stored speed channels
                    IList<TimeSeriesData> speedList = new List<TimeSeriesData>();
                    var speedIds = idList.Where(id => DataReference.IsSpeed(id.RelationshipTypeId)).ToList();
                    foreach (var wv in results)
                    {
                        if(wv.Points.Count > 0)
                        {
                            // Here GetValues is passed as the status callback, so an override of
                            // that virtual method takes part, whereas the single-time path passes
                            // GetHistoricalValues.
                            wv.SetWaveformStatus(GetConfiguration(), GetValues);
                            if (speedIds.Any())
                            {
                                // A nested FastTrend query over each waveform's first to last
                                // point time, with no value limit and its own token, so the
                                // caller's cancellation does not reach it.
                                speedList.Append(GetHistoricalValues(CrashFileTypes.FastTrend, speedIds.ToList(),
                                    wv.Points[0].TimeValue, wv.Points[wv.Points.Count - 1].TimeValue,
                                    Int32.MaxValue, DataRetrievalAlgorithm.PlotValues, new CancellationTokenSource()));
                            }
                        }
                        
                    }
                    results.Append(speedList);
                }
                else
                {
                    results = GetValuesInner(fileType, fileEntryList, idList, startTimeUtc, endTimeUtc,
                        maxValues, algorithm, cancelToken);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to GetValues");
            }

            return results;
        }

        /// <summary>
        /// Drops speed ids before reading, so speed channels never go through the waveform readers.
        /// </summary>
        protected IList<TimeSeriesData> GetValuesWaveforms(IList<string> wfFileList, IList<string> ftFileList, IList<CacheId> idList,
                                            DateTime startTime, DateTime endTime, int maxValues, DataRetrievalAlgorithm algorithm,
                                            CancellationTokenSource cancelToken)
        {
            IList<TimeSeriesData> results = new List<TimeSeriesData>();
            var wfIdList = idList.Where(id => !DataReference.IsSpeed(id.RelationshipTypeId)).ToList();
            results = GetValuesInner(CrashFileTypes.Waveform, wfFileList, wfIdList.ToList(),
                startTime, endTime, maxValues, algorithm, cancelToken);
            return results;
        }

        /// <summary>
        /// Concatenates each id's file lookup for the range; the same file may appear several
        /// times, which the caller's Distinct removes.
        /// </summary>
        private IList<string> GetIndividualFileList(IList<CacheId> idList,
            DateTime startTime,
            DateTime endTime,
            IDictionary<Guid, SortedList<DateTime, IList<string>>> fileListPerIdMap)
        {
            IList<string> resultFileList = new List<string>();
            foreach (var id in idList)
            {
                resultFileList.Append(database_categories.GetFileListInRange(fileListPerIdMap, id.Id, startTime, endTime));
            }
            return resultFileList;
        }



        /// <summary>
        /// Counts values by running a full recorded range query for one id with no value limit and
        /// summing the points of every returned series; on an exception it logs and returns the
        /// count reached so far.
        /// </summary>
        public virtual int GetValueCount(CrashFileTypes fileType, CacheId id, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            var numValues = 0;
            try
            {
                var fileTimes = GetHistoricalValues(fileType, new List<CacheId> { id },
                                                            startTimeUtc, endTimeUtc,
                                                            Int32.MaxValue, DataRetrievalAlgorithm.Recorded, new CancellationTokenSource());
                foreach (var file in fileTimes)
                {
                    numValues += file.Points.Count;
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to GetValueCount");
            }
            return numValues;
        }

        /// <summary>
        /// Moves the start of a range to the start of the first file interval at or after it, using
        /// the inherited DataTimeIdHelper; when none matches or an exception occurs, the original
        /// start time is returned.
        /// </summary>
        public virtual DateTime GetMinDataTime(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeRangeUtc, DateTime endTimeRangeUtc)
        {
            DateTime minTimeUtc = startTimeRangeUtc;
            try
            {
                var startRangeId = DataTimeIdHelper.GetFileTime(startTimeRangeUtc);

                // Only the first id is used to select files; an empty list passes an empty name
                // id.
                string fileTypeNameId = string.Empty;
                if (idList.Count > 0)
                {
                    fileTypeNameId = idList.First().Id.ToString();
                }
                var fileTimeIds = GetFilesIncludingPreviousAndNext(fileType, fileTypeNameId, startTimeRangeUtc, endTimeRangeUtc);

                // A file time qualifies if it has the same base time with an interval at or past
                // the start's, or any later base time; the first one in the returned order is
                // taken.
                var inRangeFileTime = fileTimeIds.FirstOrDefault(ft =>
                                            (ft.BaseTime == startRangeId.BaseTime && ft.IntervalTime >= startRangeId.IntervalTime) ||
                                            ft.BaseTime > startRangeId.BaseTime);
                if (inRangeFileTime.IsNotNull())
                {
                    minTimeUtc = DataTimeIdHelper.GetMinTimeForInterval(inRangeFileTime);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to GetMinDataTime");
            }
            return minTimeUtc;
        }

        #endregion

        #region IClientProxy Implementation

        /// <summary>
        /// Takes a snapshot of the file entry keys under the lock and appends the synthetic
        /// configuration item name; on failure an empty list is returned.
        /// </summary>
        public virtual IList<string> GetInformationItems()
        {
            IList<string> items = new List<string>();
            try
            {
                lock (_lock)
                {
                    items = CrashFileEntryKeys.ToList().Append(MPSRackConfigurationFile);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to GetInformationItems");
            }
            return items;
        }


        /// <summary>
        /// Removes each named item from the static reader pool; every item is tried, because &amp;=
        /// evaluates each Remove call, and the result is true only if every removal returned true.
        /// </summary>
        public virtual bool UnlockItems(IList<string> itemNames)
        {
            bool result = false;
            try
            {
                result = true;
                itemNames.Each(item => result &= reader_pool.Remove(item));
            }
            catch (Exception ex)
            {
                ex.Log("Failed to unlock files: " + itemNames.Count);
            }
            return result;
        }


        /// <summary>
        /// Returns an in-memory copy of the named item: the synthetic config name yields
        /// configuration records wrapped in a config MetFile, and any other name yields the bytes
        /// of that file under the base folder. Failures are logged and return an empty stream.
        /// </summary>
        public virtual MemoryStream GetInformation(string itemName)
        {
            MemoryStream memStream = new MemoryStream();
            try
            {
                if (itemName.EndsWith(MPSRackConfigurationFile))
                {
                    MemoryStream configStream = new MemoryStream();
                    GetConfiguration().ToStream(configStream);

                    MetFile metFile = new MetFile(MetFileType.Config);
                    // The config stream must be rewound to position 0 before the MetFile reads it,
                    // since writing left it at the end.
                    configStream.Position = 0;
                    metFile.ToStream(memStream, configStream);
                }
                else
                {
                    var baseFolder = GetBaseFolder(CrashFileName);
                    var dataFile = Path.Combine(baseFolder, itemName);
                    // The path is joined to the base folder and must still resolve inside it and
                    // exist; otherwise the returned stream stays empty.
                    if (IsInsideFolder(baseFolder, dataFile) && File.Exists(dataFile))
                    {
                        Stream fileStream = CMSDatabaseReaderWriter.GetFileStream(dataFile);
                        if (fileStream.IsNotNull())
                        {
                            fileStream.Position = 0;
                            // After CopyTo the memory stream's position sits at its end, so a
                            // caller must reset Position before reading it.
                            fileStream.CopyTo(memStream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to GetInformation: " + itemName);
            }
            return memStream;
        }

        /// <summary>
        /// Resolves both paths to full form, which also removes ".." segments, and checks the
        /// prefix case-insensitively; an empty base folder falls back to the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var root = Path.GetFullPath(baseFolder.IsNotNullOrEmpty() ? baseFolder : Directory.GetCurrentDirectory());
            // The trailing separator keeps a sibling with a longer name from passing the test; for
            // example, root "D:\data\rack1\" rejects "D:\data\rack10\x" that a bare
            // "D:\data\rack1" prefix would accept.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        // Get the supported IntervalTime for this rack
        public virtual IList<Range<DateTime>> GetFileIntervals(in Guid<IAsset> rackId)
        {
            // An empty rack id or this database's own rack id returns the categorized intervals;
            // any other rack gets an empty list.
            if (rackId == Guid.Empty || IsMyRack(rackId))
            {
                return database_categories.GetFileIntervals();
            }
            return new List<Range<DateTime>>();
        }

        /// <summary>
        /// Compares the id with the first SystemRecord in the configuration; with no such record
        /// the answer is false.
        /// </summary>
        private bool IsMyRack(Guid rackId)
        {
            var result = false;
            var rackRecord = GetConfiguration().FirstOrDefault(rec => rec is Domain.SystemRecord);
            if (rackRecord.IsNotNull())
            {
                result = rackRecord.Id == rackId;
            }
            return result;
        }

        #endregion

        #region IService Implementation
        /// <summary>
        /// Empty in this class; nothing needs to run at service start.
        /// </summary>
        public virtual void Start()
        {
        }
        /// <summary>
        /// Empty, so registering has no effect here.
        /// </summary>
        public void RegisterEvents(IService serviceEvents)
        {
        }

        /// <summary>
        /// Empty, so heartbeats do nothing.
        /// </summary>
        public void HeartBeat()
        {
        }

        #endregion

        /// <summary>
        /// True only for FastTrendGroup, Event and Reference; every other type returns false.
        /// </summary>
        protected bool IsGroupedFile(CrashFileTypes fileType)
        {
            switch (fileType)
            {
                case CrashFileTypes.FastTrendGroup:
                case CrashFileTypes.Event:
                case CrashFileTypes.Reference:
                    return true;
                default:
                    return false;
            }
        }


        /// <summary>
        /// Accepts a range only if both ends are set, non-negative and the second end is not before
        /// the first; it then spans from the start of the first interval to the end of the last one
        /// in the from helper and lists that span's intervals in the to helper, or returns an empty
        /// list otherwise.
        /// </summary>
        protected IList<IFileTimeId> GetFileTimeIds(Tuple<IFileTimeId, IFileTimeId> range, IFileTimeHelper from, IFileTimeHelper to)
        {
            var intervalIdList = new List<IFileTimeId>();
            if (range.IsNotNull() && range.Item1.IsNotNull() && range.Item2.IsNotNull()
                && range.Item1.BaseTime >= 0 && range.Item1.BaseTime >= 0             // test for invalid files
                &&
                ((range.Item2.BaseTime == range.Item1.BaseTime && (range.Item2.IntervalTime >= range.Item1.IntervalTime))
                || (range.Item2.BaseTime > range.Item1.BaseTime && (range.Item2.IntervalTime >= 0)))
                )
            {
                DateTime minTime = from.GetMinTimeForInterval(range.Item1);
                DateTime maxTime = from.GetMaxTimeForInterval(range.Item2);

                intervalIdList.Append(to.GetFileTimes(minTime, maxTime));
            }
            return intervalIdList;
        }

        /// <summary>
        /// Returns the file time with the highest base time, using interval time to break ties, or
        /// null for an empty list.
        /// </summary>
        protected IFileTimeId GetMostCurrentFileTime(IList<IFileTimeId> fileTimeList)
        {
            IFileTimeId currId = fileTimeList.Count > 0 ? fileTimeList[0] : null;
            for (int idx = 1; idx < fileTimeList.Count; ++idx)
            {
                if (currId.BaseTime < fileTimeList[idx].BaseTime ||
                    (currId.BaseTime == fileTimeList[idx].BaseTime &&
                        currId.IntervalTime < fileTimeList[idx].IntervalTime))
                {
                    currId = fileTimeList[idx];
                }
            }
            return currId;
        }

        #region IDataRetrievalEvents

        /// <summary>
        /// Backing delegate for DataLoadedEvent; the accessors below replace it atomically instead
        /// of taking a lock.
        /// </summary>
        private Action dataLoadedEvent;
        public event System.Action DataLoadedEvent
        {
            // Lock-free add: combines the current delegate with the new handler and retries when
            // another thread changed the field between the read and CompareExchange.
            add
            {
                Action handler = dataLoadedEvent;
                Action comparand;
                do
                {
                    comparand = handler;
                    Action combined = (Action)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref dataLoadedEvent, combined, comparand);
                }
                while (handler != comparand);
            }
            // Removes a handler the same lock-free way, retrying until no other thread has changed
            // the field in between.
            remove
            {
                Action handler = dataLoadedEvent;
                Action comparand;
                do
                {
                    comparand = handler;
                    Action combined = (Action)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref dataLoadedEvent, combined, comparand);
                }
                while (handler != comparand);
            }
        }
        /// <summary>
        /// Invokes the handlers on a new task, so they run on another thread and DataLoaded returns
        /// without waiting for them.
        /// </summary>
        public void DataLoaded()
        {
            Task.Factory.StartNew(() =>
            {
                if (dataLoadedEvent != null)
                {
                    dataLoadedEvent();
                }
            });
        }

        #endregion

        /// <summary>
        /// Active means a database file name is set, which happens after Initialize with a new
        /// name.
        /// </summary>
        public bool IsActive()
        {
            return CrashFileName.IsNotNullOrEmpty();
        }
    }


}
