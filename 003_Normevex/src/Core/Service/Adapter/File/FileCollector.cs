/*
 * Buffers rack snapshot data in memory and flushes it into a historical database file on an SD
 * card, an HD folder or an XC location. Each of the three behaves differently according to the
 * drive folder's Type string. The base state machine calls ConfigureInner, which goes through
 * ConfigureFile and WriteConfigurationFile to read the rack configuration, set the license and
 * enable flags, pick the database name and initialize the writer and reader; writes need the
 * non-empty database name this produces. On each tick ProcessDataInner decides whether to flush,
 * and WriteRackData checks disk space, pulls new snapshots through GetAndBufferData,
 * BufferSnapshot and AddRecord into dataBufferMap, appends each buffered type and id with
 * WriteData, then clears the buffer. The _lock object guards the buffer and the writer, while
 * volatile flags feed GetState, whose bitmask UpdateSdCardState sends to the card LED for SD
 * drives.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Client.UI;
using Normevex.Core.Collection;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

#endregion

namespace Normevex.Core.Service.Adapter.File
{
    /// <summary>
    /// Extends CollectorBase, whose state machine calls the overridden Inner methods. Every
    /// difference between SD, HD and XC behavior here comes from comparing driveFolder.Type against
    /// the three type constants, sometimes ignoring case and sometimes not.
    /// </summary>
    public class FileCollector : CollectorBase
    {
        /// <summary>
        /// When true, which is the constructor default, NeedToDeleteFilesFromDisk compares free
        /// megabytes against AvailableFreeSpaceMBThreshold. When false it compares free percent
        /// against AvailableFreeSpacePercentThreshold. In both cases minimumSpaceNeededMB is
        /// checked as well.
        /// </summary>
        public bool UseAvailableFreeSpaceMBThreshold { get; set; }

        /// <summary>
        /// Percent of total drive size, default 5, used only when UseAvailableFreeSpaceMBThreshold
        /// is false.
        /// </summary>
        public int AvailableFreeSpacePercentThreshold { get; set; }

        /// <summary>
        /// Megabytes, default 100; it is also the floor of MinimumRequiredSpaceInMBBeforeRollover,
        /// even when the percent rule is the active one.
        /// </summary>
        public int AvailableFreeSpaceMBThreshold { get; set; }

        public int MaxNumberOfRackSnapshotsToRetrieveAtATime { get; set; }

        /// <summary>
        /// Assigned by UpdateInner. For XC drives its XCDatabaseName becomes the database name, and
        /// GetIsInitialized requires that name to be non-empty.
        /// </summary>
        public RackCollectionConfiguration RackConfiguration { get; set; }

        public bool UseExceptionDeviation { get; set; }

        /// <summary>
        /// Binary megabyte, 1024 * 1024. All MB figures computed in this class divide bytes by it,
        /// whereas the inserted-disk capacity diagnostic uses Unit.ToBaseTenMB.
        /// </summary>
        public const int BytesInMegaBytes = 1048576;

        /// <summary>
        /// Buffered snapshot count above which ProcessDataInner flushes before the full period,
        /// once the one-minute minimum has passed.
        /// </summary>
        public const int SnapshotCountThreshold = 400;

        /// <summary>
        /// Drive type names compared against driveFolder.Type. Only SD subscribes to insert and
        /// remove events and drives the card LED. Only XC supports setting time and takes its
        /// database name from RackConfiguration.
        /// </summary>
        public const string FileCollectorSD = "SD";
        public const string FileCollectorHD = "HD";
        public const string FileCollectorXC = "XC";
        /// <summary>
        /// Fixed folder and database name for HD drives, so the HD data location does not depend on
        /// the rack name.
        /// </summary>
        public const string PermanentDataFolderHD = "DATA_HD";

        /// <summary>
        /// Diagnostic keys; each is suffixed with a space and the drive type, so every drive folder
        /// reports under its own key.
        /// </summary>
        public const string CMSSDServiceFlushDataTime = "CMSSD Flush Data Time In Seconds";
        public const string CMSSDServiceRackCollectionTime = "CMSSD Collection Time In Seconds";
        public const string CMSSDAvailableFreeSpaceInMB = "CMSSD Available Free Space In MB";
        public const string CMSSDAvailableFreeSpacePercent = "CMSSD Available Free Space In %";

        /// <summary>
        /// Start of the current flush interval. ProcessDataInner measures elapsed time from here,
        /// and ResetStatus moves it back so the first flush after a restart comes early.
        /// </summary>
        private DateTime lastCollectionTime = DateTime.Now;
        /// <summary>
        /// Normal flush period of five minutes, replaced when the constructor receives a positive
        /// fileWriteRateMinutes.
        /// </summary>
        private TimeSpan processCollectionTimespan = new TimeSpan(0, 5, 0);
        /// <summary>
        /// No flush happens until more than this minute has passed, even when the snapshot count is
        /// over the threshold.
        /// </summary>
        private TimeSpan minimumCollectionTimespan = new TimeSpan(0, 1, 0);

        /// <summary>
        /// Buffer filled by AddRecord: file type, then record id, then records in arrival order.
        /// GetSampleTime relies on that order, taking the first record of a list as its earliest
        /// and the last as its latest.
        /// </summary>
        private IDictionary<CrashFileTypes, IDictionary<Guid, IList<Record>>> dataBufferMap = new Dictionary<CrashFileTypes, IDictionary<Guid, IList<Record>>>();

        private IBufferedDataWriter dataWriter;
        private IBufferedDataRetrieval dataReader;
        private IFileTimeHelper fileContentTimeHelper;
        private IFileTimeHelper fileNameTimeHelper;
        private IDataTime dataTimeService;
        private IDriveFolder driveFolder;
        /// <summary>
        /// Newest SnapshotTime taken so far. GetAndBufferData requests from it onward, and
        /// WriteRackData passes it to ProcessedDataTimestamp. It starts at DateTime.MinValue, so
        /// the first request asks for everything the rack service has buffered.
        /// </summary>
        private DateTime lastSnapshotTimestamp = DateTime.MinValue;

        /// <summary>
        /// Megabytes one flush may need, computed from configuration by GetMinimumSpaceNeeded; it
        /// stays zero until configuration has been read.
        /// </summary>
        private float minimumSpaceNeededMB;
        /// <summary>
        /// State flags that GetState turns into the LED bitmask; volatile so that reads on other
        /// threads see the latest write.
        /// </summary>
        private volatile bool hasErrored;
        private volatile bool diskInserted;
        private volatile bool bufferContainsTurboData;
        private volatile bool isBusy;
        private volatile bool isLicensed;
        private volatile bool isEnabled;
        private volatile bool isCardLocked;
        private volatile bool isStopping;
        private ISDCardState sdCardState;

        private string rackName = string.Empty;

        private IList<Record> rawConfigRecords;

        private IOverrangeDetector overrangeDetector;

        /// <summary>
        /// Follows overrangeDetector.IsOverwriting after each append, and is forced true by
        /// CheckDiskSize while the oldest data is being deleted.
        /// </summary>
        private bool isOverwriting;

        private IExceptionDeviationService exceptionDeviationService;
        private IExceptionDeviationHelper exceptionDeviationHelper;
        private ITransientDetection transientDetector;

        /// <summary>
        /// Guards dataBufferMap and the data writer. A C# lock is reentrant on the same thread, so
        /// the nested locks taken by WriteFile, WriteConfiguration and GetSampleTime inside
        /// WriteRackData do not deadlock.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Last bitmask sent to sdCardState, kept so that a change can be logged.
        /// </summary>
        protected uint lastSdState = (uint)DataStatusTwo.NoData;

        private string databaseName = string.Empty;
        private bool isFaulted = false;
        /// <summary>
        /// Built from configuration in GetConfiguration; BufferSnapshot uses it to map a
        /// measurement id to the waveform id its data is stored under.
        /// </summary>
        private RackToCMSMap rackMap = new RackToCMSMap();
        /// <summary>
        /// Subscriber key for sdCardState, fixed for the life of the instance so that Subscribe,
        /// UpdateSDCardState and Unsubscribe all refer to the same entry.
        /// </summary>
        private Guid sdCardStateId = Guid.NewGuid();
        /// <summary>
        /// Highest event sequence number accepted for each event type. It is seeded with zero in
        /// the constructor, raised from disk by SetLastKnownEventSequence, and used by
        /// BufferSnapshot to drop repeated events.
        /// </summary>
        private IDictionary<CommunicationDevice.Resource, uint> lastKnownEventSequenceNumber = new Dictionary<CommunicationDevice.Resource, uint>();

        /// <summary>
        /// Ids of the Measurement and Waveform configuration records. BufferSnapshot discards
        /// fast-trend and waveform data whose id is not in this list.
        /// </summary>
        private IList<Guid> validMeasurementsAndWaveforms = new List<Guid>();

        /// <summary>
        /// The base class receives drive.Type as both of its name arguments and initialState cast
        /// to RackConfigurationState.
        /// </summary>
        public FileCollector(Guid rackId,
                             IBufferedDataWriter bufferDataWriter,
                             IBufferedDataRetrieval bufferDataReader,
                             IFileTimeHelper fileNameHelper,
                             IFileTimeHelper fileContentHelper,
                             IDataTime dataTimeService,
                             Collection.ISetpointRackRecord setpointRackService,
                             Collection.ISetpointRackRecordEvents setpointRackEvents,
                             int stateMachineRateMs,
                             int fileWriteRateMinutes,
                             IExceptionDeviationHelper excDevHelper,
                             ITransientDetection transDet,
                             IDriveFolder drive,
                             ISDCardState sdCardState,
                             uint initialState,
                             IOverrangeDetector overrangeDetector)
            : base(rackId, setpointRackService, setpointRackEvents, drive.Type, drive.Type, (RackConfigurationState)initialState, stateMachineRateMs)
        {
            this.overrangeDetector = overrangeDetector;

            // Only these four dependencies are checked here. The reader, time service, overrange
            // detector and card state are null-tested where they are used.
            PreconditionExtensions.Throws<NullReferenceException>(drive.IsNull(), "Failed to provide IDriveFolder");
            PreconditionExtensions.Throws<NullReferenceException>(bufferDataWriter.IsNull(), "Failed to provide IBufferedDataWriter");
            PreconditionExtensions.Throws<NullReferenceException>(fileNameHelper.IsNull(), "Failed to provide IFileTimeHelper - name");
            PreconditionExtensions.Throws<NullReferenceException>(fileContentHelper.IsNull(), "Failed to provide IFileTimeHelper - content");

            // A zero or negative rate keeps the five-minute default; a rate of 10 gives a
            // ten-minute flush period.
            if (fileWriteRateMinutes > 0)
            {
                this.processCollectionTimespan = new TimeSpan(0, fileWriteRateMinutes, 0);
            }

            this.dataWriter = bufferDataWriter;
            this.dataReader = bufferDataReader;
            this.fileContentTimeHelper = fileContentHelper;
            this.fileNameTimeHelper = fileNameHelper;
            this.dataTimeService = dataTimeService;
            this.exceptionDeviationHelper = excDevHelper;
            this.transientDetector = transDet;
            this.driveFolder = drive;
            this.MaxNumberOfRackSnapshotsToRetrieveAtATime = 10000;
            this.AvailableFreeSpacePercentThreshold = 5;
            this.AvailableFreeSpaceMBThreshold = 100;
            this.UseAvailableFreeSpaceMBThreshold = true;
            this.sdCardState = sdCardState;

            // True only if the drive is present and ready at construction.
            this.diskInserted |= this.driveFolder.ReadyDrive.IsNotNull() && this.driveFolder.ReadyDrive.IsReady;

            // Only SD drives, matched ignoring case, get insert and remove notifications. HD and
            // XC readiness is checked each time it is needed instead.
            if (0 == String.Compare(this.driveFolder.Type, FileCollectorSD, true))
            {
                this.driveFolder.ReadyDriveInserted += this.driveDetector_ReadyDriveInserted;
                this.driveFolder.ReadyDriveRemoved += this.driveDetector_ReadyDriveRemoved;
            }

            this.databaseName = string.Empty;

            if (this.sdCardState.IsNotNull())
            {
                this.sdCardState.Subscribe(this.sdCardStateId);
            }

            // Every known event type starts at sequence zero, so BufferSnapshot can index the
            // dictionary directly for those types.
            foreach (var evType in CMSHistoricalDatabaseWriter.CMSEventTypes)
            {
                this.lastKnownEventSequenceNumber[evType] = 0;
            }
        }

        public bool IsOverwriting
        {
            get
            {
                return this.isOverwriting;
            }

            set
            {
                this.isOverwriting = value;
            }
        }

        /// <summary>
        /// Copies the detector's flag only when it differs, then sends the status, state and new
        /// overwriting flag to BufferedRack so the data link shows the change.
        /// </summary>
        private void CheckOverwriting()
        {
            if (this.overrangeDetector.IsNotNull() && this.IsOverwriting != this.overrangeDetector.IsOverwriting)
            {
                this.IsOverwriting = this.overrangeDetector.IsOverwriting;
                BufferedRack.UpdateDataLinkStatus(this.GetStatus(), this.GetStatus().State, this.IsOverwriting);
            }
        }

        /// <summary>
        /// Flushes only in the Configured state, and only after more than one minute since
        /// lastCollectionTime; after that it needs either the full period or more than 400 buffered
        /// snapshots. With the default five minutes: 3 minutes and 450 snapshots flushes, 3 minutes
        /// and 100 snapshots does not, and 30 seconds with 1000 snapshots does not.
        /// </summary>
        protected override void ProcessDataInner()
        {
            if (this.GetStatus().State == RackConfigurationState.Configured)
            {
                var utcNow = DateTime.Now;
                // Count of snapshots the rack service holds since the start of the interval; it
                // decides the early flush.
                var bufferedDataCount = this.setpointRackService.GetBufferedDataCount(this.lastCollectionTime);
                var dataCollectionInterval = utcNow.Subtract(this.lastCollectionTime);

                if (dataCollectionInterval > this.minimumCollectionTimespan)
                {
                    if (dataCollectionInterval > this.processCollectionTimespan || bufferedDataCount > SnapshotCountThreshold)
                    {
                        Log.AtInfo("FileCollector::" + this.DisplayName + " Writing data for reason: " +
                                   " dataCollectionInterval (sec): " + dataCollectionInterval.TotalSeconds +
                                   " minimum collection interval (sec): " + this.minimumCollectionTimespan.TotalSeconds +
                                   " process collection time span (sec): " + this.processCollectionTimespan.TotalSeconds +
                                   " available snapshot count: " + bufferedDataCount +
                                   " snapshot count threshold: " + SnapshotCountThreshold);
                        this.WriteRackData(MediaBase.CrashFolderDataExtension);
                        // Taken after the write, so the time spent writing does not count toward
                        // the next interval.
                        this.lastCollectionTime = DateTime.Now;
                    }
                }
            }
        }

        /// <summary>
        /// Flush sequence: mark busy, check the drive, then under _lock trim disk space, pull and
        /// buffer new snapshots, append each buffered type and empty the buffer. Exceptions go to
        /// OnError, and the finally block clears busy in every case.
        /// </summary>
        private void WriteRackData(string dataFileExtension)
        {
            try
            {
                this.isBusy = true;
                // The busy bit and Processing state reach the LED before the slow work starts.
                this.UpdateSdCardState(RackConfigurationState.Processing);

                var startTime = DateTime.Now;
                // When the drive is not ready nothing is fetched, so snapshots stay with the rack
                // service and are requested again from lastSnapshotTimestamp on the next flush.
                if (this.CheckIsDriveReady(this.driveFolder))
                {
                    lock (_lock)
                    {
                        var timestamp = this.GetDataTime();

                        // Disk space is checked before writing, so the oldest data is deleted
                        // first when free space is under the thresholds.
                        Log.It(LogAt.Debug, this.DisplayName + "::Checking Disk Size: " + this.driveFolder.Type, () => this.CheckDiskSize(this.driveFolder));

                        // An unlicensed or disabled collector skips fetching and writing but still
                        // clears the buffer and reports the processed timestamp below.
                        if (this.isLicensed && this.isEnabled)
                        {
                            this.GetAndBufferData();

                            Log.It(LogAt.Info, this.DisplayName + "::WriteFastTrend", () => this.WriteFile(CrashFileTypes.FastTrend, Guid.Empty, timestamp, dataFileExtension, string.Empty));

                            Log.It(LogAt.Info, this.DisplayName + "::WriteEvent", () => this.WriteFile(CrashFileTypes.Event, Guid.Empty, timestamp, dataFileExtension, string.Empty));

                            Log.It(this.DisplayName + "::WriteAllWaveforms", () =>
                                      {
                                          // Ids are copied from the waveform buffer first. Each id
                                          // then gives one waveform file and one waveform
                                          // fast-trend file, and both are found under the same id
                                          // because BufferSnapshot stores both kinds under the
                                          // mapped waveform id.
                                          IList<Guid> waveformIds = this.GetBufferedIds(CrashFileTypes.Waveform);
                                          foreach (var waveformId in waveformIds)
                                          {
                                              var description = waveformId.ToString();

                                              this.WriteFile(CrashFileTypes.Waveform, waveformId, timestamp, dataFileExtension, description);
                                              this.WriteFile(CrashFileTypes.WaveformFastTrend, waveformId, timestamp, dataFileExtension, description);
                                          }
                                      },
                                      10000);
                        }

                        // The buffer is emptied inside the lock after every attempt, whether or
                        // not anything was written, so the next flush starts empty.
                        this.bufferContainsTurboData = false;
                        this.ClearBufferData();
                        this.ProcessedDataTimestamp(this.lastSnapshotTimestamp);
                        Diagnostics.Set(CMSSDServiceFlushDataTime + " " + this.driveFolder.Type, (DateTime.Now - startTime).TotalSeconds);
                    }
                }
            }
            catch (Exception ex)
            {
                this.OnError(ex, "Failed to write rack data");
            }
            finally
            {
                this.isBusy = false;
                // Returns to Configured only when the write did not leave the collector InError or
                // Stopped; those states are kept.
                if (this.GetStatus().State != RackConfigurationState.InError && this.GetStatus().State != RackConfigurationState.Stopped)
                {
                    this.UpdateSdCardState(RackConfigurationState.Configured);
                }
            }
        }

        private void WriteFile(CrashFileTypes fileType, Guid id, DateTime timestamp, string dataFileExtension, string dataDescription)
        {
            lock (_lock)
            {
                this.WriteData(fileType, id, dataDescription);
            }
        }

        /// <summary>
        /// Reads configuration, picks the database and rack names by drive type, creates or opens
        /// the database file, writes configuration and location records, and points the reader at
        /// the same file. It runs from ConfigureFile after the database name has been cleared, so
        /// until it sets databaseName, GetCrashFolderPlaceholderFile returns an empty string and
        /// writes are skipped.
        /// </summary>
        private void WriteConfigurationFile(DateTime timestamp)
        {
            lock (_lock)
            {
                this.rawConfigRecords = this.GetConfiguration();

                // Without a license, the enabled flag or any configuration records, databaseName
                // keeps the empty value ConfigureFile gave it.
                if (this.isLicensed && this.isEnabled && this.rawConfigRecords.Any())
                {
                    // Takes the first SystemRecord with a rack name; if there is none, an error is
                    // logged and no database is set up.
                    var systemRecord = this.rawConfigRecords.FirstOrDefault(rec => rec is SystemRecord && (rec as SystemRecord).RackName.IsNotNullOrEmpty()) as SystemRecord;

                    if (systemRecord != null)
                    {
                        // XC uses the configured XC database name for both names. HD uses the
                        // fixed DATA_HD database but keeps the rack name for the reader. SD and
                        // any other type use the rack name for both.
                        if (0 == String.Compare(this.driveFolder.Type, FileCollectorXC, true))
                        {
                            this.databaseName = this.RackConfiguration.XCDatabaseName;
                            this.rackName = this.databaseName;
                        }
                        else if (0 == String.Compare(this.driveFolder.Type, FileCollectorHD, true))
                        {
                            // For HD card, rename the folder with Rack Name to a generic name since user will be accessing HD card in the future as well
                            if (Directory.Exists(Path.Combine(this.driveFolder.FolderPath, systemRecord.RackName)) && !Directory.Exists(Path.Combine(this.driveFolder.FolderPath, PermanentDataFolderHD)))
                            {
                                // The move happens only when the rack-named folder exists and
                                // DATA_HD does not, so it runs once. The companion file is moved
                                // with it, from the rack name with CrashFolderExtension to DATA_HD
                                // with CMSDBExtension.
                                Directory.Move(Path.Combine(this.driveFolder.FolderPath, systemRecord.RackName), Path.Combine(this.driveFolder.FolderPath, PermanentDataFolderHD));
                                System.IO.File.Move(Path.Combine(this.driveFolder.FolderPath, systemRecord.RackName + "." + MediaBase.CrashFolderExtension), Path.Combine(this.driveFolder.FolderPath, PermanentDataFolderHD + "." + MediaBase.CMSDBExtension));
                            }

                            this.databaseName = PermanentDataFolderHD;
                            this.rackName = systemRecord.RackName;
                        }
                        else
                        {
                            this.databaseName = systemRecord.RackName;
                            this.rackName = this.databaseName;
                        }

                        // With isEarliest false, GetSampleTime gives the newest buffered
                        // fast-trend time, or DateTime.MinValue when nothing is buffered, in which
                        // case the supplied timestamp is used. Location records then cover the
                        // hour before that time, for example 10:00 to 11:00 for a time of 11:00.
                        var earliestFastTrendTime = this.GetSampleTime(CrashFileTypes.FastTrend, Guid.Empty, false);
                        if (earliestFastTrendTime == DateTime.MinValue)
                        {
                            earliestFastTrendTime = timestamp;
                        }

                        var endTime = earliestFastTrendTime.Subtract(TimeSpan.FromHours(1));
                        var locationRecords = Client.Helpers.CoreConfigurationHelper.CreateLocations(this.rawConfigRecords, endTime, earliestFastTrendTime, true);

                        // Creates an empty database file if none exists, so Initialize is given a
                        // path that exists.
                        var databaseFile = this.GetCrashFolderPlaceholderFile();

                        if (databaseFile.IsNotNullOrEmpty())
                        {
                            Log.AtInfo(this.DisplayName, "Initializing Database Writer..." + databaseFile);
                            this.dataWriter.Initialize(databaseFile);
                            // Sequence numbers are read from the writer's current event files
                            // after Initialize and before any new event is buffered, so events
                            // already stored are not appended again.
                            this.SetLastKnownEventSequence();
                            this.WriteConfiguration(this.rawConfigRecords.Append(locationRecords));

                            // A reader is created only when none was injected. Either way it is
                            // initialized on the same database file with the rack name.
                            if (this.dataReader.IsNull())
                            {
                                this.dataReader = new CMSHistoricalDatabase(this.fileNameTimeHelper, this.fileContentTimeHelper, "DB Reader: " + this.driveFolder.Type);
                                Log.AtInfo("Creating CMS Historical Database (FileCollector): " + this.driveFolder.Type + " DB: " + databaseFile);
                            }

                            this.dataReader.Initialize(databaseFile, this.rackName);
                        }
                    }
                    else
                    {
                        Log.AtError("FileCollector::WriteConfiguration: System record not present.");
                    }
                }
            }
        }

        private DriveInfo GetDriveInformation(IDriveFolder drive)
        {
            DriveInfo readyDrive;
            readyDrive = drive.ReadyDrive;
            return readyDrive;
        }

        /// <summary>
        /// Joins FolderPath with databaseName and CMSDBExtension, creating the folder and an empty
        /// file when they are missing. Returns an empty string when either the database name or the
        /// folder path is empty, and callers take that as the signal not to write.
        /// </summary>
        private string GetCrashFolderPlaceholderFile()
        {
            string databaseFile = string.Empty;

            string driveLetter = driveFolder.IsNotNull() ? driveFolder.FolderPath : string.Empty;

            if (GetDatabaseName().IsNotNullOrEmpty() && driveLetter.IsNotNullOrEmpty())
            {
                databaseFile = Path.Combine(driveLetter, GetDatabaseName() + "." + MediaBase.CMSDBExtension);

                if (!System.IO.File.Exists(databaseFile))
                {
                    if (!Directory.Exists(driveLetter))
                    {
                        Directory.CreateDirectory(driveLetter);
                    }

                    // File.Create returns an open stream; disposing it at once releases the handle
                    // so the writer can open the file.
                    System.IO.File.Create(databaseFile).Dispose();
                }
            }

            return databaseFile;
        }

        private void WriteConfiguration(IList<Record> config)
        {
            lock (_lock)
            {
                var placeholderFile = this.GetCrashFolderPlaceholderFile();

                if (placeholderFile.IsNotNullOrEmpty())
                {
                    var timeStamp = this.GetDataTime();
                    this.dataWriter.WriteConfiguration(placeholderFile, config, timeStamp, false);
                }
            }
        }

        /// <summary>
        /// Collects buffered records for one file type. Guid.Empty gathers every id of that type;
        /// any other id gathers only that id's list; an unknown type or id gives an empty list.
        /// Each list is passed through GetDataInner, so fast-trend lists are compressed, and is
        /// then given to Append on the result list.
        /// </summary>
        public IList<Record> GetData(CrashFileTypes fileType, Guid id)
        {
            IList<Record> retrievedData = new List<Record>();

            IDictionary<Guid, IList<Record>> byIdMap = null;
            if (this.dataBufferMap.TryGetValue(fileType, out byIdMap))
            {
                if (id == Guid.Empty)
                {
                    foreach (var list in byIdMap.Values)
                    {
                        retrievedData.Append(this.GetDataInner(list));
                    }
                }
                else
                {
                    IList<Record> byIdList = null;
                    if (byIdMap.TryGetValue(id, out byIdList))
                    {
                        retrievedData.Append(this.GetDataInner(byIdList));
                    }
                }
            }

            return retrievedData;
        }

        /// <summary>
        /// When every record in the list implements IFastTrend, the list is wrapped in a
        /// FastTrendList and compressed with the content time helper. A list with other records,
        /// such as waveforms, is returned unchanged.
        /// </summary>
        private IList<Record> GetDataInner(IList<Record> dataList)
        {
            IList<Record> retrievedData = dataList;
            if (dataList.All(d => d is IFastTrend))
            {
                FastTrendList listOfData = new FastTrendList(dataList.ToList().ConvertAll(d => d as IFastTrend));
                retrievedData = listOfData.Compress(this.fileContentTimeHelper).ToList().ConvertAll(ft => ft as Record);
            }

            return retrievedData;
        }

        /// <summary>
        /// Appends the buffered records of one type and id to the database file. GetSampleTime
        /// returns DateTime.MaxValue when nothing is buffered, and that skips the write. The time
        /// range runs from the smallest GetRecordTime() to the largest GetRecordTime(true). Append
        /// failures go to OnError and an empty string is returned.
        /// </summary>
        private string WriteData(CrashFileTypes type, Guid id, string dataDescription)
        {
            var retVal = string.Empty;

            var timeStamp = this.GetSampleTime(type, id, true);

            if (timeStamp != DateTime.MaxValue)
            {
                var placeholderFile = this.GetCrashFolderPlaceholderFile();

                if (placeholderFile.IsNotNullOrEmpty())
                {
                    try
                    {
                        var recordsToWrite = this.GetData(type, id);
                        var earliestDataTime = recordsToWrite.Min(rec => (rec as Interfaces.IRecordTime).GetRecordTime());
                        var dataTimeRange = new Range<DateTime>(earliestDataTime, recordsToWrite.Max(rec => (rec as Interfaces.IRecordTime).GetRecordTime(true)));

                        retVal = this.dataWriter
                                      .AppendData(placeholderFile,
                                                  type,
                                                  recordsToWrite,
                                                  dataTimeRange,
                                                  dataDescription);
                        // Only a fast-trend end time changes the reported data range;
                        // SetCurrentEndTime ignores the other types.
                        this.SetCurrentEndTime(type, dataTimeRange.End);
                        this.CheckOverwriting();
                    }
                    catch (Exception ex)
                    {
                        this.OnError(ex, "Failed to append data");
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Sends fast-trend end times to SetTimeRanges, so the data-range diagnostic ends at the
        /// newest written data rather than at the end of the last file interval.
        /// </summary>
        private void SetCurrentEndTime(global::Normevex.Core.DataTranslator.CrashFileTypes type, DateTime endTime)
        {
            switch (type)
            {
                case CrashFileTypes.FastTrend:
                    this.SetTimeRanges(endTime);
                    break;
            }
        }

        /// <summary>
        /// Uses the time service when it has a time, and the machine's UTC clock otherwise.
        /// </summary>
        private DateTime GetDataTime()
        {
            var retVal = DateTime.UtcNow;
            if (this.dataTimeService.IsNotNull() && this.dataTimeService.HasTime())
            {
                retVal = this.dataTimeService.GetTime();
            }

            return retVal;
        }

        /// <summary>
        /// Created on first access from the rack service, its events, the helper and the transient
        /// detector. IsActive is copied from UseExceptionDeviation only at that moment, so later
        /// changes to the property do not reach a service that already exists.
        /// </summary>
        public IExceptionDeviationService ExceptionDeviationService
        {
            get
            {
                if (this.exceptionDeviationService.IsNull())
                {
                    this.exceptionDeviationService = new ExceptionDeviationService(this.setpointRackService, this.setpointRackEvents, this.exceptionDeviationHelper, this.transientDetector, "FileCollector") { IsActive = this.UseExceptionDeviation };
                }

                return this.exceptionDeviationService;
            }
        }

        /// <summary>
        /// Fetches the rack configuration and derives from it the valid ids, rack map, deviation
        /// setup, minimum space, data-link status id and license and enable flags. Empty
        /// configuration or an exception leaves the collector unlicensed and disabled, which blocks
        /// fetching and writing. On an exception the data-link parent is reset to Guid.Empty.
        /// </summary>
        protected IList<Record> GetConfiguration()
        {
            IList<Record> retval = new List<Record>();

            try
            {
                retval = this.setpointRackService.GetConfig();

                if (retval.Any())
                {
                    // The valid-id list is rebuilt rather than merged, so ids removed from
                    // configuration are no longer accepted.
                    this.validMeasurementsAndWaveforms.Clear();
                    this.validMeasurementsAndWaveforms.Append(retval.Where(rec => rec is Measurement || rec is Waveform)
                                                                    .ToList()
                                                                    .ConvertAll(rec => rec.Id));
                    this.rackMap.Initialize(retval);
                    this.ExceptionDeviationService.Initialize(retval, true);
                    this.minimumSpaceNeededMB = this.GetMinimumSpaceNeeded(retval);

                    this.SetDataLinkParentId(this.GetLinkStatusId(retval));

                    this.isLicensed = this.GetIsLicensed(retval);
                    this.isEnabled = this.GetIsEnabled(retval);
                }
                else
                {
                    this.isLicensed = false;
                    this.isEnabled = false;
                }
            }
            catch (Exception ex)
            {
                this.isLicensed = false;
                this.isEnabled = false;
                this.SetDataLinkParentId(Guid.Empty);
                this.OnError(ex, "Failed to GetConfiguration");
            }

            return retval;
        }

        /// <summary>
        /// The enable flag comes from the SystemRecord tied to the SAM module in UI slot 2:
        /// IsSDEnabled for SD, IsHDEnabled for HD, and always true for XC. A missing module or
        /// system record, or any other drive type, gives false. Type comparison here is
        /// case-sensitive.
        /// </summary>
        private bool GetIsEnabled(IList<Record> configRecords)
        {
            var retVal = false;

            var modules = configRecords
                .Where(cr => cr is Module)
                .ToList()
                .ConvertAll(r => r as Module);

            var systems = configRecords
                .Where(cr => cr is SystemRecord)
                .ToList()
                .ConvertAll(r => r as SystemRecord);
            if (modules.IsNotNull())
            {
                var samModule = modules.FirstOrDefault(m => m.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && m.SlotNumberUI == 2);
                if (samModule.IsNotNull())
                {
                    var system = systems.FirstOrDefault(s => s.ModuleId == samModule.Id);
                    if (system.IsNotNull())
                    {
                        if (this.driveFolder.Type == FileCollectorSD)
                        {
                            retVal = system.IsSDEnabled;
                        }
                        else if (this.driveFolder.Type == FileCollectorHD)
                        {
                            retVal = system.IsHDEnabled;
                        }
                        else if (this.driveFolder.Type == FileCollectorXC)
                        {
                            retVal = true;
                        }
                    }
                }
            }

            Log.AtInfo(this.DisplayName, "Collector is enabled: " + retVal);

            return retVal;
        }

        /// <summary>
        /// Finds the simulated system-status channel, then its measurement at the index for this
        /// drive type: 4 for SD, 5 for HD, 3 for XC, -1 otherwise. Returns that measurement's id,
        /// or Guid.Empty when the channel or measurement is not found.
        /// </summary>
        private Guid GetLinkStatusId(IList<Record> configRecords)
        {
            var retVal = Guid.Empty;

            var statusChannel = configRecords.FirstOrDefault(ch => 
            {
                var cch = ch as Channel;
                bool isStatusChannel = cch.IsNotNull() && cch.TypeId == Channel.SimulatedDataChannelType && cch.Name.Contains(Channel.SystemStatusChannelNameId);
                return isStatusChannel;
            });
            if (statusChannel.IsNotNull())
            {
                int index = -1;
                
                if (this.driveFolder.Type == FileCollectorSD)
                {
                    index = 4;
                }
                else if (this.driveFolder.Type == FileCollectorHD)
                {
                    index = 5;
                }
                else if (this.driveFolder.Type == FileCollectorXC)
                {
                    index = 3;
                }

                var measurement = configRecords.FirstOrDefault(rec => rec is Measurement && (rec as Measurement).ParentId == statusChannel.Id && (rec as Measurement).Index == index) as Measurement;
                if(measurement.IsNotNull())
                {
                    retVal = measurement.Id;
                    Log.AtInfo(this.DisplayName, "Setting DataLink Status for index: " + index + " Id: " + retVal);
                }
            }

            return retVal;
        }

        /// <summary>
        /// The license comes from ModuleInformation number 1: CmsSDLicense for SD, CmsHDLicense for
        /// HD, and always true for XC. Without that record, or for another type, the result is
        /// false; nothing is logged when the record is missing.
        /// </summary>
        private bool GetIsLicensed(IList<Record> configRecords)
        {
            var retVal = false;

            var moduleInfo = configRecords
                .FirstOrDefault(rec => rec is ModuleInformation && (rec as ModuleInformation).Number == 1) as ModuleInformation;

            if (moduleInfo.IsNotNull())
            {
                if (this.driveFolder.Type == FileCollectorSD)
                {
                    retVal = moduleInfo.CmsSDLicense;
                }
                else if (this.driveFolder.Type == FileCollectorHD)
                {
                    retVal = moduleInfo.CmsHDLicense;
                }
                else if (this.driveFolder.Type == FileCollectorXC)
                {
                    retVal = true;
                }

                Log.AtInfo(this.DisplayName, "Collector is licensed: " + retVal);
            }

            return retVal;
        }

        /// <summary>
        /// Empties the inner lists, then each id map, then the outer map, so GetBufferedIds and
        /// GetSampleTime find nothing until new data is added.
        /// </summary>
        protected void ClearBufferData()
        {
            foreach (IDictionary<Guid, IList<Record>> map in this.dataBufferMap.Values)
            {
                foreach(IList<Record> list in map.Values)
                {
                    list.Clear();
                }
                map.Clear();
            }

            this.dataBufferMap.Clear();
        }

        /// <summary>
        /// Fetches every snapshot from lastSnapshotTimestamp on, under the lock, and buffers each
        /// one. The timestamp moves to the largest SnapshotTime seen, so the next call starts where
        /// this one ended; with snapshots at 10:00:01 and 10:00:05, the next request begins at
        /// 10:00:05. Errors go to OnError.
        /// </summary>
        protected void GetAndBufferData()
        {
            Log.It(this.DisplayName + "::Data Collection", () => 
            {
                try
                {
                    Client.Diagnostics.Set("File Last Collection Time " + this.driveFolder.Type, this.GetDataTime());

                    var requestStartTime = DateTime.Now;
                    IList<SnapshotRecord> allNewSnapshots = null;

                    lock (this._lock)
                    {
                        allNewSnapshots = this.setpointRackService.GetBufferedData(this.lastSnapshotTimestamp, DateTime.MaxValue);

                        if (allNewSnapshots.Count > 0)
                        {
                            Log.AtInfo(this.DisplayName, "Requesting data from " + lastSnapshotTimestamp + " to " + DateTime.MaxValue + " Count: " + allNewSnapshots.Count);
                            Log.AtInfo(this.DisplayName, "Snapshot Ids: " + allNewSnapshots.First().SequenceId + " to " + allNewSnapshots.Last().SequenceId);
                            Log.AtInfo(this.DisplayName, "Snapshot Times: " + allNewSnapshots.First().SnapshotTime + " to " + allNewSnapshots.Last().SnapshotTime);
                        }

                        foreach (SnapshotRecord snapshot in allNewSnapshots)
                        {
                            // Kept as a running maximum rather than the last item's time, so
                            // snapshots out of order cannot move it backwards.
                            if (snapshot.SnapshotTime > lastSnapshotTimestamp)
                            {
                                lastSnapshotTimestamp = snapshot.SnapshotTime;
                            }
                            this.BufferSnapshot(snapshot.SnapshotRecords);
                        }

                        Log.AtInfo(this.DisplayName, "Setting next request time to " + lastSnapshotTimestamp);
                    }

                    Client.Diagnostics.Set(CMSSDServiceRackCollectionTime + " " + this.driveFolder.Type, (DateTime.Now - requestStartTime).TotalSeconds);
                }
                catch (Exception ex)
                {
                    OnError(ex, "Failed to get and buffer data");
                }
            }, 0);
        }

        /// <summary>
        /// True when any WaveformData carries the TurboWaveformData status flag. Finding one also
        /// marks the collector busy and Processing straight away, before the flush completes.
        /// </summary>
        private bool ContainsBoostData(IList<Record> data)
        {
            bool retVal = false;

            var waveforms = data.Where(rec => rec is WaveformData).ToList().ConvertAll(rec => rec as WaveformData);

            retVal = waveforms.Any(wf => wf.Status.HasFlag(DataStatus.TurboWaveformData));

            if (retVal)
            {
                Log.AtInfo(this.DisplayName, "Data range contains boost data: " + this.GetDataTime());

                this.isBusy = true;
                this.UpdateSdCardState(RackConfigurationState.Processing);
            }

            return retVal;
        }

        /// <summary>
        /// Sorts one snapshot's records into the buffer after exception-deviation processing. Fast
        /// trends with a valid id are kept as they are. Waveforms with a valid id produce a
        /// waveform record and a one-point fast trend, both under the mapped waveform id. Events
        /// are converted and kept only when their sequence number rises. Anything else is dropped.
        /// </summary>
        public void BufferSnapshot(IList<Record> data)
        {
            // Once set, the turbo flag stays set until WriteRackData clears it, and the
            // short-circuit OR skips ContainsBoostData in the meantime.
            this.bufferContainsTurboData = this.bufferContainsTurboData || this.ContainsBoostData(data);

            var deviatedData = this.ExceptionDeviationService.ProcessAllData(data);

            foreach (var dataRecord in deviatedData)
            {
                if (dataRecord is IFastTrend && this.validMeasurementsAndWaveforms.Contains(dataRecord.Id))
                {
                    this.AddRecord(dataRecord, CrashFileTypes.FastTrend);
                }
                else if (dataRecord is WaveformData && this.validMeasurementsAndWaveforms.Contains(dataRecord.Id))
                {
                    var waveformId = Guid.Empty;
                    // Falls back to the measurement's own id when the rack map has no waveform id
                    // for it, so the data is still buffered.
                    if (!this.rackMap.TryGetWaveformId(dataRecord.Id, out waveformId))
                    {
                        Log.AtWarning("Did not find waveform id to use: " + dataRecord.Id + " map count: " + this.rackMap.MeasurementToWaveformIdList().Count);
                        waveformId = dataRecord.Id;
                    }

                    // Interestingness is stored positive for synchronous waveforms and negative
                    // for asynchronous ones, so 0.8 becomes 0.8 or -0.8. Only the first timestamp
                    // and the status go with it.
                    var syncChanValue = (dataRecord as WaveformData).IsSynchronous ? 1 : -1;

                    var newData = new FastTrendData()
                    {
                        Id = waveformId,
                        TimestampList = new List<long> { (dataRecord as WaveformData).TimeStamps[0] },
                        StatusList = new List<uint> { (dataRecord as WaveformData).Status },
                        DataList = new List<float> { (dataRecord as WaveformData).InterestingNess * syncChanValue },
                    };

                    var waveform = dataRecord.Clone<WaveformData>();
                    waveform.Id = waveformId;
                    this.AddRecord(newData, CrashFileTypes.WaveformFastTrend);
                    this.AddRecord(waveform, CrashFileTypes.Waveform);
                }
                else if (dataRecord is EventView)
                {
                    var cmsEvent = (dataRecord as EventView).ConvertToCmsSsdFormat();
                    var isValidSequence = true;

                    // Only strictly greater numbers pass: with a last sequence of 10, event 11 is
                    // kept and becomes the new last, while a second 11 or a 9 is dropped. Numbers
                    // are tracked per event type, so one type never blocks another.
                    if (cmsEvent.SequenceNumber > this.lastKnownEventSequenceNumber[cmsEvent.EventType])
                    {
                        this.lastKnownEventSequenceNumber[cmsEvent.EventType] = cmsEvent.SequenceNumber;
                    }
                    else
                    {
                        Log.AtDebug("Not recording event: " + cmsEvent.EventType + " Sequence Number: " + cmsEvent.SequenceNumber + " Time: " + cmsEvent.TimeStamp + " Last sequence: " + this.lastKnownEventSequenceNumber[cmsEvent.EventType]);
                        isValidSequence = false;
                    }

                    if (isValidSequence)
                    {
                        this.AddRecord(cmsEvent, CrashFileTypes.Event);
                    }
                }
            }
        }

        /// <summary>
        /// Two-level insert that creates the type map and the id list the first time each is
        /// needed, then appends the record so lists stay in arrival order.
        /// </summary>
        private void AddRecord(Record rec, CrashFileTypes fileType)
        {
            IDictionary<Guid, IList<Record>> byIdMap = null;
            IList<Record> collection = null;

            if (!this.dataBufferMap.TryGetValue(fileType, out byIdMap))
            {
                byIdMap = new Dictionary<Guid, IList<Record>>();
                this.dataBufferMap[fileType] = byIdMap;
            }

            if (!byIdMap.TryGetValue(rec.Id, out collection))
            {
                collection = new List<Record>();
                byIdMap[rec.Id] = collection;
            }

            collection.Add(rec);
        }

        /// <summary>
        /// On SD removal, the capacity, days remaining, data range, total size and free space
        /// diagnostics are reset to zero with NoData status, the inserted and locked flags are
        /// cleared, and the collector is stopped. Any failure goes to OnError.
        /// </summary>
        protected void driveDetector_ReadyDriveRemoved(object sender, DriveInfo readyDrive)
        {
            try
            {
                Client.Diagnostics.Set(DiagnosticsDataType.DiskCapacitySD.Name(), 0f.ToData(DataStatus.NoData));
                Client.Diagnostics.Set(DiagnosticsDataType.DaysRemainingSD.Name(), 0f.ToData(DataStatus.NoData));
                Client.Diagnostics.Set(DiagnosticsDataType.DataRangeSD.Name(), 0f.ToData(DataStatus.NoData));
                Client.Diagnostics.Set(DiagnosticsDataType.SDDiskTotalSize.Name(), 0f.ToData(DataStatus.NoData));
                Client.Diagnostics.Set(DiagnosticsDataType.FreeSpaceInMBSD.Name(), 0f.ToData(DataStatus.NoData));

                this.diskInserted = false;
                this.isCardLocked = false;
                this.Stop();
            }
            catch (Exception ex)
            {
                OnError(ex, "Failed to remove drive");
            }
        }

        /// <summary>
        /// Returns the collector to Created with its flags cleared. lastCollectionTime is put one
        /// minute less than a full period in the past: with the five-minute default it becomes now
        /// minus four minutes, so the first flush comes a little over a minute later. The state
        /// change is forced because isLicensed and isEnabled have just been cleared.
        /// </summary>
        private void ResetStatus()
        {
            this.lastCollectionTime = DateTime.Now.AddMinutes(-1 * (this.processCollectionTimespan.TotalMinutes - 1));
            this.hasErrored = false;
            this.bufferContainsTurboData = false;
            this.IsOverwriting = false;
            this.isBusy = false;
            this.isEnabled = false;
            this.isLicensed = false;
            this.diskInserted |= this.driveFolder.ReadyDrive.IsNotNull() && this.driveFolder.ReadyDrive.IsReady;
            this.UpdateSdCardState(RackConfigurationState.Created, true);
        }

        /// <summary>
        /// For HD and XC a missing folder throws instead of returning false, and callers catch it
        /// or pass it to OnError. SD only needs the drive itself. Readiness means ReadyDrive is
        /// non-null and IsReady is true.
        /// </summary>
        private bool CheckIsDriveReady(IDriveFolder drive)
        {
            if (drive.Type == FileCollectorHD || drive.Type == FileCollectorXC)
            {
                if (!Directory.Exists(drive.FolderPath))
                {
                    throw new Exception("Directory does not exist: " + drive.FolderPath);
                }
            }

            return drive.ReadyDrive.IsNotNull() && drive.ReadyDrive.IsReady;
        }

        /// <summary>
        /// On SD insertion, records whether the drive is ready and whether a test file can be
        /// written, publishes the capacity in base-ten megabytes, then starts the collector, which
        /// resets it so configuration can run again. A failure raises a user notification and goes
        /// to OnError.
        /// </summary>
        protected void driveDetector_ReadyDriveInserted(object sender, DriveInfo readyDrive)
        {
            try
            {
                Log.AtInfo(this.DisplayName, "Disk Inserted!");

                this.diskInserted = this.CheckIsDriveReady(this.driveFolder);
                this.isCardLocked = this.IsWriteProtected(this.driveFolder);

                if (readyDrive.IsNull())
                {
                    this.OnError(new Exception("No disk available"), "Drive information is not available");
                }
                else
                {
                    Client.Diagnostics.Set(DiagnosticsDataType.DiskCapacitySD.Name(), Unit.ToBaseTenMB(readyDrive.TotalSize).ToData(DataStatus.Valid));
                }

                this.Start();
            }
            catch (Exception ex)
            {
                Notifier.Notify += "CMSSD::Failed to handle drive inserted: " + this.driveFolder.Type;
                Notifier.ShowNotification = true;

                this.OnError(ex, "Failed to handle drive inserted");
            }
        }

        /// <summary>
        /// For each event type, reads every record in the writer's current event file and takes the
        /// last record of the last group. If that record is an EventView, its sequence number
        /// becomes the last known one, so events already stored are not appended again after a
        /// restart. Failures go to OnError and leave the numbers as they were.
        /// </summary>
        private void SetLastKnownEventSequence()
        {
            // Ignore duplicate events for a particular event type
            try
            {
                foreach (var type in CMSHistoricalDatabaseWriter.CMSEventTypes)
                {
                    var fileName = this.dataWriter.GetCurrentFileName(CrashFileTypes.Event, type.ToString());
                    if (fileName.IsNotNullOrEmpty())
                    {
                        var events = CMSDatabaseReaderWriter.GetFileRecords(fileName,
                                                                            new List<Guid>(),
                                                                            DateTime.MinValue,
                                                                            DateTime.MaxValue)
                                                            .LastOrDefault();
                        if (events.IsNotNull() && events.Any())
                        {
                            var lastEvent = events.LastOrDefault() as EventView;

                            if (lastEvent.IsNotNull())
                            {
                                Log.AtWarning("Setting last sequence number: " + lastEvent.SequenceNumber);
                                this.lastKnownEventSequenceNumber[type] = lastEvent.SequenceNumber;
                            }
                        }
                    }
                }

                foreach (var type in CMSHistoricalDatabaseWriter.CMSEventTypes)
                {
                    Log.AtInfo(this.DisplayName, "Last known sequence number " + type + ": " + this.lastKnownEventSequenceNumber[type]);
                }
            }
            catch (Exception ex)
            {
                this.OnError(ex, "Failed to set last known sequence number.");
            }

            return;
        }

        /// <summary>
        /// Tests whether the card is writable by creating the folder if needed and an empty
        /// CMSSD.DiskReady file. Any exception counts as write-protected and is reported to
        /// OnError; an empty folder path counts as writable.
        /// </summary>
        private bool IsWriteProtected(IDriveFolder drive)
        {
            var retVal = false;

            try
            {
                if (drive.FolderPath.IsNotNullOrEmpty())
                {
                    if (!Directory.Exists(drive.FolderPath))
                    {
                        Directory.CreateDirectory(drive.FolderPath);
                    }

                    var fileName = Path.Combine(drive.FolderPath, "CMSSD.DiskReady");

                    System.IO.File.Create(fileName).Dispose();
                }
            }
            catch (Exception ex)
            {
                retVal = true;
                this.OnError(ex, "Failed to create test file");
            }

            return retVal;
        }

        /// <summary>
        /// Space for one file of each kind: one fast-trend file, one event file, and one waveform
        /// file and one waveform fast-trend file per configured waveform. Example: sizes of 2, 1,
        /// 0.5 and 0.5 MB with three waveforms give 2 + 3 + 1.5 + 0.5 = 7 MB. Bytes are converted
        /// with the binary megabyte.
        /// </summary>
        private float GetMinimumSpaceNeeded(IList<Record> configRecords)
        {
            var minSpaceNeeded = 0f;

            var minBytesNeeded = 0L;
            var numWaveforms = configRecords.Count(rec => rec is Waveform);
            minBytesNeeded += this.dataWriter.GetFileSize(CrashFileTypes.FastTrend);
            minBytesNeeded += this.dataWriter.GetFileSize(CrashFileTypes.Waveform) * numWaveforms;
            minBytesNeeded += this.dataWriter.GetFileSize(CrashFileTypes.WaveformFastTrend) * numWaveforms;
            minBytesNeeded += this.dataWriter.GetFileSize(CrashFileTypes.Event); // events path

            minSpaceNeeded = minBytesNeeded / (float)BytesInMegaBytes;

            return minSpaceNeeded;
        }

        /// <summary>
        /// Reports free space and may start deleting the oldest data. Percent and MB are computed
        /// only for a drive with a non-zero total size, so a zero-size drive reports 0 for both and
        /// skips deletion. For example, 400 MB free on an 8192 MB drive gives about 4.9 percent.
        /// </summary>
        private void CheckDiskSize(IDriveFolder drive)
        {
            try
            {
                float percentFreeSpace = 0;
                float spaceFreeInMB = 0;

                if (this.CheckIsDriveReady(drive))
                {
                    DriveInfo readyDrive = this.GetDriveInformation(drive);

                    if (readyDrive.TotalSize > 0)
                    {
                        percentFreeSpace = 100f * readyDrive.AvailableFreeSpace / readyDrive.TotalSize;
                        spaceFreeInMB = readyDrive.AvailableFreeSpace / (float)BytesInMegaBytes;
                        Log.AtDebug(this.DisplayName, "Free Space % Available: " + percentFreeSpace + ",  MB Available: " + spaceFreeInMB + " Folder: : " + this.driveFolder.FolderPath);

                        if (this.NeedToDeleteFilesFromDisk(readyDrive, false))
                        {
                            // Overwriting is set before deletion so that GetState shows it;
                            // CheckOverwriting later takes the detector's value again when the two
                            // differ.
                            this.IsOverwriting = true;

                            Log.It(LogAt.Debug, this.DisplayName + "::Deleting oldest folder", () => this.DeleteOldestFoldersOnDisk(readyDrive));
                        }
                    }

                    this.ComputeRolloverUsage(readyDrive);
                }

                Client.Diagnostics.Set(CMSSDAvailableFreeSpaceInMB + " " + this.driveFolder.Type, spaceFreeInMB);
                Client.Diagnostics.Set(CMSSDAvailableFreeSpacePercent + " " + this.driveFolder.Type, percentFreeSpace);
            }
            catch (Exception ex)
            {
                this.OnError(ex, "Failed to check disk size");
            }
        }

        /// <summary>
        /// Publishes the free space above the rollover reserve. Example: 300 MB free, 1000 MB total
        /// and a 100 MB reserve give 100 * 200 / 1000 = 20 percent, reported as 200 MB. Free space
        /// under the reserve reports 0. Only HD and SD publish the result; XC computes it but
        /// reports nothing.
        /// </summary>
        private void ComputeRolloverUsage(DriveInfo drive)
        {
            var minimumUsableDiskSize = this.MinimumRequiredSpaceInMBBeforeRollover * BytesInMegaBytes;
            var percentUsageBeforeRollover = 0f;

            if (minimumUsableDiskSize <= drive.AvailableFreeSpace)
            {
                percentUsageBeforeRollover = 100f * (drive.AvailableFreeSpace - minimumUsableDiskSize) / drive.TotalSize;
            }
            var totalSizeInMb = drive.TotalSize / (float)BytesInMegaBytes;
            var freeDiskSpaceInMB = percentUsageBeforeRollover / 100f * totalSizeInMb; //This normalizes disk usage based on the required free space before roll over.

            switch (driveFolder.Type)
            {
                case FileCollectorHD:
                    Client.Diagnostics.Set(DiagnosticsDataType.FreeSpaceInMBHD.Name(), freeDiskSpaceInMB.ToData(DataStatus.Valid));
                    Client.Diagnostics.Set(DiagnosticsDataType.HDDiskTotalSize.Name(), totalSizeInMb.ToData(DataStatus.Valid));
                    break;
                case FileCollectorSD:
                    Client.Diagnostics.Set(DiagnosticsDataType.FreeSpaceInMBSD.Name(), freeDiskSpaceInMB.ToData(DataStatus.Valid));
                    Client.Diagnostics.Set(DiagnosticsDataType.SDDiskTotalSize.Name(), totalSizeInMb.ToData(DataStatus.Valid));
                    break;
            }
        }

        /// <summary>
        /// True when free space falls under the active threshold or under the space one flush
        /// needs. With the MB rule, 80 MB free against the 100 MB default triggers deletion; with
        /// the percent rule, 400 MB free on a 10000 MB drive is 4 percent, under the default 5.
        /// reportWhenOK false logs only the trigger, and true logs only the OK case, which is the
        /// mode used by the deletion loop.
        /// </summary>
        private bool NeedToDeleteFilesFromDisk(DriveInfo diskInfo, bool reportWhenOK)
        {
            var retVal = false;

            var currentDiskFreeSpacePercent = (100.0 * diskInfo.AvailableFreeSpace / diskInfo.TotalSize);
            var currentDiskFreeSpaceMB = (diskInfo.AvailableFreeSpace / (double)BytesInMegaBytes); // Convert bytes to MB

            if ((this.UseAvailableFreeSpaceMBThreshold && currentDiskFreeSpaceMB < this.AvailableFreeSpaceMBThreshold) ||
                (!this.UseAvailableFreeSpaceMBThreshold && currentDiskFreeSpacePercent < this.AvailableFreeSpacePercentThreshold) ||
                (currentDiskFreeSpaceMB < this.minimumSpaceNeededMB))
            {
                if (!reportWhenOK)
                {
                    var line = "Free Disk space has dropped below threshold.  Deleting oldest file... " +
                        "Triggering on Available Free space: " + this.UseAvailableFreeSpaceMBThreshold +
                        " Available Free Space %: " + currentDiskFreeSpacePercent +
                        " Threshold %: " + this.AvailableFreeSpacePercentThreshold +
                        " Available Free Space MB: " + currentDiskFreeSpaceMB +
                        " Threshold MB: " + this.AvailableFreeSpaceMBThreshold +
                        " Minimum Space Needed MB: " + this.minimumSpaceNeededMB +
                        " Folder: " + this.driveFolder.Type;

                    Log.AtInfo(this.DisplayName, line);
                }

                retVal = true;
            }
            else if (reportWhenOK)
            {
                var line = "Free Disk space is OK... " +
                    "Available Free Space %: " + currentDiskFreeSpacePercent +
                    " Threshold %: " + this.AvailableFreeSpacePercentThreshold +
                    " Available Free Space MB: " + currentDiskFreeSpaceMB +
                    " Threshold MB: " + this.AvailableFreeSpaceMBThreshold +
                    " Minimum Space Needed MB: " + this.minimumSpaceNeededMB +
                    " Folder: " + this.driveFolder.Type;
                Log.AtInfo(this.DisplayName, line);

            }

            return retVal;
        }

        /// <summary>
        /// Asks the writer to delete its oldest data, passing NeedToDeleteFilesFromDisk as the test
        /// for whether more space is needed, and repeats while a call reports a deletion. Holds
        /// _lock so no write runs at the same time.
        /// </summary>
        private void DeleteOldestFoldersOnDisk(DriveInfo diskInfo)
        {
            try
            {
                lock (_lock)
                {
                    bool sucessfulDelete = false;
                    do
                    {
                        sucessfulDelete = this.dataWriter.DeleteOldestData(() => this.NeedToDeleteFilesFromDisk(diskInfo, true));
                    }
                    while (sucessfulDelete);
                }
            }
            catch (Exception ex)
            {
                OnError(ex, "Failed to delete oldest folders on disk");
            }
        }

        /// <summary>
        /// Two separate gates. The LED bitmask is sent only for SD with a card-state service, when
        /// forced or when licensed and enabled. The collector state changes only when forced or
        /// when a disk is in and the collector is licensed and enabled; otherwise the requested
        /// state is dropped without notice.
        /// </summary>
        private void UpdateSdCardState(RackConfigurationState state, bool force = false)
        {
            if (force || (this.isLicensed && this.isEnabled))
            {
                // Supports LED
                if (this.sdCardState.IsNotNull() && SupportsLEDUpdate(this.driveFolder.Type))
                {
                    uint currentState = this.GetState();
                    if (currentState != this.lastSdState)
                    {
                        Log.AtInfo(this.DisplayName, "File Collector Status changed from " + this.lastSdState + " to " + state.Name());
                    }

                    this.lastSdState = currentState;
                    this.sdCardState.UpdateSDCardState(this.sdCardStateId, currentState);
                }
            }

            if (force || (this.diskInserted && this.isLicensed && this.isEnabled))
            {
                SetState(state, this.IsOverwriting);
            }
        }

        /// <summary>
        /// Builds the LED bitmask from the present, failed, busy, overwriting and locked flags. A
        /// present disk that is not ready latches the failed bit; hasErrored is cleared only by
        /// ResetStatus and ConfigureFile.
        /// </summary>
        private uint GetState()
        {
            uint retVal = 0x00U;

            retVal = this.diskInserted ? retVal.SetFlag(DataStatusTwo.SDCardPresent) : retVal;
            this.hasErrored = this.hasErrored || (this.diskInserted && !this.CheckIsDriveReady(this.driveFolder));

            retVal = this.hasErrored ? retVal.SetFlag(DataStatusTwo.SDCardFailed) : retVal;
            retVal = this.isBusy ? retVal.SetFlag(DataStatusTwo.SDCardBusy) : retVal;
            retVal = this.IsOverwriting ? retVal.SetFlag(DataStatusTwo.SDCardOverwriting) : retVal;
            retVal = this.isCardLocked ? retVal.SetFlag(DataStatusTwo.SDCardLocked) : retVal;

            return retVal;
        }

        /// <summary>
        /// Logs the error, latches hasErrored, refreshes diskInserted and moves to InError with the
        /// message. The readiness check is wrapped because it throws for HD and XC when the folder
        /// is missing, and any later failure is only logged, so OnError itself does not throw.
        /// </summary>
        private void OnError(Exception ex, string message)
        {
            try
            {
                ex.Log(this.DisplayName, message);
                this.hasErrored = true;
                
                try
                {
                    this.diskInserted = this.CheckIsDriveReady(this.driveFolder);
                }
                catch (Exception)
                {
                    //Eat exception
                }
                
                this.SetState(RackConfigurationState.InError, this.IsOverwriting, message);
            }
            catch (Exception innerEx)
            {
                innerEx.Log(this.DisplayName, "Failed to create OnError event");
            }
        }

        /// <summary>
        /// Returns a copy of the ids buffered for one type, or an empty list. The copy lets callers
        /// write files while iterating without holding the map's key collection.
        /// </summary>
        protected IList<Guid> GetBufferedIds(CrashFileTypes fileType)
        {
            IList<Guid> ids = new List<Guid>();

            try
            {
                IDictionary<Guid, IList<Record>> byIdMap = null;
                if (this.dataBufferMap.TryGetValue(fileType, out byIdMap))
                {
                    ids = byIdMap.Keys.ToList();
                }
            }
            catch (Exception ex)
            {
                this.OnError(ex, "Failed to get ids");
            }

            return ids;
        }

        /// <summary>
        /// Scans one id, or every id for Guid.Empty, using each list's first record for the
        /// earliest time and its last record for the latest. Returns DateTime.MaxValue for earliest
        /// or DateTime.MinValue for latest when nothing matches, and callers test for those values.
        /// ToList copies the pairs before the loop.
        /// </summary>
        public DateTime GetSampleTime(CrashFileTypes fileType, Guid sampleId, bool isEarliest)
        {
            var sampleTime = isEarliest ? DateTime.MaxValue : DateTime.MinValue;
            lock (_lock)
            {
                IDictionary<Guid, IList<Record>> byIdMap = null;
                if (this.dataBufferMap.TryGetValue(fileType, out byIdMap))
                {
                    foreach (var pair in byIdMap.ToList())
                    {
                        if (sampleId == pair.Key || sampleId == Guid.Empty)
                        {
                            if (pair.Value.Count > 0)
                            {
                                var relevantSingleData = isEarliest ? pair.Value.First() : pair.Value.Last();
                                var time = RackBufferHelper.GetTimestamp(relevantSingleData, isEarliest ? DateTime.MaxValue : DateTime.MinValue);
                                if (isEarliest && time < sampleTime)
                                {
                                    sampleTime = time;
                                }
                                else if (!isEarliest && time > sampleTime)
                                {
                                    sampleTime = time;
                                }
                            }
                        }
                    }
                }
            }

            return sampleTime;
        }

        public string GetDatabaseName()
        {
            return this.databaseName;
        }

        /// <summary>
        /// Prefers the database name; before configuration it falls back to the rack record id and
        /// name. The drive type is appended in both cases, as in "DATA_HD: HD".
        /// </summary>
        protected override string GetDisplayName()
        {
            var retVal = this.GetDatabaseName().IsNotNullOrEmpty() ? GetDatabaseName() : this.GetComponentStatus().GetStatus().AdapterRackRecordId + " " + this.GetComponentStatus().GetStatus().Name;

            return retVal + ": " + this.driveFolder.Type;
        }

        /// <summary>
        /// A destination belongs to this collector when it is a CMSFILE database whose server name
        /// equals the drive type.
        /// </summary>
        protected override bool IsSupportedInner(Guid rackId, AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations)
        {
            return destination.DatabaseType == DatabaseType.CMSFILE && this.driveFolder != null && this.driveFolder.Type == destination.ServerName;
        }

        /// <summary>
        /// Applies new settings and returns true when something changed: the XC database name, the
        /// folder path taken from a matching destination's DatabaseName, or the rack configuration.
        /// Name and path comparisons ignore case, so a change in case alone is stored but not
        /// reported.
        /// </summary>
        protected override bool UpdateInner(IList<AdapterDatabase> destinations, RackCollectionConfiguration rackConfig, RackJobConfiguration rackCollectionInfo)
        {
            bool configUpdated = false;
            if (rackConfig.IsNotNull() && 0 == String.Compare(this.driveFolder.Type, FileCollectorXC, true))
            {
                configUpdated |= !(0 == String.Compare(this.databaseName, rackConfig.XCDatabaseName, true));
                this.databaseName = rackConfig.XCDatabaseName;
            }

            if (destinations.IsNotNull())
            {
                foreach (AdapterDatabase destination in destinations)
                {
                    if (this.IsSupportedInner(Guid.Empty, destination, destinations) && destination.ServerName == this.driveFolder.Type)
                    {
                        configUpdated |= !(0 == String.Compare(this.driveFolder.FolderPath, destination.DatabaseName, true));
                        this.driveFolder.FolderPath = destination.DatabaseName;
                    }
                }
            }

            if (rackConfig.IsNotNull())
            {
                configUpdated |= !AdapterService.RackConfigIsSame(this.RackConfiguration, rackConfig);
                this.RackConfiguration = rackConfig;
            }

            return configUpdated;
        }

        /// <summary>
        /// Configuration needs a ready drive; after ConfigureFile, SetTimeRanges publishes the data
        /// range found in the database files.
        /// </summary>
        protected override void ConfigureInner()
        {
            if (this.CheckIsDriveReady(this.driveFolder))
            {
                this.ConfigureFile();
                this.SetTimeRanges();
            }
        }

        /// <summary>
        /// Runs only from states other than Configured, InError, Configuring and Stopped, such as
        /// Created after ResetStatus. It clears the database name, writes the configuration file
        /// and ends with a forced move to Configured. A missing configured folder is reported, and
        /// exceptions go to OnError.
        /// </summary>
        private void ConfigureFile()
        {
            try
            {
                if (this.GetStatus().State == RackConfigurationState.Configured
                    || this.GetStatus().State == RackConfigurationState.InError
                    || this.GetStatus().State == RackConfigurationState.Configuring
                    || this.GetStatus().State == RackConfigurationState.Stopped)
                {
                    return;
                }

                databaseName = string.Empty;
                isBusy = true;
                this.UpdateSdCardState(RackConfigurationState.Configuring);

                Log.AtInfo(this.DisplayName, "Configuring from state: " + this.GetStatus().State);

                this.hasErrored = false;

                if (this.CheckIsDriveReady(this.driveFolder))
                {
                    var timeStamp = this.GetDataTime();
                    this.WriteConfigurationFile(timeStamp);
                }
                else if (this.driveFolder.ReadyDrive.IsNotNull() && !Directory.Exists(this.driveFolder.FolderPath))
                {
                    OnError(null, "Configured folder does not exist: " + this.driveFolder.FolderPath);
                }

                this.isBusy = false;
                // Forced, so that an unlicensed or disabled collector also leaves the Configuring
                // state.
                this.UpdateSdCardState(RackConfigurationState.Configured, true);

                Log.AtInfo(this.DisplayName, "New Configuration: " + this.driveFolder.Type + " Is Licensed: " + this.isLicensed + " Is Enabled: " + this.isEnabled);
            }
            catch (Exception ex)
            {
                this.OnError(ex, "Failed to configure");
            }
            finally
            {
                // Any state other than InError, Configured or Stopped at this point means
                // configuration did not finish, so Start is called to reset and try again.
                var state = this.GetStatus().State;
                if ((state != RackConfigurationState.InError && state != RackConfigurationState.Configured && state != RackConfigurationState.Stopped))
                {
                    Log.AtInfo(this.DisplayName, "NOT Configured: " + state);

                    // This ensures the disk is check first
                    this.Start();
                }
            }
        }

        /// <summary>
        /// Reports the stored data range for HD and SD: from the start of the first file interval
        /// to the end of the last, or to currentEndTime when one is given. It needs a database name
        /// and a reader.
        /// </summary>
        private void SetTimeRanges(DateTime? currentEndTime = null)
        {
            try
            {
                if (this.GetDatabaseName().IsNotNullOrEmpty() && this.dataReader.IsNotNull())
                {
                    var ranges = this.dataReader.GetFileIntervals(Guid.Empty);
                    if (ranges.Count() > 0)
                    {
                        var end = ranges.Last().End;
                        var start = ranges.First().Start;
                        if (currentEndTime.IsNotNull())
                        {
                            end = currentEndTime.Value;
                        }

                        if (this.driveFolder.Type == FileCollectorHD)
                        {
                            SetDataRange(new Range<DateTime>(start, end), DiagnosticsDataType.DataRangeHD);
                        }
                        else if (this.driveFolder.Type == FileCollectorSD)
                        {
                            SetDataRange(new Range<DateTime>(start, end), DiagnosticsDataType.DataRangeSD);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore any exceptions
            }
        }

        /// <summary>
        /// Publishes the range with its start time as the diagnostic timestamp.
        /// </summary>
        private static void SetDataRange(Range<DateTime> range, DiagnosticsDataType indexType)
        {
            Diagnostics.Set(indexType.Name(), range.ToData(DataStatus.Valid), range.Start, false);
        }

        /// <summary>
        /// The larger of the space one flush needs and the MB threshold: 150 MB needed against 100
        /// gives 150, and 60 MB needed gives 100. ComputeRolloverUsage uses it as the reserve
        /// whichever threshold rule is active.
        /// </summary>
        public float MinimumRequiredSpaceInMBBeforeRollover
        {
            get
            {
                var retVal = 0f;

                if (this.minimumSpaceNeededMB > this.AvailableFreeSpaceMBThreshold)
                {
                    retVal = this.minimumSpaceNeededMB;
                }
                else
                {
                    retVal = this.AvailableFreeSpaceMBThreshold;
                }

                return retVal;
            }
        }

        protected override bool CanSetTimeInner()
        {
            return IsSetTimeSupported(this.driveFolder.Type);
        }

        /// <summary>
        /// Same source as GetDataTime: the time service when it has a time, UTC now otherwise.
        /// </summary>
        protected override System.DateTime GetTimeInner()
        {
            var retVal = DateTime.UtcNow;
            if (this.dataTimeService.IsNotNull() && this.dataTimeService.HasTime())
            {
                retVal = this.dataTimeService.GetTime();
            }

            return retVal;
        }

        /// <summary>
        /// The error counts as resolved once the drive is ready and not write-protected; for HD and
        /// XC the readiness check throws when the folder is missing.
        /// </summary>
        protected override bool InnerErrorIsResolved()
        {
            this.diskInserted = this.CheckIsDriveReady(this.driveFolder);

            return this.diskInserted && !this.isCardLocked;
        }

        /// <summary>
        /// Stops first, which flushes buffered data when the collector is Configured, then resets
        /// to Created so configuration runs again.
        /// </summary>
        protected override void StartInner()
        {
            Log.AtInfo(this.DisplayName + ", starting");
            this.StopInner();
            this.ResetStatus();
            Log.AtInfo(this.DisplayName + " After ResetStatus: " + this.GetStatus().State);
        }

        /// <summary>
        /// isStopping keeps the flush from running twice if stopping is re-entered during it, and
        /// skips closing the writer while that flush is in progress. Otherwise the writer is closed
        /// whenever the state is not Stopped.
        /// </summary>
        protected override void StopInner()
        {
            if (this.GetStatus().State == RackConfigurationState.Configured && !this.isStopping)
            {
                this.isStopping = true;

                Log.AtInfo(this.DisplayName, "Flushing data before stopping...");

                this.WriteRackData(MediaBase.CrashFolderDataExtension);
                this.ResetStatus();
                this.isStopping = false;
            }

            if (this.GetStatus().State != RackConfigurationState.Stopped && !this.isStopping)
            {
                Log.AtInfo(this.DisplayName, "Closing Database Writer...");

                this.dataWriter.CloseWriter();
            }
        }

        /// <summary>
        /// Detaches the insert and remove handlers and the card-state subscription, so the drive
        /// folder and card state stop calling into this collector.
        /// </summary>
        protected override void DisposeInner()
        {
            this.ClearBufferData();

            this.driveFolder.ReadyDriveInserted -= this.driveDetector_ReadyDriveInserted;
            this.driveFolder.ReadyDriveRemoved -= this.driveDetector_ReadyDriveRemoved;

            if (this.sdCardState.IsNotNull())
            {
                this.sdCardState.Unsubscribe(this.sdCardStateId);
            }
        }

        /// <summary>
        /// Initialized means not in error and with a ready drive. XC also needs an XC database
        /// name; without one the collector goes to InError with a translated message. Exceptions,
        /// including the missing-folder one, go to OnError and the result is false.
        /// </summary>
        protected override bool GetIsInitialized()
        {
            var retVal = false;
            try
            {
                if (this.GetStatus().State != RackConfigurationState.InError)
                {
                    retVal = this.CheckIsDriveReady(this.driveFolder);

                    if (0 == String.Compare(this.driveFolder.Type, FileCollectorXC, true) && this.RackConfiguration.XCDatabaseName.IsNullOrEmpty())
                    {
                        this.SetState(RackConfigurationState.InError, this.IsOverwriting, "RackErrorStatus_MissingXCDatabaseName".Translate());
                        retVal = false;
                    }
                }
            }
            catch (Exception ex)
            {
                this.OnError(ex, "Failed to initialize file collector");
            }

            return retVal;
        }

        /// <summary>
        /// Compares ignoring case; only SD drives update the card LED.
        /// </summary>
        public static bool SupportsLEDUpdate(string folderType)
        {
            var retVal = 0 == String.Compare(folderType, FileCollectorSD, true);

            return retVal;
        }

        /// <summary>
        /// Compares ignoring case; only XC drives accept setting the time.
        /// </summary>
        public static bool IsSetTimeSupported(string folderType)
        {
            var retVal = 0 == String.Compare(folderType, FileCollectorXC, true);

            return retVal;
        }
    }
}
