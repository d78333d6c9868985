/*
 * Manages one rack as a polled state machine. A poller repeatedly calls CollectAndBufferData. That
 * call fetches and cleanses configuration when requested, then runs the subclass data hook once
 * the rack is Configured; it moves to InError on failures and back to Created after a 30 second
 * wait. Configuration records are cached under Lock and passed to the rack buffer together with a
 * map of paired waveform measurements. Snapshot and status batches are then checked against that
 * map, so a waveform is held back until its partner with equal timestamps arrives. Record change
 * notifications are raised on background tasks, and subclasses supply device behaviour by
 * overriding the *Inner hooks.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Setpoint.Core.Model;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Collection
{
    /// <summary>
    /// The same instance acts as record source, service and event sink, which is why GetRackConfig
    /// passes it to SetConfiguration twice.
    /// </summary>
    public class BufferedRack : ISetpointRackRecord, IService, ISetpointRackRecordEvents
    {
        public static int ShiftIntOffsetBuildVersion = 1;       // 10^0
        public static int ShiftIntOffsetMinorVersion = 10000;    // 10^4
        public static int ShiftIntOffsetMajorVersion = 1000000; // 10^6

        /// <summary>
        /// Time ProcessError waits after entering InError before it moves the rack back to Created
        /// and asks for a new configuration.
        /// </summary>
        private static readonly TimeSpan ProcessErrorTimespan = new TimeSpan(0,0,30);

        /// <summary>
        /// Guards Start so its setup runs only once until Stop clears the flag again.
        /// </summary>
        private bool isStarted;
        private readonly IPoller rackPoller;

        protected readonly ISetpointRackBuffer RackBuffer;
        /// <summary>
        /// Written by Start, error handling and recovery and read on the poll thread; GetRackConfig
        /// clears it before each attempt and sets it again on every failure path.
        /// </summary>
        protected volatile bool NeedsConfiguration;
        /// <summary>
        /// Set by Start and cleared only when ProcessSnapshot has added the initial event records,
        /// which happens on the first batch that holds an IFastTrend record.
        /// </summary>
        protected volatile bool NeedsInitialEvents;
        /// <summary>
        /// The single status object whose State drives CollectAndBufferData; its fields change
        /// through UpdateDataLinkStatus, and GetStatus hands it out.
        /// </summary>
        protected RackComponentStatus ComponentStatus;

        private readonly Guid rackId;
        public int MaxMinutesToBuffer { get; set; }
        public bool RecordExpiredWaveforms { get; set; }
        public bool IsRemoteEnabled { get; set; }
        public bool IsRemoteConfigEnabled { get; set; }

        /// <summary>
        /// Maps each waveform measurement id to its partner's id, with both directions stored; it
        /// is rebuilt from every new configuration.
        /// </summary>
        private readonly IDictionary<Guid, Guid> syncWaveformPairs = new Dictionary<Guid, Guid>();
        /// <summary>
        /// Last waveform held back per measurement id while it waits for a partner with matching
        /// timestamps.
        /// </summary>
        private readonly IDictionary<Guid, WaveformData> bufferedWaveforms = new Dictionary<Guid, WaveformData>();

        /// <summary>
        /// Swapped for a new cloned list under Lock on each configuration, so GetConfig can copy it
        /// consistently.
        /// </summary>
        private IList<Model.Record> configRecords = new List<Model.Record>();
        /// <summary>
        /// UtcNow stamp of the most recent move into InError; MinValue means no stamp has been
        /// taken yet.
        /// </summary>
        private DateTime lastErrorTime = DateTime.MinValue;

        protected readonly object Lock = new object();
        /// <summary>
        /// Static, so UpdateDataLinkStatus is serialized across every rack instance, not just this
        /// one.
        /// </summary>
        private static readonly object StateLock = new object();
        private string rackName = string.Empty;
        private string rackVersion = string.Empty;
        protected string RackAlias = string.Empty;

        /// <summary>
        /// The status starts Disconnected, in the caller's initial state and with a fresh id;
        /// buffering defaults to one minute and expired waveforms are dropped rather than recorded.
        /// </summary>
        public BufferedRack(Guid rackId, ISetpointRackBuffer setpointRackBuffer, RackConfigurationState initialState,
            IPoller rackStatePoller)
        {
            this.rackId = rackId;
            RackBuffer = setpointRackBuffer;
            MaxMinutesToBuffer = 1;
            RecordExpiredWaveforms = false;
            rackPoller = rackStatePoller;

            ComponentStatus = new RackComponentStatus()
            {
                Id = Guid.NewGuid(),
                AdapterRackRecordId = rackId,
                State = initialState,
                Status = Convert.ToInt32(DataStatus.Disconnected),
                ErrorString = string.Empty,
                Type = "RACK",
                DisplayOrder = 0
            };
        }

        // For logging
        public string IPAddress { get; set; }

        /// <summary>
        /// Caches the subclass version string; GetRackConfig clears the cache on each new
        /// configuration so the version is read again.
        /// </summary>
        public string RackVersion
        {
            get
            {
                try
                {
                    // While the hook keeps returning empty, as the base one does, nothing is
                    // cached and the hook runs on every access.
                    if (this.rackVersion.IsNullOrEmpty())
                    {
                        this.rackVersion = this.GetRackVersion();
                    }

                    return this.rackVersion;
                }
                catch (Exception exc)
                {
                    exc.Log("Failed to get rack version", this.RackName);
                    // A fixed marker is returned instead of throwing, because GetRackDisplayName
                    // builds every log prefix from this value.
                    return "*X*";
                }
            }
        }

        protected virtual string GetRackVersion()
        {
            return string.Empty;
        }

        protected virtual void SetAliasInner(AdapterDeviceRecordView aliasRecord)
        {
            return;
        }

        public void SetAlias(AdapterDeviceRecordView aliasRecord)
        {
            this.SetAliasInner(aliasRecord);
        }

        /// <summary>
        /// Precedence is the subclass alias, then the cached name, then a lookup of SystemRecord in
        /// the current configuration.
        /// </summary>
        public string RackName
        {
            get
            {
                if (this.RackAlias.IsNotNullOrEmpty())
                {
                    return this.RackAlias;
                }
                if (this.rackName.IsNotNullOrEmpty())
                {
                    return this.rackName;
                }

                return this.GetRackName();
            }
        }

        public string RackSetFile { get; set; }

        /// <summary>
        /// Reads the app setting on each access; a missing, empty or unparsable value gives false.
        /// </summary>
        public bool IsDebugMode
        {
            get
            {
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["CollectionClientSetup.UseDebug"]))
                {
                    bool useDebug;
                    if (bool.TryParse(ConfigurationManager.AppSettings["CollectionClientSetup.UseDebug"], out useDebug))
                    {
                        return useDebug;
                    }
                }
                return false;
            }
        }


        protected virtual IList<EventView> GetEventsInner()
        {
            return new List<EventView>();
        }

        /// <summary>
        /// Exceptions from the hook put the rack InError through OnError, and callers get an empty
        /// list instead.
        /// </summary>
        public IList<EventView> GetEvents()
        {
            IList<EventView> events = new List<EventView>();

            try
            {
                events = this.GetEventsInner();
            }
            catch (Exception exc)
            {
                this.OnError(exc, "Failed to get events");
            }

            return events;
        }

        protected virtual IList<Model.Record> GetConfigInner()
        {
            return new List<Model.Record>();
        }

        public IList<Model.Record> GetConfig()
        {
            IList<Model.Record> configRecords;
            lock (this.Lock)
            {
                // Copied under Lock so callers never enumerate the list that GetRackConfig may
                // replace.
                configRecords = this.configRecords.ToList();
            }
            return configRecords;
        }

        /// <summary>
        /// Runs on the poll thread and does nothing unless a configuration was requested; the flag
        /// is cleared first so each request leads to one attempt.
        /// </summary>
        private void GetRackConfig()
        {
            try
            {
                if (!this.NeedsConfiguration)
                {
                    return;
                }

                this.NeedsConfiguration = false;
                // Emptied before the fetch, so GetConfig returns no records while the rack is
                // Configuring.
                this.configRecords.Clear();
                this.SetState(RackConfigurationState.Configuring);
                
                Log.AtInfo(this.GetRackDisplayName() + " Getting Rack Configuration");
                // An empty result counts as a failure: it is logged and retried on the next poll,
                // and the state stays Configuring.
                IList<Model.Record> configurationRecords = this.GetConfigInner();
                if (configurationRecords.Count > 0)
                {
                    // Passwords are masked and virtual diagnostics measurements are removed in
                    // place before caching and buffering, so the cache, the pair map and the
                    // buffer all see the cleansed list.
                    BufferedRack.CleanseConfigRecords(configurationRecords);
                    lock (this.Lock)
                    {
                        // Name and version caches are reset so they are derived again from the new
                        // SystemRecord and version hook.
                        this.configRecords = configurationRecords.Clone().ToList();
                        this.rackName = string.Empty;
                        this.rackVersion = string.Empty;
                    }
                    this.CreateWaveformSyncMap(configurationRecords);

                    this.RackBuffer.SetConfiguration(configurationRecords, this, this);
                    
                    // Only the generic rack type links its component status to a status
                    // measurement.
                    if (this is Setpoint.Core.Service.BufferedRackGeneric)
                    {
                        this.SetDataLinkStatusMeasurement(configurationRecords);
                    }
                    
                    this.SetState(RackConfigurationState.Configured);

                    // SetState changes nothing once the rack is Stopped, so if a stop came in
                    // meanwhile the state is not Configured; the request is then kept open instead
                    // of announcing a new configuration.
                    if (this.ComponentStatus.State == RackConfigurationState.Configured)
                    {
                        this.NewConfiguration();
                    }
                    else
                    {
                        this.NeedsConfiguration = true;
                    }

                }
                else
                {
                    this.NeedsConfiguration = true;
                    Log.AtError("No configuration records were returned: " + this.GetRackDisplayName());
                }
            }
            catch (Exception exc)
            {
                this.NeedsConfiguration = true;
                this.OnError(exc, "Failed to get rack configuration");
            }
        }

        /// <summary>
        /// Finds the first simulated-data channel whose name contains the system status marker,
        /// then that channel's index 0 measurement, and uses its id as the ParentId of
        /// ComponentStatus; ParentId is left unchanged if either is missing.
        /// </summary>
        private void SetDataLinkStatusMeasurement(IList<Model.Record> configRecords)
        {
            Channel statusChannel =
                configRecords.OfType<Channel>().FirstOrDefault(
                    ch =>
                        ch.TypeId == Channel.SimulatedDataChannelType &&
                        ch.Name.Contains(Channel.SystemStatusChannelNameId));
            if (statusChannel.IsNotNull())
            {

                Measurement statusMeasurement =
                    configRecords.OfType<Measurement>()
                        .FirstOrDefault(m => m.ParentId == statusChannel.Id && m.Index == 0);
                if (statusMeasurement.IsNotNull())
                {
                    Log.AtInfo("Setting DataLink Status for index: " + statusMeasurement.Index + " Id: " +
                               statusMeasurement.Id, this.GetRackDisplayName());
                    this.ComponentStatus.ParentId = statusMeasurement.Id;
                }
            }
        }

        /// <summary>
        /// For every channel with a pair, both waveform measurements are entered in both
        /// directions. Example: paired channels A and B with waveforms wa and wb give wa→wb and
        /// wb→wa. Each pair is visited from both sides, and the ContainsKey checks keep that second
        /// visit from adding a duplicate key.
        /// </summary>
        private void CreateWaveformSyncMap(IList<Model.Record> configRecords)
        {
            this.syncWaveformPairs.Clear();

            foreach (Channel channel in configRecords.OfType<Channel>().ToList())
            {
                Channel pairedChannel =
                    ChannelPairHelper.GetPairForThisChannel(channel, configRecords, true);

                if (pairedChannel.IsNotNull())
                {
                    Measurement waveformMeas =
                        CoreConfigurationHelper.GetWaveformMeasurement(channel, configRecords, true);
                    Measurement pairedWaveformMeas =
                        CoreConfigurationHelper.GetWaveformMeasurement(pairedChannel, configRecords, true);

                    if (waveformMeas.IsNotNull() && pairedWaveformMeas.IsNotNull())
                    {
                        if (!this.syncWaveformPairs.ContainsKey(waveformMeas.Id))
                        {
                            this.syncWaveformPairs.Add(waveformMeas.Id, pairedWaveformMeas.Id);
                        }
                        if (!this.syncWaveformPairs.ContainsKey(pairedWaveformMeas.Id))
                        {
                            this.syncWaveformPairs.Add(pairedWaveformMeas.Id, waveformMeas.Id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the buffer under Lock; on failure the rack goes InError and an empty list is
        /// returned.
        /// </summary>
        public virtual IList<SnapshotRecord> GetBufferedData(DateTime fromTime, DateTime toTime, int maxCount)
        {
            IList<SnapshotRecord> bufferedData = new List<SnapshotRecord>();
            try
            {
                lock (this.Lock)
                {
                    bufferedData = this.RackBuffer.GetBufferedData(fromTime, toTime, maxCount);
                }
            }
            catch (Exception exc)
            {
                this.OnError(exc, "Failed to get buffered data");
            }
            return bufferedData;
        }

        /// <summary>
        /// Not wrapped, unlike the other buffer calls, so exceptions from the buffer reach the
        /// caller.
        /// </summary>
        public virtual int GetBufferedDataCount(DateTime fromTime)
        {
            return this.RackBuffer.GetBufferedDataCount(fromTime);
        }

        /// <summary>
        /// Flush failures are only logged and leave the rack state unchanged.
        /// </summary>
        public void FlushBuffer(DateTime upToTime)
        {
            try
            {
                this.RackBuffer.FlushBuffer(upToTime);
            }
            catch (Exception exc)
            {
                exc.Log("Failed to flush snapshot buffer", this.GetRackDisplayName());
            }
        }

        public void SetSnapshot(IList<Model.Record> dataRecords)
        {
            try
            {
                this.ProcessSnapshot(dataRecords);
            }
            catch (Exception exc)
            {
                exc.Log("Failed to process snapshot", this.GetRackDisplayName());
            }
        }

        /// <summary>
        /// Status records go through the subclass hook first and then through the same pairing and
        /// buffering pipeline as snapshots.
        /// </summary>
        public void SetStatus(IList<Model.Record> statusRecords)
        {
            try
            {
                this.SetStatusInner(statusRecords);
                this.ProcessSnapshot(statusRecords);
            }
            catch (Exception exc)
            {
                this.OnError(exc, "Failed to set status");
            }
        }

        protected virtual void SetStatusInner(IList<Model.Record> statusRecords)
        {
            //for implementing
        }

        /// <summary>
        /// Changes the batch in place. A waveform whose measurement has a partner leaves the batch
        /// unless its partner with identical timestamps is in the same batch or was held back
        /// earlier; otherwise it is held in bufferedWaveforms. The loop walks a separate list, so
        /// the inserts and removals below don't disturb it.
        /// </summary>
        private void CheckPairedWaveforms(IList<Model.Record> data)
        {
            try
            {
                var dataAsWaveforms = data.OfType<WaveformData>().ToList();
                var currentPairs = new Dictionary<Guid, WaveformData>();

                foreach (var waveform in dataAsWaveforms)
                {
                    Guid pairedWaveformId;
                    if (this.syncWaveformPairs.TryGetValue(waveform.Id, out pairedWaveformId))
                    {
                        // Position of this waveform before any insert, so an inserted partner ends
                        // up directly in front of it.
                        int index = data.IndexOf(waveform);
                        // A partner in the same batch must match both the expected id and every
                        // timestamp.
                        var pairedWaveformData = dataAsWaveforms.FirstOrDefault(wf => wf.Id == pairedWaveformId && ArePaired(wf, waveform));

                        if (pairedWaveformData.IsNull())
                        {
                            //Remove the paired waveform form buffered list and send both
                            bool isFound = false;
                            // A held partner with equal timestamps completes the pair: both
                            // measurements leave the held map and the partner goes back into the
                            // batch ahead of this waveform.
                            if (this.bufferedWaveforms.TryGetValue(pairedWaveformId, out pairedWaveformData) &&
                                ArePaired(waveform, pairedWaveformData))
                            {
                                lock (this.Lock)
                                {
                                    this.bufferedWaveforms.Remove(waveform.Id);
                                    this.bufferedWaveforms.Remove(pairedWaveformId);
                                    data.Insert(index, pairedWaveformData);
                                }
                                Log.AtInfo(
                                    "Inserting a buffered paired waveform (" + pairedWaveformId + ") at index " +
                                    index + " of " + data.Count, this.GetRackDisplayName());
                                isFound = true;
                            }

                            if (!isFound)
                            {
                                bool isAlsoFound = false;

                                //Potentially both waveforms of the pair have been buffered
                                if (currentPairs.TryGetValue(pairedWaveformId, out pairedWaveformData) &&
                                    ArePaired(waveform, pairedWaveformData))
                                {
                                    lock (this.Lock)
                                    {
                                        currentPairs.Remove(waveform.Id);
                                        currentPairs.Remove(pairedWaveformId);
                                        data.Insert(index, pairedWaveformData);
                                    }
                                    Log.AtInfo(
                                        "Inserting a buffered paired waveform (" + pairedWaveformId + ") at index " +
                                        index + " of " + data.Count, this.GetRackDisplayName());
                                    isAlsoFound = true;
                                }

                                if (!isAlsoFound)
                                {

                                    //Neither waveform is paired -- add this one to the buffer
                                    WaveformData expiredWf;
                                    
                                    // A waveform already held for this measurement never found its
                                    // partner; it is counted and logged as expired, and it
                                    // re-enters the batch only when RecordExpiredWaveforms is set.
                                    if (this.bufferedWaveforms.TryGetValue(waveform.Id, out expiredWf))
                                    {
                                        lock (this.Lock)
                                        {
                                            currentPairs[waveform.Id] = expiredWf;
                                            if (this.RecordExpiredWaveforms)
                                            {
                                                data.Insert(index, expiredWf);
                                            }
                                        }

                                        var timeStamps = new System.Text.StringBuilder();
                                        foreach (var timestamp in expiredWf.TimeStamps)
                                        {
                                            timeStamps.Append(" PT: " + timestamp);
                                        }
                                        Diagnostics.IncrementResetMapBy(this.GetRackDisplayName() +" " +
                                                                        expiredWf.Id + " WaveformNotPaired", 1);
                                        Log.AtError("Expired waveform " + expiredWf.Id + " (FW Ticks: " + timeStamps.ToString() + " Time: " + expiredWf.TimeStamps[0], this.GetRackDisplayName());
                                    }

                                    lock (this.Lock)
                                    {
                                        // The newest waveform replaces any held one and is removed
                                        // from the outgoing batch until its partner arrives.
                                        this.bufferedWaveforms[waveform.Id] = waveform;
                                        data.Remove(waveform);
                                    }
                                }
                            }
                        }
                        else
                        {
                            //Paired waveform already in data -- remove them from buffer
                            this.bufferedWaveforms.Remove(waveform.Id);
                            // With the removal just above, drops held copies of both measurements,
                            // since the pair arrived complete in this batch.
                            this.bufferedWaveforms.Remove(pairedWaveformId);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                this.OnError(exc, "Failed to check paired waveforms");
            }
        }

        /// <summary>
        /// True only when both lists have the same length and equal values at each position.
        /// Example: [10,20] and [10,20] gives true, [10,20] and [10,21] gives false, and two empty
        /// lists give true.
        /// </summary>
        private static bool ArePaired(WaveformData wf1, WaveformData wf2)
        {
            bool isPaired = false;

            if (wf1.TimeStamps.Count == wf2.TimeStamps.Count)
            {
                isPaired = true;
                for (int i = 0; i < wf1.TimeStamps.Count; i++)
                {
                    if (wf1.TimeStamps[i] != wf2.TimeStamps[i])
                    {
                        isPaired = false;
                    }
                }
            }
            return isPaired;
        }


        /// <summary>
        /// Pairing runs first so held-back waveforms never reach the buffer. After each Start, the
        /// first batch that holds an IFastTrend record also brings the current event list into the
        /// buffer.
        /// </summary>
        protected void ProcessSnapshot(IList<Model.Record> records)
        {
            try
            {
                this.CheckPairedWaveforms(records);
                this.RackBuffer.AddSnapshot(records);
                lock (this.Lock)
                {
                    if (this.NeedsInitialEvents)
                    {
                        //Add initial event records
                        if (records.Any(rec => rec is IFastTrend))
                        {
                            // GetEvents catches its own errors and returns an empty list, so a
                            // failed fetch still clears the flag and zero events are added.
                            var eventRecords = this.GetEvents().ToList().ConvertAll(ev => (Model.Record)ev);

                            Log.AtWarning("Initial events: " + eventRecords.Count, this.GetRackDisplayName());

                            this.RackBuffer.AddSnapshot(eventRecords);
                            this.NeedsInitialEvents = false;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                this.OnError(exc, "Failed to process snapshot");
            }

        }

        /// <summary>
        /// Logs with the display name as a prefix and moves the rack to InError with the message
        /// plus the exception text; a failure in here is only logged, so reporting an error cannot
        /// throw.
        /// </summary>
        protected void OnError(Exception ex, string message)
        {
            try
            {
                ex.Log(this.GetRackDisplayName()+message);
                var statusMessage = new System.Text.StringBuilder();
                statusMessage.AppendLine(message);
                if (ex.IsNotNull()) statusMessage.AppendLine(ex.Message);
                this.SetState(RackConfigurationState.InError, statusMessage.ToString());
            }
            catch (Exception exc)
            {
                exc.Log("Failed to create OnError event");
            }
        }

        /// <summary>
        /// Maps a requested state to the status value. InError gives Disconnected, otherwise
        /// overwriting gives Overwriting, Processing gives Processing and Configured gives Valid.
        /// Any other state keeps the old status but still updates State and the message. Created
        /// always ends Disconnected, and Unknown changes nothing. Example: Configuring keeps
        /// Status, sets State to Configuring and clears ErrorString when the message is empty.
        /// </summary>
        public static void UpdateDataLinkStatus(RackComponentStatus linkStatus, RackConfigurationState state,
            bool isOverwriting = false, string message = "")
        {
            lock (StateLock)
            {
                if (linkStatus.State == RackConfigurationState.Stopped &&
                    state != RackConfigurationState.Created)
                {
                    //can only go from stopped to created state once stopped
                    return;
                }

                DataStatus newStatus = DataStatus.NoData;
                if (state == RackConfigurationState.InError)
                {
                    newStatus = DataStatus.Disconnected;
                }
                else if (isOverwriting)
                {
                    newStatus = DataStatus.Overwriting;
                }
                else if (state == RackConfigurationState.Processing)
                {
                    newStatus = DataStatus.Processing;
                }
                else if (state == RackConfigurationState.Configured)
                {
                    newStatus = DataStatus.Valid;
                }
                if (state != RackConfigurationState.Unknown)
                {
                    linkStatus.State = state;
                    linkStatus.ErrorString = message;
                    if (newStatus != DataStatus.NoData)
                    {
                        linkStatus.Status = Convert.ToInt32(newStatus);
                    }
                    if (state == RackConfigurationState.Created)
                    {
                        linkStatus.Status = Convert.ToInt32(DataStatus.Disconnected);
                    }
                }
            }
        }

        public void Register()
        {
        }

        public void HeartBeat()
        {
        }

        public event Action NewConfigurationEvent;

        public event Action<IList<Model.Record>> AddedRecordsEvent;

        public event Action<IList<Model.Record>> UpdatedRecordsEvent;

        public event Action<IList<Model.Record>> DeletedRecordsEvent;

        /// <summary>
        /// Raised on a new task, so handlers run off the poll thread; it is skipped once Stopped,
        /// and a handler exception puts the rack InError.
        /// </summary>
        public void NewConfiguration()
        {
            if (this.ComponentStatus.State != RackConfigurationState.Stopped)
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        if (this.NewConfigurationEvent.IsNotNull())
                            this.NewConfigurationEvent.Invoke();
                    }
                    catch (Exception exc)
                    {
                        this.OnError(exc, "Failed to handle new configuration event");
                    }
                });
            }
        }


        /// <summary>
        /// Handlers are queued through QueueBackgroundTask instead of being invoked inline, and
        /// UpdatedRecords and DeletedRecords follow the same pattern; a handler exception goes to
        /// OnError.
        /// </summary>
        public void AddedRecords(IList<Model.Record> records)
        {
            Task.Factory.QueueBackgroundTask(() =>
            {
                try
                {
                    if (this.AddedRecordsEvent.IsNotNull())
                        this.AddedRecordsEvent.Invoke(records);
                }
                catch (Exception exc)
                {
                    this.OnError(exc, "Failed to handle added records event");
                }
            });
        }

        public void UpdatedRecords(IList<Model.Record> records)
        {
            Task.Factory.QueueBackgroundTask(() =>
            {
                try
                {
                    if (this.UpdatedRecordsEvent.IsNotNull())
                        this.UpdatedRecordsEvent.Invoke(records);
                }
                catch (Exception exc)
                {
                    this.OnError(exc, "Failed to handle updated records event");
                }
            });
        }

        public void DeletedRecords(IList<Model.Record> records)
        {
            Task.Factory.QueueBackgroundTask(() =>
            {
                try
                {
                    if (this.DeletedRecordsEvent.IsNotNull())
                        this.DeletedRecordsEvent.Invoke(records);
                }
                catch (Exception exc)
                {
                    this.OnError(exc, "Failed to handle deleted records event");
                }
            });
        }

        public void RegisterEvents(IService serviceEvents)
        {
        }

        public virtual void SetRackTime(bool force, DateTime timestamp)
        {
        }

        /// <summary>
        /// The subclass hook is asked only while Configured; in any other state the result is
        /// MinValue. Either way the value is stored in ComponentStatus.RackTime, which SetState
        /// prints as the device time.
        /// </summary>
        public virtual DateTime GetRackTime()
        {
            var rackTime = DateTime.MinValue;
            if (this.ComponentStatus.State == RackConfigurationState.Configured)
            {
                rackTime = this.GetRackTimeInner();
            }
            else
            {
                this.ComponentStatus.RackTime = rackTime;
                
            }
            this.ComponentStatus.RackTime = rackTime;

            Log.AtDebug(String.Format("GetRackTime: State <{0}> Rack time <{1}>",this.ComponentStatus.State,rackTime));
            return rackTime;
        }

        protected virtual DateTime GetRackTimeInner()
        {
            return DateTime.MinValue;
        }

        protected virtual void StartInner()
        {
        }

        /// <summary>
        /// Under Lock and only once until Stop, this registers the poll callback and sets Created
        /// directly, because SetState would ignore a change out of Stopped. It then runs StartInner
        /// and raises both flags, so the first poll fetches configuration and the first fast-trend
        /// batch brings in events.
        /// </summary>
        public void Start()
        {
            try
            {
                lock (this.Lock)
                {
                    if (!this.isStarted)
                    {
                        if (this.rackPoller.IsNotNull())
                        {
                            this.rackPoller.Loop(this.CollectAndBufferData);
                        }
                        this.ComponentStatus.State = RackConfigurationState.Created;
                        Log.AtWarning(this.GetRackDisplayName() + "::Buffered Rack starting");
                        this.StartInner();
                        
                        this.isStarted = true;
                        this.NeedsConfiguration = true;
                        this.NeedsInitialEvents = true;
                    }
                }
            }
            catch (Exception exc)
            {
                this.OnError(exc, "Failed to start Buffered Rack");
            }
        }

        protected virtual void StopInner()
        {
        }

        protected virtual void ProcessDataInner()
        {
            return;
        }


        /// <summary>
        /// Buffer and cached configuration are cleared under Lock, and the poll callback is removed
        /// before the subclass stop hook runs. The state is forced to Stopped even when a step
        /// throws, and after that SetState ignores every further change, including the InError from
        /// OnError.
        /// </summary>
        public void Stop()
        {
            try
            {
                lock (this.Lock)
                {
                    Log.AtWarning(this.GetRackDisplayName() + "::Buffered Rack stopping");
                    this.RackBuffer.ResetBuffer();
                    this.configRecords.Clear();
                    this.isStarted = false;
                }

                if (this.rackPoller.IsNotNull())
                {
                    this.rackPoller.EndLoop(this.CollectAndBufferData);
                }

                // Refreshes RackTime while the old state still holds, so a Configured rack records
                // its device time, and any other state records MinValue.
                this.GetRackTime();
                this.StopInner();
                this.SetState(RackConfigurationState.Stopped);
            }
            catch (Exception exc)
            {
                this.OnError(exc, "Failed to stop Buffered Rack");
                this.SetState(RackConfigurationState.Stopped);
            }
        }

        public void StartCollection()
        {
            this.Start();
        }

        public void StopCollection()
        {
            this.Stop();
        }

        /// <summary>
        /// Called on each poll while InError. Example: error stamped at t=0, a poll at t=20 s does
        /// nothing, a poll at t=31 s finds more than 30 s elapsed, asks for configuration and moves
        /// to Created, and the next poll reconfigures.
        /// </summary>
        protected void ProcessError()
        {
            if (this.ComponentStatus.State == RackConfigurationState.InError)
            {
                DateTime now = DateTime.UtcNow;
                // A missing stamp is possible when InError came from the constructor's initial
                // state; the first poll stamps it, and the 30 seconds count from there.
                if (this.lastErrorTime != DateTime.MinValue)
                {
                    TimeSpan elapsedTime = now.Subtract(this.lastErrorTime);
                    if (elapsedTime > ProcessErrorTimespan)
                    {
                        this.NeedsConfiguration = true;
                        Log.AtInfo("Error cleared -- restart buffered rack: " + this.GetRackDisplayName());
                        this.SetState(RackConfigurationState.Created);
                    }
                }
                else
                {
                    this.lastErrorTime = now;
                }
            }
        }

        protected void ProcessData()
        {
            this.ProcessDataInner();
        }

        /// <summary>
        /// Ignored when the rack is Stopped or already in the requested state, so a repeated error
        /// does not replace the stored message or restart the error timer. Otherwise it updates the
        /// status, refreshes the rack time and stamps the error time when the new state is InError.
        /// </summary>
        public void SetState(RackConfigurationState state, string errorMessage = "")
        {
               if (this.ComponentStatus.State != RackConfigurationState.Stopped &&
                state != this.ComponentStatus.State)
            {
                Log.AtInfo("Changing state from: " + this.ComponentStatus.State.ToString() + " to: " + state.ToString() +
                           " Message: " + errorMessage + String.Format(" Device Time: {0:hh:mm:ss}",this.ComponentStatus.RackTime),this.GetRackDisplayName());
                BufferedRack.UpdateDataLinkStatus(this.ComponentStatus, state, false, errorMessage);
                this.GetRackTime();
                if (this.ComponentStatus.State == RackConfigurationState.InError)
                {
                    this.lastErrorTime = DateTime.UtcNow;
                }
            }
        }

        protected void UpdateConfiguration()
        {
            this.GetRackConfig();
        }

        /// <summary>
        /// Poll callback: does nothing when Stopped, only checks recovery when InError, and
        /// otherwise configures if asked before running the data hook, which therefore never runs
        /// before a configuration has succeeded.
        /// </summary>
        protected void CollectAndBufferData()
        {
            try
            {
                if (this.ComponentStatus.State != RackConfigurationState.Stopped)
                {
                    if (this.ComponentStatus.State == RackConfigurationState.InError)
                    {
                        this.ProcessError();
                    }
                    else
                    {
                        this.UpdateConfiguration();
                        if (this.ComponentStatus.State == RackConfigurationState.Configured)
                        {
                            this.ProcessData();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                this.OnError(exc, "Failed to collect from rack");
            }
        }

        /// <summary>
        /// An empty list is ignored; otherwise the events are buffered first and then announced
        /// through AddedRecords.
        /// </summary>
        protected void EventRecordsAdded(IList<Model.Record> eventRecords)
        {
            if (eventRecords.Any())
            {
                try
                {
                    this.RackBuffer.AddSnapshot(eventRecords);
                    this.AddedRecords(eventRecords);
                }
                catch (Exception exc)
                {
                    this.OnError(exc, "Failed to handle events added");
                }
            }
        }

        /// <summary>
        /// Caches the rack name from the first SystemRecord of the current configuration; with no
        /// such record it stays empty and the lookup repeats on the next call.
        /// </summary>
        private string GetRackName()
        {
            try
            {
                if (rackName.IsNullOrEmpty())
                {
                    SystemRecord sysRec = this.configRecords.OfType<SystemRecord>().FirstOrDefault();
                    if (sysRec.IsNotNull())
                    {
                        this.rackName = sysRec.RackName;
                    }
                }
            }
            catch (Exception exc)
            {
                this.OnError(exc, "Failed to get rack name");
            }
            return this.rackName;
        }

        /// <summary>
        /// Gives "name (version)" for log prefixes, for example "R1 (2.0)", and falls back to
        /// IPAddress before a name is known.
        /// </summary>
        protected virtual string GetRackDisplayName()
        {
            string rackName = this.RackName;
            if (!rackName.IsNullOrEmpty())
            {
                return rackName + " (" + this.RackVersion + ")";
            }

            return this.IPAddress;
        }

        protected virtual RackComponentStatus GetRackComponent()
        {
            return this.ComponentStatus;
        }

        public RackComponentStatus GetStatus()
        {
            return this.GetRackComponent();
        }

        /// <summary>
        /// Changes the records in place: every SystemRecord gets masked passwords and an empty user
        /// name, and virtual diagnostics measurements are removed from the list.
        /// </summary>
        public static void CleanseConfigRecords(IList<Model.Record> configRecords)
        {
            foreach (SystemRecord sr in configRecords.OfType<SystemRecord>().ToList())
            {
                sr.Password1 = "<PASSWORD_MASK>";
                sr.Password2 = "<PASSWORD_MASK>";
                sr.UserPassword1 = "<PASSWORD_MASK>";
                sr.UserPassword2 = "<PASSWORD_MASK>";
                sr.UserName = string.Empty;
            }

            RemoveVirtualDiagnosticsMeasurements(configRecords);
        }

        private static void RemoveVirtualDiagnosticsMeasurements(IList<Model.Record> configRecords)
        {
            // Matches are copied into a new list first, so the source list is not modified while
            // it is being enumerated.
            foreach (var measToRemove in new List<Model.Record>(configRecords.OfType<Measurement>()
                .Where(meas => meas.TypeId == MeasurementType.VirtualTypeDiagnosticsId)))
            {
                configRecords.Remove(measToRemove);
            }
        }
    }
}
