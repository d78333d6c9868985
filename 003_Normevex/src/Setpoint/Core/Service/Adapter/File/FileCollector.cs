/*
 * Pulls buffered rack snapshots from SetpointRackService, sorts their records into per-file-type,
 * per-id buffers, and flushes them through an IBufferedDataWriter into a database file on an SD,
 * HD or XC drive folder. The base class polls ProcessDataInner, which decides from elapsed time
 * and snapshot count whether to run WriteRackData. WriteRackData checks free space, deletes the
 * oldest data when below threshold, buffers new snapshots through GetAndBufferData and
 * BufferSnapshot, and writes fast trend, event and waveform data. ConfigureFile and
 * WriteConfigurationFile pick the database name and initialize the writer and reader on the same
 * placeholder file, which ProcessDataInner checks before every flush. Buffer and file work runs
 * under writeLock, and the volatile flags feed the bitmask that GetState reports to the SD card
 * state service.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Collection;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Modules;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter;
using Setpoint.Core.Model;

namespace Setpoint.Core.Service.Adapter.File
{
    /// <summary>
    /// Holds one drive folder's collection state; the base is built with drive.Type as the type and
    /// with the initial uint state cast to RackConfigurationState, so drive must be non-null before
    /// the precondition checks run.
    /// </summary>
    public class FileCollector : DataCollectorBase
    {
        /// <summary>
        /// Binary megabyte used to turn byte counts from DriveInfo and from writer file sizes into
        /// MB for thresholds and diagnostics.
        /// </summary>
        public const int BytesInMegaBytes = 1024 * 1024;
        /// <summary>
        /// More than this many snapshots since lastCollectionTime forces a flush before
        /// processCollectionTimespan has elapsed, provided minimumCollectionTimespan has passed.
        /// </summary>
        public const int SnapshotCountThreshold = 400;

        /// <summary>
        /// Drive type values matched against driveFolder.Type; some methods compare them
        /// case-insensitively with string.Compare and others exactly with ==.
        /// </summary>
        public const string FileCollectorSd = "SD";
        public const string FileCollectorHd = "HD";
        public const string FileCollectorXc = "XC";
        /// <summary>
        /// Database name used for HD drives; WriteConfigurationFile renames an existing rack-named
        /// folder to this name once.
        /// </summary>
        public const string PermanentDataFolderHd = "DATA_HD";

        /// <summary>
        /// Diagnostics key prefixes; the drive type is appended after a space, so an SD collector
        /// writes "Cmsdb Collection Time In Seconds SD".
        /// </summary>
        public const string CmsdbServiceFlushDataTime = "Cmsdb Flush Data Time In Seconds";
        public const string CmsdbServiceRackCollectionTime = "Cmsdb Collection Time In Seconds";
        public const string CmsdbAvailableFreeSpaceInMb = "Cmsdb Available Free Space In MB";
        public const string CmsdbAvailableFreeSpacePercent = "Cmsdb Available Free Space In %";

        //time range before we split files, remainder of first day contributes
        private readonly TimeSpan processCollectionTimespan = new TimeSpan(0, 5, 0);
        /// <summary>
        /// Floor on the interval between flushes: even when the snapshot count exceeds the
        /// threshold, nothing is written until more than one minute has passed, unless CollectNow
        /// is set.
        /// </summary>
        private readonly TimeSpan minimumCollectionTimespan = new TimeSpan(0, 1, 0);
        /// <summary>
        /// File type → record id → records in arrival order; AddRecord fills it, GetSampleTime
        /// relies on the first and last entries being the earliest and latest, and ClearBufferData
        /// empties it after each write pass.
        /// </summary>
        private readonly IDictionary<CrashFileTypes, IDictionary<Guid, IList<Record>>> dataBufferMap = new Dictionary<CrashFileTypes, IDictionary<Guid, IList<Record>>>();
        /// <summary>
        /// Highest event sequence number recorded per event type; BufferSnapshot drops events at or
        /// below it. The constructor seeds every CmsEventTypes entry with 0, and
        /// SetLastKnownEventSequence raises them from existing files.
        /// </summary>
        private readonly IDictionary<Resource, long> lastKnownEventSequenceNumber = new Dictionary<Resource, long>();
        /// <summary>
        /// Identifies this collector to ISDCardState in Subscribe, UpdateSDCardState and
        /// Unsubscribe.
        /// </summary>
        private readonly Guid mySdCardStateId = Guid.NewGuid();
        /// <summary>
        /// C# lock is reentrant, so WriteRackData can hold it while WriteFile, GetSampleTime and
        /// WriteConfiguration take it again on the same thread.
        /// </summary>
        private readonly object writeLock = new object();

        private readonly IBufferedDataWriter dataWriter;
        private readonly IBufferedDataRetrieval dataReader;
        private readonly IFileTimeHelper fileContentTimeHelper;
        private readonly IDataTime myDataTimeService;
        private readonly IDriveFolder driveFolder;
        private readonly ISDCardState mySdCardState;
        /// <summary>
        /// Estimated size of one full set of data files, recomputed from configuration in
        /// CheckConfiguration; it raises both the deletion trigger and the rollover reserve.
        /// </summary>
        private float minimumSpaceNeededMb;
        private string rackName;
        /// <summary>
        /// Start of the interval that ProcessDataInner measures; set after each flush and backdated
        /// by ResetStatus.
        /// </summary>
        private DateTime lastCollectionTime = DateTime.Now;
        /// <summary>
        /// Lower bound for the next GetBufferedData request, moved to the newest snapshot time
        /// seen; MinValue makes the first request start from the earliest buffered data.
        /// </summary>
        private DateTime lastSnapshotTimestamp = DateTime.MinValue;
        private readonly IOverrangeDetector myOverRangeDetector;

        private readonly RackToCMSMap rackMap = new RackToCMSMap();
        /// <summary>
        /// Ids of configured Measurement and Waveform records; BufferSnapshot drops fast trends and
        /// waveforms whose ids are not in this list.
        /// </summary>
        private readonly IList<Guid> validMeasurementsAndWaveforms = new List<Guid>();
        /// <summary>
        /// Stays empty until configuration picks a name; while it is empty
        /// GetCrashFolderPlaceholderFile returns an empty path, which disables writing and
        /// SetTimeRanges.
        /// </summary>
        private string databaseName;
        /// <summary>
        /// Latched by OnError and GetState, cleared by ResetStatus and ConfigureFile; sets the
        /// failed bit in GetState.
        /// </summary>
        private volatile bool hasErrored;
        /// <summary>
        /// Refreshed from CheckIsDriveReady on insertion, reset, errors and error resolution;
        /// without it UpdateSdCardState does not call SetState unless forced.
        /// </summary>
        private volatile bool diskInserted;
        /// <summary>
        /// Set while a buffered pass has seen turbo waveform data and cleared after each write pass
        /// and on reset.
        /// </summary>
        private volatile bool bufferContainsTurboData;
        private volatile bool isBusy;
        /// <summary>
        /// isLicensed and isEnabled come from configuration in CheckConfiguration; unless both are
        /// true, WriteRackData skips buffering and writing and unforced UpdateSdCardState calls do
        /// nothing.
        /// </summary>
        private volatile bool isLicensed;
        private volatile bool isEnabled;
        /// <summary>
        /// Set when IsWriteProtected fails to create the marker file; it blocks
        /// InnerErrorIsResolved and sets the locked bit in GetState.
        /// </summary>
        private volatile bool isCardLocked;

        /// <summary>
        /// Last bitmask pushed to the SD card state service, kept so that a change can be logged.
        /// </summary>
        private uint lastSdState;
        /// <summary>
        /// Guards StopInner so that a flush started while stopping does not start another stop-time
        /// flush.
        /// </summary>
        private volatile bool isStopping;

        /// <summary>
        /// Validates the drive, writer and content helper, replaces the default flush interval when
        /// one is given, applies disk-space defaults, hooks SD insertion events and seeds event
        /// sequence numbers.
        /// </summary>
        public FileCollector(Guid rackId, IBufferedDataWriter bufferDataWriter, IBufferedDataRetrieval bufferDataReader, IFileTimeHelper fileContentHelper, IDataTime dataTimeService,
            ISetpointRackRecord setpointRackService, ISetpointRackRecordEvents setpointRackEvents, int stateMachineRateMs, int fileWriteRateMinutes, IExceptionDeviationHelper excDevHelper,
            ITransientDetection transDet, IDriveFolder drive, ISDCardState sdCardState, uint initialState, IOverrangeDetector overRangeDetector, string name)
            : base(rackId, setpointRackService, setpointRackEvents, name, drive.Type, (RackConfigurationState)initialState, StatusDisplayOrder.XC,
                  stateMachineRateMs, excDevHelper, transDet, true)
        {
            myOverRangeDetector = overRangeDetector;
            PreconditionExtensions.Throws<NullReferenceException>(drive.IsNull(), "Failed to provide IDriveFolder");
            PreconditionExtensions.Throws<NullReferenceException>(bufferDataWriter.IsNull(), "Failed to provide IBufferedDataWriter");
            PreconditionExtensions.Throws<NullReferenceException>(fileContentHelper.IsNull(), "Failed to provide IFileTimeHelper - content");
                
            // For example, fileWriteRateMinutes 15 gives a 15-minute flush interval, while 0 or a
            // negative value keeps the 5-minute default.
            if (fileWriteRateMinutes > 0)
            {
                processCollectionTimespan = new TimeSpan(0, fileWriteRateMinutes, 0);
            }

            dataWriter = bufferDataWriter;
            dataReader = bufferDataReader;
            fileContentTimeHelper = fileContentHelper;
            myDataTimeService = dataTimeService;
            driveFolder = drive;

            // With these defaults, deletion triggers when free space falls under 100 MB, because
            // UseAvailableFreeSpaceMbThreshold is true; the 5 % threshold is only consulted when
            // that flag is false.
            MaxNumberOfRackSnapshotsToRetrieveAtATime = 10000;
            AvailableFreeSpacePercentThreshold = 5;
            AvailableFreeSpaceMbThreshold = 100;
            UseAvailableFreeSpaceMbThreshold = true;
            mySdCardState = sdCardState;

            // CheckIsDriveReady can block for about 2.5 s while polling, and it throws for HD or
            // XC when the folder is missing, which the constructor lets propagate.
            diskInserted = CheckIsDriveReady(driveFolder);
            // Only SD drives subscribe to insertion and removal events; HD and XC readiness is
            // checked by polling.
            if (string.Compare(driveFolder.Type, FileCollectorSd, true, CultureInfo.CurrentCulture) == 0)
            {
                driveFolder.ReadyDriveInserted += DriveDetectorReadyDriveInserted;
                driveFolder.ReadyDriveRemoved += DriveDetectorReadyDriveRemoved;
            }

            databaseName = String.Empty;

            if (sdCardState.IsNotNull())
            {
                sdCardState.Subscribe(mySdCardStateId);
            }

            // Seeding 0 gives the BufferSnapshot indexer a key for each event type and lets the
            // first positive sequence number of a type be recorded.
            foreach (Resource type in CMSHistoricalDatabaseWriter.CmsEventTypes)
            {
                lastKnownEventSequenceNumber[type] = 0;
            }
        }

        /// <summary>
        /// Set when CheckDiskSize deletes old data or when the overrange detector reports
        /// overwriting; it is passed to SetState and sets the overwriting bit in GetState.
        /// </summary>
        public bool IsOverwriting { get; set; }

        public int MaxNumberOfRackSnapshotsToRetrieveAtATime { get; set; }
        public int AvailableFreeSpacePercentThreshold { get; set; }
        public int AvailableFreeSpaceMbThreshold { get; set; }
        public bool UseAvailableFreeSpaceMbThreshold { get; set; }
        /// <summary>
        /// When true, ProcessDataInner flushes on every pass regardless of elapsed time or snapshot
        /// count.
        /// </summary>
        public bool CollectNow { get; set; }

        /// <summary>
        /// Called after each append; it pushes a data link status update only when the detector's
        /// value differs from IsOverwriting, so repeated calls with no change send nothing.
        /// </summary>
        private void CheckOverwriting()
        {
            if (myOverRangeDetector.IsNotNull() && IsOverwriting != myOverRangeDetector.IsOverwriting)
            {
                IsOverwriting = myOverRangeDetector.IsOverwriting;
                BufferedRack.UpdateDataLinkStatus(GetStatus(), GetStatus().State, IsOverwriting, String.Empty);
            }
        }

        /// <summary>
        /// Runs on each base poll and does work only in the Configured state: it confirms that
        /// placeholder, reader and writer agree, then flushes when the timing rules allow it.
        /// </summary>
        protected override void ProcessDataInner()
        {
            if (GetStatus().State == RackConfigurationState.Configured)
            {
                // GetCrashFolderPlaceholderFile also creates the folder and file if they are
                // missing, so each poll touches the file system.
                string dbToWrite = GetCrashFolderPlaceholderFile();
                string dbReadFrom = dataReader.DatabaseName;
                string dbWriter = dataWriter.DatabaseName;

                //The data source that the reader will read from and the database file that the writer will write to must be the same and set [as per N00list 5733]
                //reset if files are NOT in sync [as per N00list 7995]
                if (string.Compare(dbToWrite,dbReadFrom, true, CultureInfo.CurrentCulture) != 0 ||
                    string.Compare(dbReadFrom,dbWriter, true, CultureInfo.CurrentCulture) != 0)
                {
                    // ResetStatus forces the Created state and clears the licensed and enabled
                    // flags, so no writing happens until configuration runs again.
                    ResetStatus();
                    return;
                }

                // With the 5-minute default: 3 minutes elapsed and 450 snapshots flushes; 3
                // minutes and 300 waits; 30 seconds and 1000 waits because of the one-minute
                // floor; 6 minutes flushes at any count.
                DateTime currentCollectionTime = DateTime.Now;
                // Counts snapshots buffered since lastCollectionTime, which is compared with
                // SnapshotCountThreshold below.
                int historicalDataCount = SetpointRackService.GetBufferedDataCount(lastCollectionTime);
                TimeSpan dataCollectionTime = currentCollectionTime.Subtract(lastCollectionTime);

                if (CollectNow || (dataCollectionTime > minimumCollectionTimespan &&
                                   (dataCollectionTime > processCollectionTimespan || historicalDataCount > SnapshotCountThreshold)))
                {
                    // log why we are writing cmsdb file for analysis.
                    if (dataReader.GetConfiguration().Count() > 0)
                    {
        
                    Log.AtInfo(string.Format("FileCollector::{5} Writing data for reason: " +
                                                " dataCollectionInterval (sec): {0} minimum collection interval (sec): {1} process collection time span (sec): {2}" +
                                                " available snapshot count: {3} snapshot count threshold: {4}",
                                                   dataCollectionTime.TotalSeconds, minimumCollectionTimespan.TotalSeconds,
                                                   processCollectionTimespan.TotalSeconds,                                              
                                                   historicalDataCount, SnapshotCountThreshold, this.DisplayName));
                    // lastCollectionTime is taken after the write returns, so the time spent
                    // writing does not count toward the next interval.
                    WriteRackData();
                    lastCollectionTime = DateTime.Now;
                }
                    else
                    {
                       // Reset the status when cmsdb folder is empty after formatting.
                        ResetStatus();
                    }
                }
            }
        }

        /// <summary>
        /// Marks the collector busy and Processing, then under writeLock checks disk space and,
        /// when licensed and enabled, buffers new snapshots and writes fast trend, event and
        /// per-waveform data. The buffers are cleared and the processed timestamp is reported
        /// whether or not anything was written.
        /// </summary>
        private void WriteRackData()
        {
            try
            {
                isBusy = true;
                UpdateSdCardState(RackConfigurationState.Processing);

                DateTime startTime = DateTime.Now;
                if (CheckIsDriveReady(driveFolder))
                {
                    lock (writeLock)
                    {
                        // Space is checked, and oldest data deleted if needed, before new data is
                        // appended.
                        Normevex.Core.Log.It(string.Format("Checking Disk Size: {0}", driveFolder.Type), () => CheckDiskSize(driveFolder));
                        if (isLicensed && isEnabled)
                        {
                            // Only this call advances lastSnapshotTimestamp, so an unlicensed or
                            // disabled collector keeps requesting from the same point.
                            GetAndBufferData();
                            // write as crash file
                            Log.It("WriteFastTrend", () => WriteFile(CrashFileTypes.FastTrend, Guid.Empty, string.Empty));
                            Log.It("WriteEvent", () => WriteFile(CrashFileTypes.Event, Guid.Empty, string.Empty));
                            Log.It("WriteAllWaveforms", () =>
                            {
                                // Waveform and WaveformFastTrend entries share the mapped id; when
                                // a waveform had negative interestingness no fast-trend entry
                                // exists for its id, and WriteData skips it because GetSampleTime
                                // returns MaxValue.
                                foreach (Guid id in GetBufferedIds(CrashFileTypes.Waveform))
                                {
                                    string dataDescription = id.ToString();
                                    WriteFile(CrashFileTypes.Waveform, id, dataDescription);
                                    WriteFile(CrashFileTypes.WaveformFastTrend, id, dataDescription);
                                }
                            }, 10000);
                        }
                        bufferContainsTurboData = false;
                        ClearBufferData();
                        // Reports lastSnapshotTimestamp to the base class as the point up to which
                        // data has been processed.
                        ProcessedDataTimestamp(lastSnapshotTimestamp);
                        Diagnostics.Set(CmsdbServiceFlushDataTime + " " + driveFolder.Type, (DateTime.Now - startTime).TotalSeconds, toTrendDb: true);
                    }
                }
            }
            catch (Exception ex)
            {
                // OnError moves the state to InError, so the finally block below does not restore
                // Configured.
                OnError(ex, "Failed to write rack data");
            }
            finally
            {
                isBusy = false;
                // Configured is restored unless an error or stop intervened; UpdateSdCardState
                // still applies it only when the disk is inserted, licensed and enabled.
                if (GetStatus().State != RackConfigurationState.InError && GetStatus().State != RackConfigurationState.Stopped)
                {
                    UpdateSdCardState(RackConfigurationState.Configured);
                }
            }
        }

        /// <summary>
        /// Appends one buffered data set only if the configuration file that WriteConfiguration
        /// created next to the placeholder still exists; otherwise it sets InError with the path
        /// and writes nothing.
        /// </summary>
        private void WriteFile(CrashFileTypes fileType, Guid id, string dataDescription)
        {
            lock (writeLock)
            {
                string dataFolderFile = GetCrashFolderPlaceholderFile();
                string dataFileName = Path.GetFileNameWithoutExtension(dataFolderFile);
                // The configuration file name is derived from the placeholder path without its
                // extension, so a placeholder "<folder>/RackA.<ext>" yields the config file for
                // "<folder>/RackA".
                string configPath = CMSHistoricalDatabaseWriter.GetConfigFileName(Path.Combine(Path.GetDirectoryName(dataFolderFile) ?? String.Empty, dataFileName));
                if (!System.IO.File.Exists(configPath))
                {
                    var errorMessage = string.Format("RackErrorStatus_FailToGetConfiguration".Translate(), configPath);
                    SetState(RackConfigurationState.InError, IsOverwriting, errorMessage);
                    return;
                }

                WriteData(fileType, id, dataDescription);
            }
        }

        /// <summary>
        /// Refreshes the license and enabled flags, picks databaseName and rackName by drive type,
        /// builds location records covering one hour before the data time, and then initializes the
        /// writer and the reader on the same placeholder file.
        /// </summary>
        private void WriteConfigurationFile(DateTime timestamp)
        {
            lock (writeLock)
            {
                CheckConfiguration(MyConfigRecords);
                // Returns before databaseName is chosen, so an unlicensed or disabled collector
                // keeps the empty name that ConfigureFile set and never creates a placeholder.
                if (!isLicensed || ! isEnabled || ! MyConfigRecords.Any())
                {
                    return;
                }
                // Requires a SystemRecord that carries a rack name; without one no database is
                // chosen.
                var systemRecord = MyConfigRecords.OfType<SystemRecord>().FirstOrDefault(rec => rec.RackName.IsNotNullOrEmpty());

                if (systemRecord == null)
                {
                    Log.AtError("FileCollector::WriteConfiguration: System record not present.");
                    return;
                }

                if (string.Compare(driveFolder.Type, FileCollectorXc, true, CultureInfo.CurrentCulture) == 0)
                {
                    // XC takes its name from the "XCFileDatabaseName" device setting and uses it
                    // as the rack name as well.
                    databaseName = DeviceConfiguration[FileCollectorXc + "FileDatabaseName"].ToString();
                    rackName = databaseName;
                }
                else if (string.Compare(driveFolder.Type, FileCollectorHd, true, CultureInfo.CurrentCulture) == 0)
                {
                    //only on the very first time we change format
                    if (Directory.Exists(Path.Combine(driveFolder.FolderPath, systemRecord.RackName)) &&
                        !Directory.Exists(Path.Combine(driveFolder.FolderPath, PermanentDataFolderHd)))
                    {
                        // Runs only when a rack-named folder exists and DATA_HD does not; for
                        // example, folder "Rack1" and file "Rack1.<crash extension>" become
                        // "DATA_HD" and "DATA_HD.<cmsdb extension>".
                        Directory.Move(Path.Combine(driveFolder.FolderPath, systemRecord.RackName), Path.Combine(driveFolder.FolderPath, PermanentDataFolderHd));
                        System.IO.File.Move(Path.Combine(driveFolder.FolderPath, systemRecord.RackName + "." + MediaBase.CrashFolderExtension),
                            Path.Combine(driveFolder.FolderPath, PermanentDataFolderHd + "." + MediaBase.CMSDBExtension));
                    }

                    // HD writes to DATA_HD but gives the reader the rack name, so the two names
                    // differ only for HD.
                    databaseName = PermanentDataFolderHd;
                    rackName = systemRecord.RackName;
                }
                else
                {
                    //only use rack name for databaseName and rackName for solid state drives
                    databaseName = systemRecord.RackName;
                    rackName = databaseName;
                }


                // Uses the latest buffered fast-trend time; GetSampleTime returns MinValue when
                // the buffer holds none, and then the caller's timestamp is used.
                DateTime dataCollectionTimestamp = GetSampleTime(CrashFileTypes.FastTrend, Guid.Empty, false);
                if (dataCollectionTimestamp == DateTime.MinValue)
                {
                    dataCollectionTimestamp = timestamp;
                }

                DateTime startTime = dataCollectionTimestamp.Subtract(TimeSpan.FromHours(1));
                IList<Record> locations = CoreConfigurationHelper.CreateLocations(MyConfigRecords, startTime, dataCollectionTimestamp, true, null);

                string fileName = GetCrashFolderPlaceholderFile();
                if (fileName.IsNotNullOrEmpty())
                {
                    Log.AtInfo("Initializing Database Writer..." + fileName);
                    // The writer is initialized first because SetLastKnownEventSequence asks it
                    // for the current event file names.
                    dataWriter.Initialize(fileName);

                    // set the last sequence number for each event on initialization as otherwise it defaults to zero
                    // and we end up recording an event for the very latest sequence number again
                    if (!IsSimulatorConnection())
                    {
                        SetLastKnownEventSequence();    
                    }

                    // The configuration is written together with the location records created
                    // above.
                    WriteConfiguration(MyConfigRecords.Append(locations));
                    // Initializing the reader on the same file is what lets the file-match check
                    // in ProcessDataInner pass.
                    dataReader.Initialize(fileName, rackName);
                }
            }
        }

        //this requires a configured database and simulator state is only found in the SystemRecord which is included in configuration records
        bool IsSimulatorConnection()
        {
            bool isSimulatorConnection = false;
            SystemRecord systemRecord = MyConfigRecords.OfType<SystemRecord>().FirstOrDefault();
            if (systemRecord.IsNotNull())
            {
                isSimulatorConnection = systemRecord.SimulatorEnabled;
            }
            return isSimulatorConnection;
        }

        private static DriveInfo GetDriveInformation(IDriveFolder drive)
        {
            return drive.ReadyDrive;
        }

        /// <summary>
        /// Returns "&lt;FolderPath&gt;/&lt;databaseName&gt;.&lt;CMSDBExtension&gt;", creating the
        /// folder and an empty file when they are absent; it returns an empty string when the
        /// folder path or database name is empty. For example, FolderPath "D:\Cms" and name
        /// "DATA_HD" give "D:\Cms\DATA_HD.&lt;ext&gt;".
        /// </summary>
        private string GetCrashFolderPlaceholderFile()
        {
            string placeholderFile = String.Empty;
            string driveFolderPath = driveFolder.IsNotNull() ? driveFolder.FolderPath : String.Empty;

            //see if XC file database setting is configured and set
            if (GetDatabaseName().IsNotNullOrEmpty() && driveFolderPath.IsNotNullOrEmpty())
            {
                placeholderFile = Path.Combine(driveFolderPath, GetDatabaseName() + "." + MediaBase.CMSDBExtension);

                //NOTE - ensure the folder is there in case you clear [file system] data while running
                if (!System.IO.File.Exists(placeholderFile))
                {
                    if (!Directory.Exists(driveFolderPath))
                    {
                        Directory.CreateDirectory(driveFolderPath);
                    }
                    // File.Create returns an open FileStream; disposing it at once releases the
                    // handle so the writer can open the file.
                    System.IO.File.Create(placeholderFile).Dispose();
                }
            }
            return placeholderFile;
        }

        /// <summary>
        /// Writes configuration records stamped with the current data time, and does nothing while
        /// no placeholder path can be built.
        /// </summary>
        private void WriteConfiguration(IList<Record> config)
        {
            lock (writeLock)
            {
                if (GetCrashFolderPlaceholderFile().IsNotNullOrEmpty())
                {
                    DateTime lastTime = GetDataTime();
                    dataWriter.WriteConfiguration(config, lastTime, false);
                }
            }
        }

        /// <summary>
        /// Guid.Empty merges the lists of every id of the type, while any other id selects one
        /// list; an unknown type or id yields an empty list.
        /// </summary>
        public IList<Record> GetData(CrashFileTypes fileType, Guid id)
        {
            IList<Record> sampleSet = new List<Record>();
            IDictionary<Guid, IList<Record>> fileMap;
            if (dataBufferMap.TryGetValue(fileType, out fileMap))
            {
                if (id == Guid.Empty)
                {
                    foreach (IList<Record> dataList in fileMap.Values)
                    {
                        sampleSet.Append(GetDataInner(dataList));
                    }
                }
                else
                {
                    IList<Record> samples;
                    if (fileMap.TryGetValue(id, out samples))
                    {
                        sampleSet.Append(GetDataInner(samples));
                    }
                }
            }
            return sampleSet;
        }

        /// <summary>
        /// When every record is IFastTrend, the list is compressed with the file time helper;
        /// otherwise the buffered list itself is returned. An empty list counts as all fast trends.
        /// </summary>
        private IList<Record> GetDataInner(IList<Record> dataList)
        {
            IList<Record> sampleSet = dataList;
            if (dataList.All(d => d is IFastTrend))
            {
                var fastTrends = new FastTrendList(dataList.ToList().ConvertAll((d) => d as IFastTrend));
                var compressed = fastTrends.Compress(fileContentTimeHelper);
                sampleSet = compressed.ToList().ConvertAll(ft => ft as Record);
            }
            return sampleSet;
        }

        /// <summary>
        /// Writes nothing when the type or id has no buffered records, because GetSampleTime then
        /// returns MaxValue. The written range runs from the smallest record time to the largest
        /// end time; if no record implements IRecordTime, Min throws and the catch reports an
        /// error.
        /// </summary>
        private void WriteData(CrashFileTypes type, Guid id, string dataDescription)
        {
            if (GetSampleTime(type, id, true) != DateTime.MaxValue)
            {
                string fileName = GetCrashFolderPlaceholderFile();
                if (fileName.IsNotNullOrEmpty())
                {
                    try
                    {
                        IList<Record> sampleSet = GetData(type, id);
                        DateTime startTime = sampleSet.OfType<IRecordTime>().Min(rec => rec.GetRecordTime());
                        DateTime endTime = sampleSet.OfType<IRecordTime>().Max(rec => rec.GetRecordTime(true));

                        dataWriter.AppendData(fileName, type, sampleSet, new Range<DateTime>(startTime, endTime), dataDescription);
                        // Only the fast-trend end time feeds the data-range diagnostics; other
                        // types fall through the switch below.
                        SetCurrentEndTime(type, endTime);
                        CheckOverwriting();

                    }
                    catch (Exception ex)
                    {
                        OnError(ex, "Failed to append data");
                    }
                }
            }
        }

        private void SetCurrentEndTime(CrashFileTypes type, DateTime endTime)
        {
            switch (type)
            {
                case CrashFileTypes.FastTrend:
                    SetTimeRanges(endTime);
                    break;
            }
        }

        /// <summary>
        /// Prefers the data time service when it has a time and otherwise uses UTC now.
        /// </summary>
        private DateTime GetDataTime()
        {
            DateTime time = DateTime.UtcNow;
            if (myDataTimeService.IsNotNull() && myDataTimeService.HasTime())
            {
                time = myDataTimeService.GetTime();
            }
            return time;
        }

        /// <summary>
        /// Rebuilds the id filter, the rack map, the space estimate, the link status id and the
        /// license and enabled flags from configuration. An empty list clears only the two flags,
        /// and any exception clears them and the link parent id before reporting an error.
        /// </summary>
        private void CheckConfiguration(IList<Record> configRecords)
        {
            try
            {
                if (configRecords.Any())
                {
                    validMeasurementsAndWaveforms.Clear();
                    validMeasurementsAndWaveforms.Append(configRecords.Where(rec => rec is Measurement || rec is Waveform).ToList().ConvertAll(rec => rec.Id));
                    rackMap.Initialize(configRecords);

                    minimumSpaceNeededMb = GetMinimumSpaceNeeded(configRecords);
                    SetDataLinkParentId(GetLinkStatusId(configRecords));

                    isLicensed = GetIsLicensed(configRecords);
                    isEnabled = GetIsEnabled(configRecords);
                }
                else
                {
                    isLicensed = false;
                    isEnabled = false;
                }
            }
            catch (Exception ex)
            {
                isLicensed = false;
                isEnabled = false;
                SetDataLinkParentId(Guid.Empty);
                OnError(ex, "Failed to GetConfiguration");
            }
        }

        /// <summary>
        /// Returns true for type "XC"; SD and HD read IsSDEnabled or IsHDEnabled from the
        /// SystemRecord of the primary SAM module, and the result is false when that module or
        /// record is missing or the type is anything else.
        /// </summary>
        private bool GetIsEnabled(IList<Record> configRecords)
        {
            bool isEnable = false;
            List<Module> modules = configRecords.OfType<Module>().ToList();
            List<SystemRecord> systemRecords = configRecords.OfType<SystemRecord>().ToList();
            if (driveFolder.Type == FileCollectorXc)
            {
                return true;
            }

            Module samModule = modules.FirstOrDefault(m => m.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && m.SlotNumberUI == ConfigurationRetrieve.PrimarySAMSlotUI);
            if (samModule.IsNotNull())
            {
                SystemRecord systemRecord = systemRecords.FirstOrDefault(s => s.ModuleId == samModule.Id);
                if (systemRecord.IsNotNull())
                {
                    if (driveFolder.Type == FileCollectorSd)
                    {
                        isEnable = systemRecord.IsSDEnabled;
                    }
                    else if (driveFolder.Type == FileCollectorHd)
                    {
                        isEnable = systemRecord.IsHDEnabled;
                    }
                }
            }
            Log.AtInfo("Collector is enabled: " + isEnable);
            return isEnable;
        }

        /// <summary>
        /// Finds the simulated system-status channel, then its measurement at index 4 for SD, 5 for
        /// HD or 3 for XC; the index stays -1 for other types, and Guid.Empty is returned when no
        /// channel or measurement matches.
        /// </summary>
        private Guid GetLinkStatusId(IList<Record> configRecords)
        {
            Guid linkStatusId = Guid.Empty;
            Record statusChannel = configRecords.FirstOrDefault(ch => ch is Channel && ((Channel)ch).TypeId == Channel.SimulatedDataChannelType && ((Channel)ch).Name.Contains(Channel.SystemStatusChannelNameId));

            if (statusChannel.IsNotNull())
            {
                int cmsDatabaseMeasurementIndex = -1;
                if (driveFolder.Type == FileCollectorSd)
                {
                    cmsDatabaseMeasurementIndex = 4;
                }
                else if (driveFolder.Type == FileCollectorHd)
                {
                    cmsDatabaseMeasurementIndex = 5;
                }
                else if (driveFolder.Type == FileCollectorXc)
                {
                    cmsDatabaseMeasurementIndex = 3;
                }

                Measurement statusMeasurement = configRecords.OfType<Measurement>().FirstOrDefault(rec => rec.ParentId == statusChannel.Id && rec.Index == cmsDatabaseMeasurementIndex);
                if (statusMeasurement.IsNotNull())
                {
                    linkStatusId = statusMeasurement.Id;
                    Log.AtInfo("Setting DataLink Status for index: " + cmsDatabaseMeasurementIndex + " Id: " + linkStatusId);
                }
            }
            return linkStatusId;
        }

        /// <summary>
        /// Returns true for type "XC"; SD and HD read their license flag from the ModuleInformation
        /// with Number 1, and the result is false when that record is absent.
        /// </summary>
        private bool GetIsLicensed(IList<Record> configRecords)
        {
            bool setting = false;
            if (driveFolder.Type == FileCollectorXc)
            {
                return true;
            }

            ModuleInformation moduleInformation = configRecords.OfType<ModuleInformation>().FirstOrDefault(rec => rec.Number == 1);
            if (moduleInformation.IsNotNull())
            {
                if (driveFolder.Type == FileCollectorSd)
                {
                    setting = moduleInformation.CmsSDLicense;
                }
                else if (driveFolder.Type == FileCollectorHd)
                {
                    setting = moduleInformation.CmsHDLicense;
                }
                Log.AtInfo("Collector is licensed: " + setting);
            }
            return setting;
        }

        /// <summary>
        /// Clears each record list, each id map and then the outer map, so lists handed out earlier
        /// by GetData without compression also end up empty.
        /// </summary>
        private void ClearBufferData()
        {
            foreach (IDictionary<Guid, IList<Record>> fileMap in dataBufferMap.Values)
            {
                foreach (IList<Record> dataList in fileMap.Values)
                {
                    dataList.Clear();
                }
                fileMap.Clear();
            }
            dataBufferMap.Clear();
        }

        /// <summary>
        /// Requests every snapshot from lastSnapshotTimestamp onward with no count limit, advances
        /// the bound to the newest snapshot time and buffers each snapshot's records; failures are
        /// reported through OnError.
        /// </summary>
        private void GetAndBufferData()
        {
            // log the overall time to get/buffer data for this collection pass
            Normevex.Core.Log.It("Data Collection", () => 
            {
                try
                {
                    Diagnostics.Set(string.Format("File Last Collection Time {0}", driveFolder.Type), GetDataTime(), toTrendDb: true);
                    DateTime startTime = DateTime.Now;

                    lock (writeLock)
                    {
                        IList<SnapshotRecord> snapshots = SetpointRackService.GetBufferedData(lastSnapshotTimestamp, DateTime.MaxValue, Int32.MaxValue);
                        if (snapshots.Count > 0)
                        {
                            Log.AtInfo("Requesting data from " + lastSnapshotTimestamp + " to " + DateTime.MaxValue + " Count: " + snapshots.Count);
                            Log.AtInfo("Snapshot Ids: " + snapshots.First().SequenceId + " to " + snapshots.Last().SequenceId);
                            Log.AtInfo("Snapshot Times: " + snapshots.First().SnapshotTime + " to " + snapshots.Last().SnapshotTime);
                        }
                        foreach (SnapshotRecord snapshot in snapshots)
                        {
                            // Keeps the maximum rather than the last time, so snapshots that
                            // arrive out of order cannot move the request bound backwards.
                            if (snapshot.SnapshotTime > lastSnapshotTimestamp)
                            {
                                lastSnapshotTimestamp = snapshot.SnapshotTime;
                            }
                            BufferSnapshot(snapshot.SnapshotRecords);
                        }
                        Log.AtInfo("Setting next request time to " + lastSnapshotTimestamp);
                    }
                    Diagnostics.Set(CmsdbServiceRackCollectionTime + " " + driveFolder.Type, (DateTime.Now - startTime).TotalSeconds, toTrendDb: true);
                }
                catch (Exception ex)
                {
                    OnError(ex, "Failed to get and buffer data");
                }
            });
        }

        /// <summary>
        /// Detects any WaveformData flagged TurboWaveformData and, when found, marks the collector
        /// busy and Processing.
        /// </summary>
        private bool ContainsBoostData(IList<Record> data)
        {
            bool containsBoostData = data.OfType<WaveformData>().ToList().Any(wf => wf.Status.HasFlag(DataStatus.TurboWaveformData));
            if (containsBoostData)
            {
                Log.AtInfo("Data range contains boost data: " + GetDataTime());
                isBusy = true;
                UpdateSdCardState(RackConfigurationState.Processing);
            }
            return containsBoostData;
        }

        /// <summary>
        /// Sends records from the exception and deviation processing to buffers: configured fast
        /// trends to FastTrend, configured waveforms to Waveform plus an optional WaveformFastTrend
        /// point, and EventViews converted and kept only when their sequence number is new. Other
        /// records are dropped.
        /// </summary>
        public void BufferSnapshot(IList<Record> data)
        {
            // The OR short-circuits, so after the first turbo hit in a pass ContainsBoostData is
            // not called again until the flag is cleared.
            bufferContainsTurboData = bufferContainsTurboData || ContainsBoostData(data);
            foreach (Record rec in ExceptionDeviationService.ProcessAllData(data))
            {
                //there are RackHealthWarning channels being logged (which need to be filtered out)
                if (rec is IFastTrend && validMeasurementsAndWaveforms.Contains(rec.Id))
                {
                    AddRecord(rec, CrashFileTypes.FastTrend);
                    continue;
                }

                WaveformData waveform = rec as WaveformData;
                if (waveform != null && validMeasurementsAndWaveforms.Contains(waveform.Id))
                {
                    Guid waveformId;
                    //id sent from rack doesn't match what is in configuration
                    if (!rackMap.TryGetWaveformId(waveform.Id, out waveformId))
                    {
                        Log.AtWarning("Did not find waveform id to use: " + waveform.Id + " map count: " + rackMap.MeasurementToWaveformIdList().Count);
                        // An unmapped waveform keeps its incoming id.
                        waveformId = waveform.Id;
                    }

                    // A negative interestingness skips the fast-trend point; otherwise the sign
                    // carries the synchronous flag, so 2.5 becomes 2.5 for a synchronous waveform
                    // and -2.5 for an asynchronous one, stamped with the waveform's first
                    // timestamp.
                    if (waveform.InterestingNess >= 0)
                    {
                        int sync = waveform.IsSynchronous ? 1 : -1;
                        float interestingness = Math.Abs(waveform.InterestingNess);
                        var fastTrend = new FastTrendData
                        {
                            Id = waveformId,
                            TimestampList = new List<long> { waveform.TimeStamps[0] },
                            StatusList = new List<uint> { waveform.Status },
                            DataList = new List<float> { interestingness * sync }
                        };
                        AddRecord(fastTrend, CrashFileTypes.WaveformFastTrend);
                    }

                    //the waveform and an approximation waveform from a fast trend need to share the same id so that upload works
                    WaveformData waveformClone = waveform.Clone();
                    // The mapped id is set on the clone rather than on the incoming record.
                    waveformClone.Id = waveformId;
                    AddRecord(waveformClone, CrashFileTypes.Waveform);
                    continue;
                }

                //because CMS database doesn't filter out software alarms, we need to
                EventView eventView = rec as EventView;
                if (eventView != null)
                {
                    var cmsEventView = eventView.ConvertToCmsSsdFormat();
                    bool areRecords = false;
                    // With a last sequence of 120, event 121 is recorded and becomes the new last;
                    // a replayed 121 or an older 119 is logged at debug and dropped. The indexer
                    // needs the event type to be one of CmsEventTypes.
                    if (cmsEventView.SequenceNumberLong > lastKnownEventSequenceNumber[cmsEventView.EventType])
                    {
                        lastKnownEventSequenceNumber[cmsEventView.EventType] = cmsEventView.SequenceNumberLong;
                        areRecords = true;
                    }
                    else
                    {
                        Log.AtDebug("Not recording event: " + cmsEventView.EventType + " Sequence Number: " + cmsEventView.SequenceNumberLong + " Time: " + cmsEventView.TimeStamp + " Last sequence: " + lastKnownEventSequenceNumber[cmsEventView.EventType]);   
                    }

                    
                    if (areRecords)
                    {
                        AddRecord(cmsEventView, CrashFileTypes.Event);    
                    }
                }
            }
        }

        /// <summary>
        /// Creates the type map and the id list on first use, then appends unless the record's end
        /// time equals that of the last record in the same list. Only the immediately preceding
        /// record is compared, and records without IRecordTime are always added.
        /// </summary>
        private void AddRecord(Record rec, CrashFileTypes fileType)
        {
            IDictionary<Guid, IList<Record>> fileMap;
            if (!dataBufferMap.TryGetValue(fileType, out fileMap))
            {
                fileMap = new Dictionary<Guid, IList<Record>>();
                dataBufferMap[fileType] = fileMap;
            }

            IList<Record> data;
            if (!fileMap.TryGetValue(rec.Id, out data))
            {
                data = new List<Record>();
                fileMap[rec.Id] = data;
            }

            //we should never store data with the same timestamp
            Record lastRec = data.LastOrDefault();
            IRecordTime lastRecTime = lastRec as IRecordTime;
            IRecordTime recTime = rec as IRecordTime;
            bool errorFlag = false;
            if (lastRecTime.IsNotNull() && recTime.IsNotNull())
            {
                errorFlag = lastRecTime.GetRecordTime(true) == recTime.GetRecordTime(true);
                if (errorFlag)
                {
                    Log.AtWarning("Duplicate data detected: " + fileType + " Id: " + rec.Id);
                }
            }

            if (lastRec.IsNull() || !errorFlag)
            {
                data.Add(rec);
            }
        }

        /// <summary>
        /// On SD removal, publishes zeroed NoData diagnostics, unlocks, resets status, pushes the
        /// new state and stops the collector.
        /// </summary>
        private void DriveDetectorReadyDriveRemoved(object sender, DriveInfo readyDrive)
        {
            try
            {
                Diagnostics.Set(DiagnosticsDataType.DiskCapacitySD.Name(), 0f.ToData(DataStatus.NoData), toTrendDb: true);
                Diagnostics.Set(DiagnosticsDataType.DaysRemainingSD.Name(), 0f.ToData(DataStatus.NoData), toTrendDb: true);
                Diagnostics.Set(DiagnosticsDataType.DataRangeSD.Name(), 0f.ToData(DataStatus.NoData), toTrendDb: true);
                Diagnostics.Set(DiagnosticsDataType.SDDiskTotalSize.Name(), 0f.ToData(DataStatus.NoData), toTrendDb: true);
                Diagnostics.Set(DiagnosticsDataType.FreeSpaceInMBSD.Name(), 0f.ToData(DataStatus.NoData), toTrendDb: true);
                isCardLocked = false;
                ResetStatus();
                mySdCardState.UpdateSDCardState(mySdCardStateId, GetState());
                Stop();
            }
            catch (Exception ex)
            {
                OnError(ex, "Failed to remove drive");
            }
        }

        private void ResetStatus()
        {
            try
            {
                // Backdates the interval by the flush interval minus one minute, so the next flush
                // becomes due about one minute after a reset; with the 5-minute default
                // lastCollectionTime moves 4 minutes into the past.
                lastCollectionTime = DateTime.Now.AddMinutes(-1 * (processCollectionTimespan.TotalMinutes - 1));
                hasErrored = false;
                bufferContainsTurboData = false;
                IsOverwriting = false;
                isBusy = false;
                isEnabled = false;
                isLicensed = false;
                diskInserted = CheckIsDriveReady(driveFolder);
                Log.AtInfo("Resetting statuses");
                // Forced, so Created is applied even though licensed and enabled were just
                // cleared.
                UpdateSdCardState(RackConfigurationState.Created, true);
            }
            catch (Exception ex)
            {
                OnError(ex, "Failed to reset status");
            }
        }

        /// <summary>
        /// Throws for HD or XC when the folder is missing, and for SD with a ready drive it
        /// publishes the capacity first. It then polls ReadyDrive up to 5 more times at 500 ms, so
        /// a drive that never becomes ready blocks about 2.5 s before false is returned.
        /// </summary>
        private static bool CheckIsDriveReady(IDriveFolder drive)
        {            
            if (drive.Type == FileCollectorHd || drive.Type == FileCollectorXc)
            {
                if (!Directory.Exists(drive.FolderPath))
                {
                    throw new Exception("Directory does not exist: " + drive.FolderPath);
                }
            }
            else if (drive.Type == FileCollectorSd && drive.ReadyDrive.IsNotNull())
            {
                Diagnostics.Set(DiagnosticsDataType.DiskCapacitySD.Name(), Unit.ToBaseTenMb(drive.ReadyDrive.TotalSize).ToData(DataStatus.Valid), toTrendDb: true);
            }

            //N00356597 configuration fails in slowly losing cards. Give it a few seconds before we fail.
            const int maxReadyCheckAttempts = 5;
            int readyCheckCount = 0;
            const int readyCheckSleepTimeMs = 500;
            bool isReady = drive.ReadyDrive.IsNotNull() && drive.ReadyDrive.IsReady;
            while (!isReady && readyCheckCount < maxReadyCheckAttempts)
            {
                Thread.Sleep(readyCheckSleepTimeMs);
                readyCheckCount++;
                isReady = drive.ReadyDrive.IsNotNull() && drive.ReadyDrive.IsReady;
            }
            return isReady;
        }

        /// <summary>
        /// Refreshes the inserted and locked flags, checks space when drive information is present
        /// and starts the collector; any exception shows a card-read notification on the UI thread
        /// and is reported.
        /// </summary>
        private void DriveDetectorReadyDriveInserted(object sender, DriveInfo readyDrive)
        {
            try
            {
                Log.AtInfo("Disk Inserted!");
                diskInserted = CheckIsDriveReady(driveFolder);
                isCardLocked = IsWriteProtected(driveFolder);

                if (readyDrive.IsNull())
                {
                    OnError(new Exception("No disk available"), "Drive information is not available");
                }
                else
                {
                    CheckDiskSize(driveFolder);
                }
                Start();
            }
            catch (Exception ex)
            {
                UI.Update(() =>
                {
                    UI.Notifier.Notify = "CardReadError".Translate() + " " + driveFolder.Type;
                    UI.ShowCurrentMessage(4000);
                }, string.Empty, DispatcherPriority.Normal);
                OnError(ex, "Failed to handle drive inserted");
            }
        }

        /// <summary>
        /// For each event type, reads the records of the writer's current event file and takes the
        /// sequence number of the last EventView in the last record set; an exception stops the
        /// loop, and the remaining types keep their previous values.
        /// </summary>
        private void SetLastKnownEventSequence()
        {
            try
            {
                foreach (Resource eventType in CMSHistoricalDatabaseWriter.CmsEventTypes)
                {
                    string eventFile = dataWriter.GetCurrentFileName(CrashFileTypes.Event, eventType.ToString());
                    if (eventFile.IsNotNullOrEmpty())
                    {
                        var lastFile = CMSDatabaseReaderWriter.GetFileRecords(eventFile, new List<Guid>(), DateTime.MinValue, DateTime.MaxValue, false).LastOrDefault();
                        if (lastFile.IsNotNull() && lastFile.Any())
                        {
                            var ev = (EventView)lastFile.LastOrDefault();
                            if (ev.IsNotNull())
                            {
                                Log.AtWarning("Setting last sequence number: " + ev.SequenceNumberLong);
                                lastKnownEventSequenceNumber[eventType] = ev.SequenceNumberLong;
                            }
                        }
                    }
                }

                foreach (Resource eventType in CMSHistoricalDatabaseWriter.CmsEventTypes)
                {
                    Log.AtInfo("Last known sequence number " + eventType + ": " + lastKnownEventSequenceNumber[eventType]);
                }
            }
            catch (Exception ex)
            {
                OnError(ex, "Failed to set last known sequence number.");
            }
        }

        /// <summary>
        /// Tests writability by creating the folder if needed and a "Cmsdb.DiskReady" marker file;
        /// any exception counts as write-protected and is reported. An empty folder path returns
        /// false.
        /// </summary>
        private bool IsWriteProtected(IDriveFolder drive)
        {
            bool isWriteProtected = false;
            try
            {
                if (drive.FolderPath.IsNotNullOrEmpty())
                {
                    if (!Directory.Exists(drive.FolderPath))
                    {
                        Directory.CreateDirectory(drive.FolderPath);
                    }
                    System.IO.File.Create(Path.Combine(drive.FolderPath, "Cmsdb.DiskReady")).Dispose();
                }
            }
            catch (Exception ex)
            {
                isWriteProtected = true;
                OnError(ex, "Failed to create test file");
            }
            return isWriteProtected;
        }

        /// <summary>
        /// Sums one fast-trend file, one event file and one waveform plus one waveform-fast-trend
        /// file per configured Waveform; for example, sizes of 10, 2, 1 and 1 MB with 4 waveforms
        /// give 10 + 8 + 4 + 1 = 23 MB.
        /// </summary>
        private float GetMinimumSpaceNeeded(IList<Record> configRecords)
        {
            const long bootSpaceMb = 0;
            int waveformCount = configRecords.Count(rec => rec is Waveform);
            float dataNeededBytes = bootSpaceMb + dataWriter.GetFileSize(CrashFileTypes.FastTrend) +
                dataWriter.GetFileSize(CrashFileTypes.Waveform) * waveformCount +
                dataWriter.GetFileSize(CrashFileTypes.WaveformFastTrend) * waveformCount +
                dataWriter.GetFileSize(CrashFileTypes.Event);
            return dataNeededBytes / BytesInMegaBytes; // convert to mega bytes
        }

        /// <summary>
        /// Publishes free space in MB and percent, and deletes the oldest data when
        /// NeedToDeleteFilesFromDisk says so; both values stay 0 when the drive is not ready or
        /// reports zero size.
        /// </summary>
        private void CheckDiskSize(IDriveFolder drive)
        {
            DriveInfo readyDrive;
            try
            {
                float spacePercent = 0;
                float spaceInMB = 0;

                if (CheckIsDriveReady(drive))
                {
                    readyDrive = GetDriveInformation(drive);
                    if (readyDrive.TotalSize > 0)
                    {
                        // For example, 80 MB free on a 2000 MB drive gives 4 % and 80 MB.
                        spacePercent = 100f * readyDrive.AvailableFreeSpace / readyDrive.TotalSize;
                        spaceInMB = readyDrive.AvailableFreeSpace / (float)BytesInMegaBytes;
                        Log.AtDebug("Free Space % Available: " + spacePercent + ",  MB Available: " + spaceInMB + " Folder: : " + driveFolder.FolderPath);

                        if (NeedToDeleteFilesFromDisk(readyDrive, false))
                        {
                            IsOverwriting = true;
                            Normevex.Core.Log.It(string.Format("Deleting oldest folder"), () => DeleteOldestFoldersOnDisk(readyDrive));
                        }
                    }
                    ComputeRolloverUsage(readyDrive);
                }

                Diagnostics.Set(CmsdbAvailableFreeSpaceInMb + " " + driveFolder.Type, spaceInMB, toTrendDb: true);
                Diagnostics.Set(CmsdbAvailableFreeSpacePercent + " " + driveFolder.Type, spacePercent, toTrendDb: true);
            }
            catch (Exception ex)
            {
                OnError(ex, "Failed to check disk size");
            }
        }

        /// <summary>
        /// Reports the free space left above the rollover reserve; for example, 300 MB free on a
        /// 2000 MB drive with a 100 MB reserve gives 10 %, which converts back to 200 MB. When free
        /// space is below the reserve, the result is 0.
        /// </summary>
        private void ComputeRolloverUsage(DriveInfo drive)
        {
            // Compute the amount of free space available for rollover... This will vary depending on which 
            // threshold and minimum space was used to trigger rollover.....
            var desiredFreeSpaceInBytes = MinimumRequiredSpaceInMbBeforeRollover*BytesInMegaBytes;
            float percentRolloverRemaining = 0;
            if ( desiredFreeSpaceInBytes <= drive.AvailableFreeSpace)
            {
                percentRolloverRemaining = 100f*(drive.AvailableFreeSpace - desiredFreeSpaceInBytes)/drive.TotalSize;
            }

            var totalDriveSizeInMb = drive.TotalSize / (float)BytesInMegaBytes;

            var rolloverFreeSpaceInMb = (percentRolloverRemaining / 100f) * totalDriveSizeInMb;
           
            // Update diagnostics available in N5 based on percent remaining prior to overwriting.
            switch (driveFolder.Type)
            {
                case FileCollectorHd:
                    Diagnostics.Set(DiagnosticsDataType.FreeSpaceInMBHD.Name(), rolloverFreeSpaceInMb.ToData(DataStatus.Valid), toTrendDb: true);
                    Diagnostics.Set(DiagnosticsDataType.HDDiskTotalSize.Name(), totalDriveSizeInMb.ToData(DataStatus.Valid), toTrendDb: true);
                    break;
                case FileCollectorSd:
                    Diagnostics.Set(DiagnosticsDataType.FreeSpaceInMBSD.Name(), rolloverFreeSpaceInMb.ToData(DataStatus.Valid), toTrendDb: true);
                    Diagnostics.Set(DiagnosticsDataType.SDDiskTotalSize.Name(), totalDriveSizeInMb.ToData(DataStatus.Valid), toTrendDb: true);
                    break;
                case FileCollectorXc:
                     break;
            }
        }

        /// <summary>
        /// Triggers deletion when free MB is under the MB threshold in MB mode, free percent is
        /// under the percent threshold in percent mode, or free MB is under minimumSpaceNeededMb in
        /// either mode. reportWhenOk false logs only the drop, and true logs only the OK case. With
        /// the defaults, 90 MB free triggers; 150 MB free triggers when 200 MB is needed.
        /// </summary>
        private bool NeedToDeleteFilesFromDisk(DriveInfo diskInfo, bool reportWhenOk)
        {
            bool needToDeleteFiles = false;
            double percent = 100D * diskInfo.AvailableFreeSpace/diskInfo.TotalSize;
            double freeInMb = diskInfo.AvailableFreeSpace / (double)BytesInMegaBytes;
            if ((UseAvailableFreeSpaceMbThreshold && freeInMb < AvailableFreeSpaceMbThreshold) ||
                    (!UseAvailableFreeSpaceMbThreshold && percent < AvailableFreeSpacePercentThreshold) || (freeInMb < minimumSpaceNeededMb))
            {
                if (!reportWhenOk)
                {
                    Log.AtInfo("Free Disk space has dropped below threshold.  Deleting oldest file... " +
                               "Triggering on Available Free space: " + UseAvailableFreeSpaceMbThreshold +
                               " Available Free Space %: " + percent +
                               " Threshold %: " + AvailableFreeSpacePercentThreshold +
                               " Available Free Space MB: " + freeInMb +
                               " Threshold MB: " + AvailableFreeSpaceMbThreshold +
                               " Minimum Space Needed MB: " + minimumSpaceNeededMb +
                               " Folder: " + driveFolder.Type);
                }
                needToDeleteFiles = true;
            }
            else if (reportWhenOk)
            {
                Log.AtInfo("Free Disk space is OK... Available Free Space %: " + percent +
                           " Threshold %: " + AvailableFreeSpacePercentThreshold +
                           " Available Free Space MB: " + freeInMb +
                           " Threshold MB: " + AvailableFreeSpaceMbThreshold +
                           " Minimum Space Needed MB: " + minimumSpaceNeededMb +
                           " Folder: " + driveFolder.Type);
            }
            return needToDeleteFiles;
        }

        private void DeleteOldestFoldersOnDisk(DriveInfo diskInfo)
        {
            try
            {
                lock (writeLock)
                {
                    // The writer keeps deleting the oldest data while it returns true, and it
                    // receives the threshold check as its predicate; the loop body is empty
                    // because the work happens in the call.
                    while (dataWriter.DeleteOldestData(() => NeedToDeleteFilesFromDisk(diskInfo, true)))
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                OnError(ex, "Failed to delete oldest folders on disk");
            }
        }

        /// <summary>
        /// Unless forced, this does nothing while the collector is unlicensed or disabled. The LED
        /// bitmask is pushed for SD collectors with a state service, and SetState additionally
        /// needs an inserted disk unless forced; the state argument drives SetState and the log,
        /// while the pushed value comes from GetState.
        /// </summary>
        private void UpdateSdCardState(RackConfigurationState state, bool force = false)
        {
            if (force || (isLicensed && isEnabled))
            {
                if (mySdCardState.IsNotNull() && SupportsLedUpdate(driveFolder.Type))
                {
                    uint sdState = GetState();
                    if (sdState != lastSdState || force)
                    {
                        Log.AtInfo("File Collector Status changed from " + lastSdState + " to " + state.Name() + " (" + sdState + "). Is forced: " + force);
                    }
                    lastSdState = sdState;
                    mySdCardState.UpdateSDCardState(mySdCardStateId, sdState);
                }

                if (force || (diskInserted && isLicensed && isEnabled))
                {
                    SetState(state, IsOverwriting, string.Empty, force);
                }
            }
        }

        /// <summary>
        /// Builds the bitmask from the present, failed, busy, overwriting and locked flags; for
        /// example, an inserted, busy, error-free card yields SDCardPresent|SDCardBusy.
        /// </summary>
        private uint GetState()
        {
            uint state = 0;
            state = diskInserted ? state.SetFlag(DataStatusTwo.SDCardPresent) : state;
            try
            {
                // Re-checking the drive here can block for about 2.5 s, and a failed check latches
                // hasErrored until a reset or reconfiguration.
                hasErrored = this.hasErrored || (diskInserted && !CheckIsDriveReady(driveFolder));
            }
            catch (Exception ex)
            {
                ex.Log("Failed to check drive in get state");
                hasErrored = true;
            }

            state = hasErrored ? state.SetFlag(DataStatusTwo.SDCardFailed) : state;
            state = isBusy ? state.SetFlag(DataStatusTwo.SDCardBusy) : state;
            state = IsOverwriting ? state.SetFlag(DataStatusTwo.SDCardOverwriting) : state;
            state = isCardLocked ? state.SetFlag(DataStatusTwo.SDCardLocked) : state;
            return state;
        }

        /// <summary>
        /// Logs the error, latches hasErrored and sets InError with the exception's message, or the
        /// given message when ex is null. It then re-checks the drive and pushes the bitmask only
        /// if that check throws; a failure inside this handler is only logged.
        /// </summary>
        private void OnError(Exception ex, string message)
        {
            try
            {
                ex.Log(message);
                hasErrored = true;
                SetState(RackConfigurationState.InError, IsOverwriting, ex != null ? ex.Message : message);

                if (mySdCardState == null)
                {
                    return;
                }

                try
                {
                    diskInserted = CheckIsDriveReady(driveFolder);
                }
                catch (Exception)
                {
                    mySdCardState.UpdateSDCardState(mySdCardStateId, GetState());
                }
            }
            catch (Exception newEx)
            {
                newEx.Log("Failed to create OnError event");
            }
        }

        /// <summary>
        /// Returns a copy of the buffered ids for a type, or an empty list when the type has no
        /// buffer, so callers iterate the copy rather than the map's key collection.
        /// </summary>
        private IList<Guid> GetBufferedIds(CrashFileTypes fileType)
        {
            IList<Guid> bufferedIdList = new List<Guid>();
            try
            {
                IDictionary<Guid, IList<Record>> idMap;
                if (dataBufferMap.TryGetValue(fileType, out idMap))
                {
                    bufferedIdList = idMap.Keys.ToList();
                }
            }
            catch (Exception ex)
            {
                OnError(ex, "Failed to get ids");
            }
            return bufferedIdList;
        }

        /// <summary>
        /// Earliest looks at the first record of each list and latest at the last one, relying on
        /// arrival order; Guid.Empty covers every id. The MaxValue and MinValue sentinels come back
        /// when nothing matches, and callers test for them.
        /// </summary>
        private DateTime GetSampleTime(CrashFileTypes fileType, Guid sampleId, bool isEarliest)
        {
            //find end time if we aren't asking for the start time
            DateTime currentTime = isEarliest ? DateTime.MaxValue : DateTime.MinValue;
            lock (writeLock)
            {
                IDictionary<Guid, IList<Record>> idMap;
                if (dataBufferMap.TryGetValue(fileType, out idMap))
                {
                    foreach (KeyValuePair<Guid, IList<Record>> idPair in idMap.ToList())
                    {
                        if (sampleId == idPair.Key || sampleId == Guid.Empty)
                        {
                            if (idPair.Value.Count > 0)
                            {
                                DateTime sampleTime = RackBufferHelper.GetTimestamp(isEarliest ? idPair.Value.First() : idPair.Value.Last(), isEarliest ? DateTime.MaxValue : DateTime.MinValue);
                                if (isEarliest && sampleTime < currentTime)
                                {
                                    currentTime = sampleTime;
                                }
                                else if (!isEarliest && sampleTime > currentTime)
                                {
                                    currentTime = sampleTime;
                                }
                            }
                        }
                    }
                }
            }
            return currentTime;
        }

        public string GetDatabaseName()
        {
            return databaseName;
        }

        /// <summary>
        /// Supported when the device type is one of RackCollectionModule.SupportedDeviceTypes.
        /// </summary>
        protected override bool IsSupportedInner(AdapterDeviceRecordView deviceConfig)
        {
            return RackCollectionModule.SupportedDeviceTypes.Any(x => deviceConfig.Device.DeviceTypeEnum == x);
        }

        /// <summary>
        /// Reads "&lt;Type&gt;FileDatabaseName" and "&lt;Type&gt;FileFolder", such as
        /// "SDFileFolder" for SD. XC adopts the new database name at once, supported devices adopt
        /// the folder path, and the result is true when the name, the path or the stored
        /// configuration's name changed.
        /// </summary>
        protected override bool UpdateInner(AdapterDeviceRecordView deviceConfig)
        {
            bool updateFlag = false;
            string configurationDatabaseName = deviceConfig[driveFolder.Type + "FileDatabaseName"].ToString();
            string possibleDatabasePath = deviceConfig[driveFolder.Type + "FileFolder"].ToString();
            if (string.Compare(driveFolder.Type, FileCollectorXc, true, CultureInfo.CurrentCulture) == 0)
            {
                updateFlag |= string.Compare(databaseName, configurationDatabaseName, true, CultureInfo.CurrentCulture) != 0;  
                databaseName = configurationDatabaseName;
            }
            if (IsSupportedInner(deviceConfig))
            {
                updateFlag |= string.Compare(driveFolder.FolderPath,possibleDatabasePath,true, CultureInfo.CurrentCulture) != 0;
                driveFolder.FolderPath = possibleDatabasePath;
                if (updateFlag)
                {
                    Log.AtWarning("FileCollector::Update database path: " + driveFolder.FolderPath + " for " + driveFolder.Type);
                }
            }
            updateFlag |= !IsConfigSame(DeviceConfiguration,deviceConfig);
            DeviceConfiguration = deviceConfig;
            return updateFlag;
        }

        /// <summary>
        /// Compares only the database-name setting, case-insensitively, and reports false when
        /// there is no drive folder.
        /// </summary>
        private bool IsConfigSame(AdapterDeviceRecordView currentConfig, AdapterDeviceRecordView proposedConfig)
        {
            bool isSame = false;
            if (driveFolder.IsNotNull())
            {
                string databaseName = currentConfig[driveFolder.Type + "FileDatabaseName"].ToString();
                string proposedDatabaseName = proposedConfig[driveFolder.Type + "FileDatabaseName"].ToString();
                isSame = string.Compare(databaseName, proposedDatabaseName, true) == 0;
            }
            return isSame;
        }

        /// <summary>
        /// Configures only when the drive is ready; SetTimeRanges without an end time uses the end
        /// of the last file interval.
        /// </summary>
        protected override void ConfigureInner()
        {
            if (CheckIsDriveReady(driveFolder))
            {
                ConfigureFile();
                SetTimeRanges();
            }
        }

        /// <summary>
        /// Returns without work in the Configured, InError, Configuring and Stopped states. It
        /// clears databaseName so no placeholder is used mid-configuration, runs the base
        /// configuration and, when configuration can be collected, writes the configuration file
        /// and forces Configured.
        /// </summary>
        private void ConfigureFile()
        {
            try
            {
                switch (GetStatus().State)
                {
                    case RackConfigurationState.Configured:
                    case RackConfigurationState.InError:
                    case RackConfigurationState.Configuring:
                    case RackConfigurationState.Stopped:
                        return;
                }

                databaseName = string.Empty;
                isBusy = true;
                UpdateSdCardState(RackConfigurationState.Configuring);

                Log.AtInfo("Configuring from state: " + GetStatus().State);
                hasErrored = false;
                base.ConfigureInner();

                if (CheckCanCollectConfiguration())
                {
                    if (CheckIsDriveReady(driveFolder))
                    {
                        DateTime timestamp = GetDataTime();
                        WriteConfigurationFile(timestamp);
                    }
                    else if (driveFolder.ReadyDrive.IsNotNull() && !Directory.Exists(driveFolder.FolderPath))
                    {
                        // A null exception makes OnError use this message as the state text.
                        OnError(null, "Configured folder does not exist: " + driveFolder.FolderPath);
                    }

                    isBusy = false;
                    // Forced, so Configured is set even when the collector turned out unlicensed
                    // or disabled; ProcessDataInner then relies on the reader's configuration
                    // check.
                    UpdateSdCardState(RackConfigurationState.Configured, true);
                    Log.AtInfo("New Configuration: " + driveFolder.Type + " Is Licensed: " + isLicensed + " Is Enabled: " + isEnabled);
                }
            }
            catch (Exception ex)
            {
                OnError(ex, "Failed to configure");
            }
            finally
            {
                RackConfigurationState state = GetStatus().State;
                if (state != RackConfigurationState.InError && state != RackConfigurationState.Configured && state != RackConfigurationState.Stopped)
                {
                    Log.AtInfo("NOT Configured: " + state);
                    // Restarting from any other state lets the base retry configuration on a later
                    // cycle.
                    Start();
                }
            }
        }

        /// <summary>
        /// Takes the start of the first file interval from the reader and the end from the given
        /// time or the last interval. It publishes a data range for HD and SD only, and failures
        /// are only logged.
        /// </summary>
        private void SetTimeRanges(DateTime? currentEndTime = null)
        {
            try
            {
                if (GetDatabaseName().IsNotNullOrEmpty() && dataReader.IsNotNull())
                {
                    IList<Range<DateTime>> intervals = dataReader.GetFileIntervals(Normevex.Core.Model.Guid<IAsset>.Empty);
                    if (intervals.Any())
                    {
                 
                        DateTime startTime = intervals.First().Start;
                        DateTime endTime = currentEndTime.HasValue ? currentEndTime.GetValueOrDefault() : intervals.Last().End;
                        if (driveFolder.Type == FileCollectorHd)
                        {
                            SetDataRange(new Range<DateTime>(startTime, endTime), DiagnosticsDataType.DataRangeHD);

                        }
                        else if (driveFolder.Type == FileCollectorSd)
                        {
                            SetDataRange(new Range<DateTime>(startTime, endTime), DiagnosticsDataType.DataRangeSD);
                        }

                    }
                    
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to set time ranges of drive");
            }
        }

        private static void SetDataRange(Range<DateTime> range, DiagnosticsDataType indexType)
        {
            // Stamped with the range start and kept out of the trend database.
            Diagnostics.Set(indexType.Name(), range.ToData(DataStatus.Valid), range.Start, toTrendDb: false);
        }

        /// <summary>
        /// The larger of the estimated space need and the MB threshold, regardless of which
        /// threshold mode is active; for example, 23 against 100 gives 100 and 250 against 100
        /// gives 250.
        /// </summary>
        private float MinimumRequiredSpaceInMbBeforeRollover
        {
            get
            {
                return (minimumSpaceNeededMb > AvailableFreeSpaceMbThreshold) ? minimumSpaceNeededMb : AvailableFreeSpaceMbThreshold;
            }
        }

        protected override bool CanSetTimeInner()
        {
            // Only XC collectors support setting the time.
            return IsSetTimeSupported(driveFolder.Type);
        }

        /// <summary>
        /// Uses the same source rule as GetDataTime: the time service when it has a time, otherwise
        /// UTC now.
        /// </summary>
        protected override DateTime GetTimeInner()
        {
            DateTime time = DateTime.UtcNow;
            if (myDataTimeService.IsNotNull() && myDataTimeService.HasTime())
            {
                time = myDataTimeService.GetTime();
            }
            return time;
        }

        /// <summary>
        /// The error counts as resolved only when the drive is ready and not write-protected; a
        /// failing drive check counts as not inserted.
        /// </summary>
        protected override bool InnerErrorIsResolved()
        {
            try
            {
                diskInserted = CheckIsDriveReady(driveFolder);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to check drive in resolve error");
                diskInserted = false;
            }
            return diskInserted && !isCardLocked;
        }

        protected override void StartInner()
        {
            Log.AtInfo(", starting");
            // Stopping first flushes a Configured collector and closes the writer, so a restart
            // begins from reset statuses.
            StopInner();
            // This function resets all of the statuses based on the current DriveFolder and its state.
            ResetStatus();
             Log.AtInfo(" After ResetStatus: " + GetStatus().State);
        }

        protected override void StopInner()
        {
            // Make sure we aren't somehow in the limbo stage of attempting to stop and logging data.
            if (GetStatus().State == RackConfigurationState.Configured && !isStopping)
            {
                // The flag blocks re-entry while the flush runs, and ResetStatus leaves the state
                // at Created so that the writer-closing block below still runs.
                isStopping = true;
                Log.AtInfo("Flushing data before stopping...");
                WriteRackData();
                ResetStatus();
                isStopping = false;
            }

            if (GetStatus().State != RackConfigurationState.Stopped && !isStopping)
            {
                Log.AtInfo("Closing Database Writer...");
                // The writer is closed only after any flush above and only when the state is not
                // Stopped.
                dataWriter.CloseWriter();
            }
        }

        protected override void DisposeInner()
        {
            // A write pass may still be running on the poller's thread, and it holds this lock.
            lock (writeLock)
            {
                ClearBufferData();
            }

            // Detaching is done for every drive type, which is harmless for HD and XC because they
            // never attached.
            driveFolder.ReadyDriveInserted -= DriveDetectorReadyDriveInserted;
            driveFolder.ReadyDriveRemoved -= DriveDetectorReadyDriveRemoved;

            if (mySdCardState.IsNotNull())
            {
                mySdCardState.Unsubscribe(mySdCardStateId);
            }

            base.DisposeInner();
        }

        /// <summary>
        /// Initialized when the drive is ready and not in error; an XC collector also needs a
        /// non-empty "XCFileDatabaseName", otherwise it is set to InError. Exceptions are reported
        /// and yield false.
        /// </summary>
        protected override bool GetIsInitialized()
        {
            bool isConfigured = false;
            try
            {
                if (GetStatus().State != RackConfigurationState.InError)
                {
                    isConfigured = CheckIsDriveReady(driveFolder);

                    var databaseNameObject = DeviceConfiguration[FileCollectorXc + "FileDatabaseName"];
                    if ((string.Compare(driveFolder.Type, FileCollectorXc, true, CultureInfo.CurrentCulture) == 0) &&
                        (databaseNameObject.IsNull() || databaseNameObject.ToString().IsNullOrEmpty()))
                    {
                        SetState(RackConfigurationState.InError, IsOverwriting, "RackErrorStatus_MissingXCDatabaseName".Translate());
                        isConfigured = false;
                    }
                }
            }
            catch (Exception ex)
            {
                OnError(ex, "Failed to initialize file collector");
            }
            return isConfigured;
        }

        private static bool SupportsLedUpdate(string folderType)
        {
            // LED state updates are sent only for SD collectors.
            return string.Compare(folderType, FileCollectorSd, true, CultureInfo.CurrentCulture) == 0;
        }

        private static bool IsSetTimeSupported(string folderType)
        {
            return string.Compare(folderType, FileCollectorXc, true, CultureInfo.CurrentCulture) == 0;
        }

        public override string ToString()
        {
            // Shows the concrete writer and reader types.
            return "@dataWriter: " + dataWriter.GetType() + "@dataReader: " + dataReader.GetType();
        }
    }
}
