/*
 * Collects buffered rack snapshots from the setpoint rack service on a throttled schedule and
 * passes the ones with content to a snapshot writer in batches. ConfigureFile runs only from
 * states other than Configuring, Configured, InError and Stopped. It takes the database name from
 * the system record, picks a real or null writer from DDFileActive, and writes the configuration
 * together with a one-hour location window. Once the rack is Configured and enough time has
 * passed, ProcessDataInner calls WriteRackData. WriteRackData fetches snapshots newer than the
 * last seen timestamp, writes them and clears the buffers. writeLock serialises these passes with
 * configuration and disposal. Stopping flushes once more and clears the enabled and licensed
 * flags, and collection stays off until CheckConfiguration sets them again.
 */
namespace Setpoint.Core.Service.Adapter.DataDiode
{
    using System.Linq;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using Core.Model;
    using Core.Service.Adapter;
    using Normevex.Core.Client;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.DataTranslator;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Domain.Service;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.Core.Modules;
    using Normevex.Core.Service.Adapter;
    using Normevex.Core.Collection;

    /// <summary>
    /// DataDiodeCollector will push data to the modified CMSdb SetpointDataCollection service.
    /// </summary>
    public class DataDiodeCollector : DataCollectorBase
    {
        /// <summary>The write file folder type.</summary>
        public const string FileCollectorDataDiode = "DD";

        /// <summary>The snapshot count threshold.</summary>
        public const int SnapshotCountThreshold = 400;

        /// <summary>The diagnostics name of the flush data time.</summary>
        public const string CmsdbServiceFlushDataTime = "Cmsdb Flush Data Time In Seconds";

        /// <summary>The diagnostics name of the rack collection time.</summary>
        public const string CmsdbServiceRackCollectionTime = "Cmsdb Collection Time In Seconds";

        /// <summary>
        /// dataDiodeFolderWritePeriodMs must be greater than this timespan.
        /// </summary>
        private readonly TimeSpan minimumCollectionTimespan = new TimeSpan(0, 0, 1);

        /// <summary>
        /// dataDiodeFolderWritePeriodMs
        /// </summary>
        private readonly TimeSpan processCollectionTimespan;

        private readonly Normevex.Core.Interfaces.IBufferedDataRetrieval dataReader;

        /// <summary>
        /// Buffered records keyed first by file type and then by measurement Guid. GetSampleTime
        /// reads this map, and ClearBufferData empties it at the end of every write pass and on
        /// disposal.
        /// </summary>
        private readonly IDictionary<CrashFileTypes, IDictionary<Guid, IList<Record>>> dataBufferMap = new Dictionary<CrashFileTypes, IDictionary<Guid, IList<Record>>>();

        /// <summary>
        /// Guards the snapshot list, the buffer map, the writer and the configuration state. C#
        /// locks are re-entrant, so the nested locks taken in GetAndBufferData and
        /// WriteConfiguration on the same thread do not deadlock.
        /// </summary>
        private readonly object writeLock = new object();

        private readonly Normevex.Core.Interfaces.IDataTime myDataTimeService;
        /// <summary>
        /// Rebuilt by CheckConfiguration from the Measurement and Waveform records each time a
        /// non-empty configuration is checked.
        /// </summary>
        private readonly IList<Guid> validMeasurementsAndWaveforms = new List<Guid>();
        /// <summary>
        /// Initialised from the same configuration records in CheckConfiguration.
        /// </summary>
        private readonly RackToCMSMap rackMap = new RackToCMSMap();

        /// <summary>
        /// The RackName of the first system record that has one. It stays empty until
        /// WriteConfigurationFile finds such a record, and it doubles as the writer's initialise
        /// path and as the target of every write.
        /// </summary>
        private string databaseName;

        /// <summary>
        /// Stays null until CheckConfiguration runs with a non-empty configuration. It is then a
        /// DataDiodeBufferedDataWriter when DDFileActive is true, and otherwise a NullWriter.
        /// </summary>
        private Normevex.Core.Interfaces.ISnapshotWriter dataWriter;
        /// <summary>
        /// Start of the throttle interval. It is reset after each write pass and by ResetStatus, so
        /// the wait counts from the end of the previous pass.
        /// </summary>
        private DateTime lastCollectionTime = DateTime.Now;
        /// <summary>
        /// Lower bound of the next snapshot request. It starts at DateTime.MinValue, so the first
        /// request takes everything buffered. ResetStatus leaves it alone, so collection resumes
        /// where it stopped.
        /// </summary>
        private DateTime lastSnapshotTimestamp = DateTime.MinValue;

        /// <summary>
        /// Set by CheckConfiguration when configuration records exist, and cleared by ResetStatus
        /// and on configuration failure.
        /// </summary>
        private volatile bool isLicensed;
        /// <summary>
        /// Read from DDFileActive in CheckConfiguration. While false, WriteRackData skips fetching
        /// and writing but still clears buffers and reports the timestamp.
        /// </summary>
        private volatile bool isEnabled;

        /// <summary>
        /// Keeps StopInner from flushing again while its own flush is still running.
        /// </summary>
        private volatile bool isStopping;

        /// <summary>
        /// Sequence ID of the last snapshot seen by WriteFile. It starts at 0, so a first snapshot
        /// with an ID above 1 is logged as a gap.
        /// </summary>
        private ulong lastWrittenSnapshotId = 0;

        /// <summary>Initializes a new instance of the <see cref="DataDiodeCollector"/> class.</summary>
        /// <param name="rackId">The rack unique ID.</param>
        /// <param name="fileContentHelper">The dataDiode file content helper.</param>
        /// <param name="dataTimeService">The rack dataDiode service.</param>
        /// <param name="setpointRackService">The setpoint rack service.</param>
        /// <param name="setpointRackEvents">The setpoint rack events service.</param>
        /// <param name="stateMachineRateMs">
        /// The state machine processing rate in milliseconds
        /// (state machine processes work).
        /// </param>
        /// <param name="excDevHelper">The exception deviation helper.</param>
        /// <param name="transDet">The transient detection.</param>
        /// <param name="initialState">The initial data collector state.</param>
        /// <param name="name">The name of this data PublishingCollection.</param>
        /// <param name="dataDiodeFolderWritePeriodMs">The dataDiode folder write period in milliseconds.</param>
        public DataDiodeCollector(
            Guid rackId, 
            IFileTimeHelper fileContentHelper,
            IDataTime dataTimeService,
            ISetpointRackRecord setpointRackService,
            ISetpointRackRecordEvents setpointRackEvents,
            int stateMachineRateMs,
            IExceptionDeviationHelper excDevHelper,
            ITransientDetection transDet,
            uint initialState,
            string name,
            int dataDiodeFolderWritePeriodMs)
            : base(rackId, setpointRackService, setpointRackEvents, name, FileCollectorDataDiode, (RackConfigurationState)initialState, StatusDisplayOrder.DD, stateMachineRateMs, excDevHelper, transDet, true)
        {
            // Rejects a missing fileContentHelper. The helper is checked here but not stored.
            PreconditionExtensions.Throws<NullReferenceException>(fileContentHelper.IsNull(), "Failed to provide IFileTimeHelper - content");

            this.myDataTimeService = dataTimeService;

            // Default limits; any of these public properties can be overridden after construction.
            this.MaxNumberOfRackSnapshotsToRetrieveAtATime = 10000;
            this.AvailableFreeSpacePercentThreshold = 5;
            this.AvailableFreeSpaceMbThreshold = 100;
            this.UseAvailableFreeSpaceMbThreshold = true;
            // The write period in milliseconds becomes the second throttle gate. For example, 5000
            // means a pass happens only once more than 5 seconds have passed.
            this.processCollectionTimespan = TimeSpan.FromMilliseconds(dataDiodeFolderWritePeriodMs);

            // The name stays empty until configuration, so GetCrashFolderPlaceholderFile returns
            // empty and WriteConfiguration does nothing before then.
            this.databaseName = string.Empty;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the device is overwriting.
        /// </summary>
        public bool IsOverwriting { get; set; }

        /// <summary>
        /// Folder setting from the device configuration. It is the root given to the buffered
        /// writer and is compared case-insensitively in UpdateInner.
        /// </summary>
        private string FileRootPath
        {
            get { return Convert.ToString(this.DeviceConfiguration["DDWriteFileFolder"]); }
        }

        /// <summary>
        /// Device address from the configuration, normalised by FormatIpAddress and passed to the
        /// buffered writer.
        /// </summary>
        private string RackIp
        {
            get
            {
                return Convert.ToString(this.DeviceConfiguration["DeviceIPAddress"]).FormatIpAddress();
            }
        }

        /// <summary>
        /// Accumulates snapshots with content between writes. WriteFile swaps in a new list only
        /// after it has written them.
        /// </summary>
        private List<SnapshotRecord> SnapshotRecords { get; set; } = new List<SnapshotRecord>();

        /// <summary>Gets or sets a value indicating whether use available free space threshold.</summary>
        public bool UseAvailableFreeSpaceMbThreshold { get; set; }

        /// <summary>Gets or sets the available free space percent threshold.</summary>
        public int AvailableFreeSpacePercentThreshold { get; set; }

        /// <summary>Gets or sets the available free space megabyte threshold.</summary>
        public int AvailableFreeSpaceMbThreshold { get; set; }

        /// <summary>Gets or sets the maximum number of rack snapshots to retrieve at a time.</summary>
        public int MaxNumberOfRackSnapshotsToRetrieveAtATime { get; set; }

        /// <summary>
        /// Process data of this rack.
        /// </summary>
        protected override void ProcessDataInner()
        {
            // Data will only be processed if the rack is configured.
            if (this.GetStatus().State == RackConfigurationState.Configured)
            {
                // Captured before the gate checks, so the elapsed time is measured from when this
                // pass started.
                var processTimestamp = DateTime.Now;

                this.SetpointRackService.GetBufferedDataCount(this.lastCollectionTime);

                var ts = processTimestamp.Subtract(this.lastCollectionTime);

                // The pass must wait more than one second and also more than the configured
                // period, so the larger of the two wins. With a 500 ms period a pass still waits
                // over 1 s; with 5000 ms it waits over 5 s.
                var waitFastEnough = ts > this.minimumCollectionTimespan;

                var waitLongEnough = ts > this.processCollectionTimespan;

                if (waitFastEnough && waitLongEnough)
                {
                    this.WriteRackData();

                    // Taken after the write finishes, so a slow write pushes the next pass back by
                    // its own duration.
                    this.lastCollectionTime = DateTime.Now;
                }
            }
        }

        private void WriteRackData()
        {
            try
            {
                var flushTimer = DateTime.Now;

                // Holds the lock across fetch, write, clear and timestamp report, so configuration
                // and disposal cannot run in the middle of a pass.
                lock (this.writeLock)
                {
                    if (this.isEnabled)
                    {
                        this.GetAndBufferData();
                        // Runs only after GetAndBufferData has appended this pass's snapshots to
                        // SnapshotRecords.
                        Normevex.Core.Log.It("WriteSnapshots", this.WriteFile);
                    }
                    // Clears the buffers whether or not collection is enabled.
                    this.ClearBufferData();
                    // Reports the newest snapshot time reached so far. This runs even when
                    // disabled, in which case the value has not moved.
                    this.ProcessedDataTimestamp(this.lastSnapshotTimestamp);

                    // Records how many seconds the whole pass took under a name suffixed with "
                    // DD".
                    Normevex.Core.Client.Diagnostics.Set(
                            CmsdbServiceFlushDataTime + " DD", (DateTime.Now - flushTimer).TotalSeconds, null, true, Normevex.Core.Client.DiagnosticHelpers.SENDMETHOD.ALL);
                }
            }
            catch (Exception ex)
            {
                // Any failure moves the collector to InError through OnError instead of
                // propagating to the caller.
                this.OnError(ex, "Failed to write rack data");
            }
        }

        /// <summary>
        /// Writes the accumulated snapshots with content as one batch, labelled with their sequence
        /// ID range.
        /// </summary>
        private void WriteFile()
        {
            foreach (var currentSnapshot in this.SnapshotRecords)
            {
                // Unsigned subtraction. With last 41, current 42 gives 1 and is silent, while
                // current 43 gives 2 and is logged. A current ID lower than the last wraps to a
                // large value and is also logged.
                if (currentSnapshot.SequenceId - lastWrittenSnapshotId > 1)
                {
                    Normevex.Core.Log.AtError($"WriteFile Sequence Id Gap {databaseName} Last: {lastWrittenSnapshotId} Current: {currentSnapshot.SequenceId} {currentSnapshot.SnapshotTime}");
                }
                // Advances for every snapshot in the list, before the batch is written.
                lastWrittenSnapshotId = currentSnapshot.SequenceId;
            }

            // Don't save snapshots if there is no data
            var oldBuffers = this.SnapshotRecords
                .Where(s => s.SnapshotRecords.Count > 0)
                .ToList();

            // An empty batch returns early and leaves SnapshotRecords as it was.
            if (!oldBuffers.Any())
            {
                Normevex.Core.Log.AtDebug("Skipping because of no SnapshotRecords available");
                return;
            }

            var writeTimer = Stopwatch.StartNew();

            // The bounds come from list order, which is the order GetAndBufferData appended them
            // in.
            var minSeqId = oldBuffers.First().SequenceId;
            var maxSeqId = oldBuffers.Last().SequenceId;

            var count = 0;
            // Writes to the database-named target, with the ID range as a label such as "[42;
            // 57]".
            this.dataWriter.WriteData(databaseName, oldBuffers, $"[{minSeqId}; {maxSeqId}]");
            // Replaced only once written. If WriteData throws, these snapshots stay and are
            // written on the next pass.
            this.SnapshotRecords = new List<SnapshotRecord>();

            // The count reported here is the local variable, which is not updated after it is set.
            Normevex.Core.Log.AtInfo($"{this.Type}.WriteFile: {count} (sequence IDs: {minSeqId} to {maxSeqId}) took {writeTimer.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// Checks the configuration and, when the collector is licensed and enabled with a system
        /// record present, initialises the writer and writes the configuration.
        /// </summary>
        private void WriteConfigurationFile(DateTime timestamp)
        {
            lock (this.writeLock)
            {
                // Runs first so the flags and the writer reflect the current configuration records
                // before they are tested.
                this.CheckConfiguration(this.MyConfigRecords);

                if (!this.isLicensed || !this.isEnabled || !this.MyConfigRecords.Any())
                {
                    return;
                }

                // Picks the first system record with a non-empty RackName, which becomes the
                // database name.
                var sysRec = this.MyConfigRecords.OfType<SystemRecord>().FirstOrDefault(rec => rec.RackName.IsNotNullOrEmpty());

                if (sysRec == null)
                {
                    Normevex.Core.Log.AtError("DiodeCollector::WriteConfiguration: System record not present.");
                    return;
                }

                this.databaseName = sysRec.RackName;

                // Latest FastTrend time across all measurements. When no FastTrend buffer holds
                // records it returns DateTime.MinValue, and the passed timestamp is used instead.
                var closeTime = this.GetSampleTime(CrashFileTypes.FastTrend, Guid.Empty, false);

                if (closeTime == DateTime.MinValue)
                {
                    closeTime = timestamp;
                }

                // The location window spans the hour before closeTime. For example, close at 10:00
                // gives open at 09:00.
                var openTime = closeTime.Subtract(TimeSpan.FromHours(1));

                var staticConfig = CoreConfigurationHelper.CreateLocations(MyConfigRecords, openTime, closeTime, true);
                // This is the database name just set from the system record.
                var path = this.GetCrashFolderPlaceholderFile();

                if (path.IsNotNullOrEmpty())
                {
                    Normevex.Core.Log.AtInfo("Initializing Database Writer..." + path);

                    // The writer must be initialised with the path before WriteConfiguration uses
                    // it.
                    this.dataWriter.Initialize(path);
                    this.WriteConfiguration(MyConfigRecords.Append(staticConfig));
                }
            }
        }

        /// <summary>
        /// Returns the database name, so it is empty until a system record has supplied a rack
        /// name.
        /// </summary>
        private string GetCrashFolderPlaceholderFile()
        {
            return this.databaseName;
        }

        private void WriteConfiguration(IList<Record> config)
        {
            lock (this.writeLock)
            {
                // Does nothing while the name is still empty.
                var file = this.GetCrashFolderPlaceholderFile();

                if (file.IsNotNullOrEmpty())
                {
                    var timer = Stopwatch.StartNew();

                    // Configuration is stamped with the data time service's time when available,
                    // and otherwise with the current UTC time.
                    var time = this.GetDataTime();

                    this.dataWriter.WriteConfiguration(file, config, time);

                    Normevex.Core.Log.AtInfo($"{this.Type}.WriteConfiguration:{config.Count} took {timer.ElapsedMilliseconds}ms");
                }
            }
        }

        /// <summary>
        /// Prefers the data time service's time. It falls back to DateTime.UtcNow when the service
        /// is null or reports no time.
        /// </summary>
        private DateTime GetDataTime()
        {
            var dataTime = DateTime.UtcNow;

            if (this.myDataTimeService.IsNotNull() && this.myDataTimeService.HasTime())
            {
                dataTime = this.myDataTimeService.GetTime();
            }

            return dataTime;
        }

        /// <summary>
        /// Derives the licensed and enabled flags and the writer from the configuration records. An
        /// empty list disables both flags and keeps the current writer.
        /// </summary>
        private void CheckConfiguration(IList<Record> configRecords)
        {
            try
            {
                if (configRecords.Any())
                {
                    this.validMeasurementsAndWaveforms.Clear();
                    // Only Measurement and Waveform record IDs are added.
                    this.validMeasurementsAndWaveforms.Append(configRecords.Where(rec => rec is Measurement || rec is Waveform).ToList().ConvertAll(rec => rec.Id));
                    this.rackMap.Initialize(configRecords);

                    this.isLicensed = true;

                    // Enablement comes from the DDFileActive device setting. A value that cannot
                    // convert to a boolean throws and lands in the catch block below.
                    this.isEnabled = Convert.ToBoolean(this.DeviceConfiguration["DDFileActive"]);

                    if (this.isEnabled)
                    {
                        // A new writer is created on every check with records, pointed at the
                        // configured folder and rack address.
                        this.dataWriter = new DataDiodeBufferedDataWriter(this.FileRootPath, RackIp);
                    }
                    else
                    {
                        // A NullWriter is used when disabled.
                        this.dataWriter = new NullWriter();
                    } 
                }
                else
                {
                    this.isLicensed = false;
                    this.isEnabled = false;
                }
            }
            catch (Exception ex)
            {
                // On any failure both flags are cleared, the data link parent is reset, and the
                // collector moves to InError.
                this.isLicensed = false;
                this.isEnabled = false;
                this.SetDataLinkParentId(Guid.Empty);

                this.OnError(ex, "Failed to GetConfiguration");
            }
        }

        /// <summary>
        /// Clears each inner list, then each per-file-type map, then the outer map.
        /// </summary>
        private void ClearBufferData()
        {
            foreach (var guidMap in this.dataBufferMap.Values)
            {
                foreach (var records in guidMap.Values)
                {
                    records.Clear();
                }

                guidMap.Clear();
            }

            this.dataBufferMap.Clear();
        }

        /// <summary>
        /// Fetches snapshots newer than the last seen timestamp, advances that timestamp, and
        /// queues the snapshots that have content for WriteFile.
        /// </summary>
        private void GetAndBufferData()
        {
            Normevex.Core.Log.It(
                "Data Collection",
                () =>
                    {
                        try
                        {
                            // Records when this collection started, using the data time.
                            Normevex.Core.Client.Diagnostics.Set("File Last Collection Time DD", this.GetDataTime(), null, true, Normevex.Core.Client.DiagnosticHelpers.SENDMETHOD.ALL);

                            var collectTimer = DateTime.Now;

                            lock (this.writeLock)
                            {
                                // The request has no effective upper bound in time or count, so it
                                // takes everything from lastSnapshotTimestamp onward.
                                var snapshots = this.SetpointRackService.GetBufferedData(this.lastSnapshotTimestamp, DateTime.MaxValue, int.MaxValue);
                                if (snapshots.Count > 0)
                                {
                                    // The range is logged only when something came back.
                                    Normevex.Core.Log.AtInfo("Requesting data from " + this.lastSnapshotTimestamp + " to " + DateTime.MaxValue + " Count: " + snapshots.Count);
                                    Normevex.Core.Log.AtInfo("Snapshot Ids: " + snapshots.First().SequenceId + " to " + snapshots.Last().SequenceId);
                                    Normevex.Core.Log.AtInfo("Snapshot Times: " + snapshots.First().SnapshotTime + " to " + snapshots.Last().SnapshotTime);
                                }

                                foreach (var ssRec in snapshots)
                                {
                                    // Tracks the newest time seen regardless of list order. Empty
                                    // snapshots also advance it, so they are not requested again.
                                    if (ssRec.SnapshotTime > lastSnapshotTimestamp)
                                    {
                                        lastSnapshotTimestamp = ssRec.SnapshotTime;
                                    }

                                    // Only snapshots with content are queued. As a result,
                                    // WriteFile's gap check also sees the IDs of skipped empty
                                    // snapshots as gaps.
                                    if (ssRec.SnapshotRecords.Any())
                                    {
                                        SnapshotRecords.Add(ssRec);
                                    }
                                    else
                                    {
                                        Normevex.Core.Log.AtInfo("Skipping Snapshot record because it has no content." + lastSnapshotTimestamp);
                                    }
                                }

                                Normevex.Core.Log.AtInfo("Setting next request time to " + lastSnapshotTimestamp);
                            }

                            Normevex.Core.Client.Diagnostics.Set(
                                CmsdbServiceRackCollectionTime + " DD", (DateTime.Now - collectTimer).TotalSeconds, null, true, Normevex.Core.Client.DiagnosticHelpers.SENDMETHOD.ALL);
                        }
                        catch (Exception ex)
                        {
                            // Exceptions are handled inside the lambda, so WriteRackData carries
                            // on to WriteFile and the buffer clear.
                            this.OnError(ex, "Failed to get and buffer data");
                        }
                    });
        }

        /// <summary>
        /// Restarts the throttle interval and clears the overwrite, enabled and licensed flags.
        /// After this, WriteRackData skips collection until CheckConfiguration sets the flags
        /// again.
        /// </summary>
        private void ResetStatus()
        {
            this.lastCollectionTime = DateTime.Now;

            this.IsOverwriting = false;

            this.isEnabled = false;
            this.isLicensed = false;
        }

        #region OnError

        /// <summary>
        /// Logs the exception and moves the collector to InError, keeping the current IsOverwriting
        /// value.
        /// </summary>
        private void OnError(Exception ex, string message)
        {
            try
            {
                ex.Log(message);

                this.SetState(RackConfigurationState.InError, this.IsOverwriting, ex.Message);
            }
            catch (Exception failure)
            {
                // Errors raised while reporting an error are only logged, so callers' catch blocks
                // never throw.
                failure.Log("Failed to create OnError event");
            }
        }

        #endregion

        /// <summary>
        /// Returns the sample date/time of the requested sample type.
        /// </summary>
        /// <param name="fileType">The requested sample type.</param>
        /// <param name="sampleId">
        /// The guid of the sample measurement.  If Guid.Empty, find the first available.
        /// </param>
        /// <param name="isEarliest">True to return the earliest sample time; otherwise the latest.</param>
        /// <returns>The sample's date/time.</returns>
        public DateTime GetSampleTime(CrashFileTypes fileType, Guid sampleId, bool isEarliest)
        {
            // The starting value loses to any real timestamp. It is MaxValue when looking for the
            // earliest and MinValue for the latest, and it is returned unchanged when nothing
            // matches.
            var returnValue = isEarliest ? DateTime.MaxValue : DateTime.MinValue;

            lock (this.writeLock)
            {
                // A file type with no buffers returns the starting value immediately.
                if (!this.dataBufferMap.TryGetValue(fileType, out IDictionary<Guid, IList<Record>> guidMap))
                {
                    return returnValue;
                }

                // Iterates over a copy of the entries. Guid.Empty matches every measurement, so
                // the result is the extreme across all of them.
                foreach (var bufferMap in guidMap.ToList())
                {
                    if (sampleId == bufferMap.Key || sampleId == Guid.Empty)
                    {
                        if (bufferMap.Value.Count > 0)
                        {
                            // Uses the first record of each list for the earliest and the last
                            // record for the latest.
                            var timestamp = RackBufferHelper.GetTimestamp(isEarliest ? bufferMap.Value.First() : bufferMap.Value.Last(), isEarliest ? DateTime.MaxValue : DateTime.MinValue);

                            if (isEarliest && timestamp < returnValue)
                            {
                                returnValue = timestamp;
                            }
                            else if (!isEarliest && timestamp > returnValue)
                            {
                                returnValue = timestamp;
                            }
                        }
                    }
                }
            }

            return returnValue;
        }

        /// <summary>Gets the database name.</summary>
        /// <returns>The database name.</returns>
        public string GetDatabaseName()
        {
            return this.databaseName;
        }

        #region RackCollectorBase Override

        /// <summary>
        /// Determines if the device is supported by this Data Collector.
        /// </summary>
        /// <param name="deviceConfig">The device configuration of the device.</param>
        /// <returns>True if the device is supported; otherwise false.</returns>
        protected override bool IsSupportedInner(AdapterDeviceRecordView deviceConfig)
        {
            // A device is supported when its device type is one of the module's supported types.
            return RackCollectionModule.SupportedDeviceTypes.Any(x => deviceConfig.Device.DeviceTypeEnum == x);
        }

        /// <summary>
        /// Update the collector with new configuration.
        /// </summary>
        /// <param name="deviceConfig">The new configuration.</param>
        /// <returns>True if needs an update; otherwise false.</returns>
        protected override bool UpdateInner(AdapterDeviceRecordView deviceConfig)
        {
            // Returns true when the write folder or the root path setting differs from the current
            // configuration.
            var isUpdateNeeded = false;
            var currentFileRootPath = this.FileRootPath;

            if (this.IsSupportedInner(deviceConfig))
            {
                var proposedFileRootPath = Convert.ToString(deviceConfig["DDWriteFileFolder"]);

                // The folder comparison ignores case, so "D:\Data" and "d:\data" count as equal.
                // It is only made for supported devices.
                isUpdateNeeded |= string.Compare(proposedFileRootPath, currentFileRootPath, StringComparison.CurrentCultureIgnoreCase) != 0;

                if (isUpdateNeeded)
                {
                    Normevex.Core.Log.AtWarning("DiodeCollector::Update database path: " + proposedFileRootPath + " for " + FileCollectorDataDiode);
                }
            }

            isUpdateNeeded |= !this.IsConfigSame(this.DeviceConfiguration, deviceConfig);

            // The new configuration is stored even when no update is needed.
            this.DeviceConfiguration = deviceConfig;

            return isUpdateNeeded;
        }

        /// <summary>
        /// Determines if two configurations are the same.
        /// </summary>
        /// <param name="currentConfig">The rack's current configuration.</param>
        /// <param name="proposedConfig">The rack's proposed configuration.</param>
        /// <returns>True if the configuration is the same; otherwise false.</returns>
        private bool IsConfigSame(AdapterDeviceRecordView currentConfig, AdapterDeviceRecordView proposedConfig)
        {
            // Compares the DDFileRootPath setting case-insensitively. Missing values convert to
            // empty strings, which compare equal.
            var currentFileRootPath = Convert.ToString(currentConfig["DDFileRootPath"]);
            var proposedFileRootPath = Convert.ToString(proposedConfig["DDFileRootPath"]);

            return String.Compare(currentFileRootPath, proposedFileRootPath, StringComparison.CurrentCultureIgnoreCase) == 0;
        }

        protected override void ConfigureInner()
        {
            this.ConfigureFile();
        }

        private void ConfigureFile()
        {
            try
            {
                // Configuration proceeds only from states other than these four.
                switch (this.GetStatus().State)
                {
                    case RackConfigurationState.Configuring:
                    case RackConfigurationState.Configured:
                    case RackConfigurationState.InError:
                    case RackConfigurationState.Stopped:
                        return;
                }

                // Cleared so the name is taken fresh from the system record in
                // WriteConfigurationFile.
                this.databaseName = String.Empty;

                Normevex.Core.Log.AtInfo("Configuring from state: " + this.GetStatus().State.ToString());

                // Runs the base configuration before this collector checks its records and writes
                // its own configuration.
                base.ConfigureInner();

                var timestamp = this.GetDataTime();

                this.WriteConfigurationFile(timestamp);

                // Reached only when nothing above threw, since exceptions go to OnError.
                this.SetState(RackConfigurationState.Configured, this.IsOverwriting);
            }
            catch (Exception ex)
            {
                this.OnError(ex, "Failed to configure");
            }
            finally
            {
                var state = this.GetStatus().State;

                // Calls Start when configuration ended in any state other than InError, Configured
                // or Stopped.
                if (state != RackConfigurationState.InError && state != RackConfigurationState.Configured && state != RackConfigurationState.Stopped)
                {
                    Normevex.Core.Log.AtInfo("NOT Configured: " + state);
                    this.Start();
                }
            }
        }

        protected override bool CanSetTimeInner()
        {
            return true;
        }

        /// <summary>
        /// Uses the same source and fallback as GetDataTime.
        /// </summary>
        protected override DateTime GetTimeInner()
        {
            var dataTime = DateTime.UtcNow;

            if (this.myDataTimeService.IsNotNull() && this.myDataTimeService.HasTime())
            {
                dataTime = this.myDataTimeService.GetTime();
            }

            return dataTime;
        }

        /// <summary>
        /// Always reports the error as resolved.
        /// </summary>
        protected override bool InnerErrorIsResolved()
        {
            return true;
        }

        protected override void StartInner()
        {
            // Calls StopInner first so any pending data is flushed before the status is reset.
            Normevex.Core.Log.AtInfo(", starting");

            // Invoke StopProcessing to flush before we stop everything
            StopInner();

            //now that we are stopped we need to reset our globals to their initial state.
            this.ResetStatus();

            Normevex.Core.Log.AtInfo(" After ResetStatus: " + this.GetStatus().State.ToString());
        }

        protected override void StopInner()
        {
            // Flushes only from Configured, and only once, because isStopping blocks re-entry
            // while WriteRackData runs.
            if (this.GetStatus().State == RackConfigurationState.Configured && !this.isStopping)
            {
                this.isStopping = true;
                Normevex.Core.Log.AtInfo("Flushing data before stopping...");
                this.WriteRackData();
                // Clearing the flags here means the next WriteRackData skips collection until the
                // configuration is checked again.
                this.ResetStatus();
                this.isStopping = false;
            }

            // This branch only logs. It runs when the state is not Stopped and no flush is in
            // progress.
            if (this.GetStatus().State != RackConfigurationState.Stopped && !this.isStopping)
            {
                Normevex.Core.Log.AtInfo("Closing Database Writer...");
            }
        }

        protected override void DisposeInner()
        {
            // A write pass may still be running on the poller's thread, and it holds this lock.
            lock (this.writeLock)
            {
                // Buffers are cleared before base disposal runs.
                this.ClearBufferData();
            }

            base.DisposeInner();
        }

        protected override bool GetIsInitialized()
        {
            // Counts as initialised in every state except InError.
            return this.GetStatus().State != RackConfigurationState.InError;
        }

        public override string ToString()
        {
            // Shows the writer and reader types; an unset member contributes an empty string.
            return $"@dataWriter: {this.dataWriter?.GetType()}" + $"@dataReader: {this.dataReader?.GetType()}";
        }

        #endregion
    }
}
