/*
 * Reads buffered snapshots from a Setpoint rack, passes them through adaptive and fixed PI
 * exception/deviation filters, and turns them into compressed and uncompressed time-series writes
 * to PI through the AF data processors. ConfigureInner loads the rack config, has afManager build
 * the hierarchy and return the piWriter, and initializes the filter services and data processors.
 * ProcessDataInner then runs CollectData, which fetches snapshots, filters and converts them, and
 * adds unstarted write Tasks to the shared collectionQueue for another consumer to run. The
 * processors and WriteStatusSamples share the lastValueTimestamp dictionary. A connection failure
 * caught inside a queued task is kept in piConnectionException and rethrown by a later
 * EnqueueSnapshot call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Setpoint.Core.Client;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// This is an AF Collector and Manages all data processing needs
    /// </summary>
    public class AFCollector : CollectorBase
    {
        #region constants

        private const string RackErrorStatus_FailToConnectAF = "RackErrorStatus_FailToConnectAF";
        /// <summary>
        /// Upper bound on the shared queue: CollectData does not fetch rack data while the queue
        /// holds this many tasks or more, so the unread snapshots stay buffered in the rack
        /// service.
        /// </summary>
        protected const int MaxProcessingSnapshotsInQueue = 10;
        /// <summary>
        /// Used for AF initialization checks, for building the hierarchy that yields piWriter, and
        /// for running jobs on every process cycle.
        /// </summary>
        protected SetpointPiAFManager afManager;

        /// <summary>
        /// Shared queue of unstarted write Tasks; this class only adds tasks and drops one when the
        /// backlog exceeds snapshotBufferCount.
        /// </summary>
        private BlockingCollection<Task> collectionQueue;
        /// <summary>
        /// Incremented once per non-empty snapshot and reset to 0 just below Int64.MaxValue;
        /// CollectData passes the post-increment value on, so the first snapshot is reported as
        /// retrieved 0 but enqueued as 1.
        /// </summary>
        private long SnapshotCounter = 0;
        /// <summary>
        /// When the queue count exceeds this value, EnqueueSnapshot removes one queued task before
        /// adding new ones.
        /// </summary>
        private int snapshotBufferCount;
        /// <summary>
        /// ProcessSnapshot throws ObsoleteDataException when the oldest processed timestamp is more
        /// than seven days older than PI server time.
        /// </summary>
        private TimeSpan obsoleteDataSpan = TimeSpan.FromDays(7);

        private ITransientDetection transientDetection;
        /// <summary>
        /// When null, no adaptive service is created and no calculated alternate deviation is
        /// applied to tag settings.
        /// </summary>
        private IExceptionDeviationHelper exceptionDeviationSetting;
        /// <summary>
        /// Created once on the first successful configure and reused afterwards; later configures
        /// only refresh its per-measurement exception settings.
        /// </summary>
        private IExceptionDeviationService piExceptionDeviationService;
        /// <summary>
        /// Runs before the PI service in DoSnapshotProcessing; its IsActive flag follows the
        /// adaptive-compression setting, so filtering can be switched without rebuilding it.
        /// </summary>
        private IExceptionDeviationService adaptiveExceptionDeviationService;

        /// <summary>
        /// Reset at the end of each successful configure when it is set.
        /// </summary>
        protected ICollectionRangeService afCollectionRangeService;
        /// <summary>
        /// Returned by afManager.Configure; its TagMap drives exception settings and attribute
        /// resets, and all PI writes go through it.
        /// </summary>
        protected PiDataWriter piWriter;
        /// <summary>
        /// Written by queued write tasks: set on a connection failure, cleared on a successful
        /// write.
        /// </summary>
        protected SetpointPiConnectionException piConnectionException;
        /// <summary>
        /// ResetInner does nothing, including no restart, while this is null.
        /// </summary>
        protected ITagResolver resolver;

        /// <summary>
        /// dictionary of last timestamp written to pi for the specified channel
        /// </summary>
        protected IDictionary<Guid, Tuple<long, DateTime>> lastValueTimestamp = new Dictionary<Guid, Tuple<long, DateTime>>();
        /// <summary>
        /// Serializes AF initialization checks made through GetIsAfInitialized.
        /// </summary>
        protected object _lock = new object();

        #endregion

        #region constructors

        /// <summary>
        /// Only stores dependencies; InstrumentRootPath starts empty and CodePage starts as the
        /// code page of Encoding.Default, which every PiTagManager built here is given.
        /// </summary>
        public AFCollector(Guid rackConfigId, ISetpointRackRecord rackService, ISetpointRackRecordEvents rackServiceEvents, BlockingCollection<Task> collectionQueue,
            IExceptionDeviationHelper excDevHelper, ITransientDetection transHelper, int snapshotBufferCount, RackConfigurationState initialState, SetpointPiAFManager piAfManager,
            int pollRate, ITagResolver resolver, string name, string type) : base(rackConfigId, rackService, rackServiceEvents, name, type, initialState, pollRate)
        {
            this.collectionQueue = collectionQueue;
            this.snapshotBufferCount = snapshotBufferCount;
            this.exceptionDeviationSetting = excDevHelper;
            this.transientDetection = transHelper;
            this.afManager = piAfManager;
            this.InstrumentRootPath = string.Empty;
            this.resolver = resolver;
            this.CodePage = Encoding.Default.CodePage;
        }

        #endregion

        #region properties

        /// <summary>
        /// Supplies the rack root name, PI server, AF alias and job awareness; UpdateInner replaces
        /// it, and GetDisplayName requires it to be set.
        /// </summary>
        public RackCollectionConfiguration RackConfiguration { get; set; }
        public string InstrumentRootPath { get; set; }
        public IProvider Provider { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The AF server and database used for the initialization check and compared against the
        /// provider's connection during configure.
        /// </summary>
        public IDestination Destination { get; set; }
        public IStore TemplateStore { get; set; }
        /// <summary>
        /// Status channel ids that receive a value of 0 when the rack faults or is disposed.
        /// </summary>
        public IList<Guid> StatusList { get; set; }

        /// <summary>
        /// Per-call snapshot limit in GetRackData; with 0 no snapshot is taken, because the limit
        /// test runs before any record is appended.
        /// </summary>
        public int MaxNumberOfRackSnapshotsToRetrieveAtATime { get; set; }
        /// <summary>
        /// This and NoCompressionInSteadyState are copied into the fast-trend processor only when
        /// StartInner builds the processor list.
        /// </summary>
        public bool NoCompressionInTransient { get; set; }
        public bool NoCompressionInSteadyState { get; set; }
        public int CodePage { get; set; }

        #endregion

        #region ICollectorComponentStatus methods
        /// <summary>
        /// Picks the first available form: name plus trimmed rack root, for example "Rack1 (Root)",
        /// then the name plus " AF", then the status record id and status name.
        /// </summary>
        protected override string GetDisplayName()
        {
            if (RackConfiguration.RackRootName.IsNotNullOrEmpty())
            {
                return String.Format("{0} ({1})", Name, RackConfiguration.RackRootName.Trim());
            }
            else if (Name.IsNotNullOrEmpty())
            {
                return Name + " AF";
            }
            else
            {
                return GetComponentStatus().GetStatus().AdapterRackRecordId + " " + GetComponentStatus().GetStatus().Name;
            }
        }
        #endregion

        #region ICollector methods
        /// <summary>
        /// Only the destination's type decides; the rack id and other matching destinations are
        /// ignored.
        /// </summary>
        protected override bool IsSupportedInner(Guid rackId, AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations)
        {
            return destination.DatabaseType == DatabaseType.AF;
        }

        protected override bool GetIsInitialized()
        {
            return GetIsAfInitialized(this.Destination.Destination.ServerName, this.Destination.Destination.DatabaseName);
        }
        
        /// <summary>
        /// Passes the directory of the executing assembly to afManager, under _lock so that
        /// concurrent checks do not overlap.
        /// </summary>
        protected bool GetIsAfInitialized(string serverName, string databaseName)
        {
            bool isInitialized = false;

            lock (_lock)
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var codeBase = assembly.Location;
                var dir = System.IO.Path.GetDirectoryName(codeBase);

                isInitialized = this.afManager.IsInitialized(serverName, databaseName, dir, RackConfiguration);
            }
            return isInitialized;
        }

        /// <summary>
        /// Logs and zeroes the status channels only when the state is not already Stopped or Fault,
        /// so repeated failures are not logged again; verifications are reset in every case, and
        /// any exception here is logged and swallowed.
        /// </summary>
        protected override void SetErrorState(Exception ex)
        {
            try
            {
                if (GetStatus().State != RackConfigurationState.Stopped && GetStatus().State != RackConfigurationState.Fault)
                {
                    ex.Log(DisplayName);
                    this.WriteStatusSamples(this.StatusList, 0);
                }
                afManager.ResetVerifications();
            }
            catch (Exception logException)
            {
                logException.Log("Failed to set error state");
            }
        }

        /// <summary>
        /// Time comes from the provider as the PI server's UTC time.
        /// </summary>
        protected override DateTime GetTimeInner()
        {
            return GetPiServerTime();
        }

        protected override bool CanSetTimeInner()
        {
            return true;
        }

        /// <summary>
        /// Skipped when already stopped; otherwise updates the rack root's job in afManager and
        /// runs one ProcessJobs(false) pass.
        /// </summary>
        protected override void StopInner()
        {
            if (GetStatus().State != RackConfigurationState.Stopped)
            {
                this.afManager.UpdateJob(false, this.RackConfiguration.RackRootName, true);
                this.afManager.ProcessJobs(false);
            }
        }

        /// <summary>
        /// Replaces the processor list with five new instances; they receive config, services, the
        /// timestamp dictionary and the writer only when ConfigureInner next runs Initialize over
        /// the list.
        /// </summary>
        protected override void StartInner()
        {
            "Starting rack".AtInfo(DisplayName);
            
            this.dataProcessors = new List<IAFData>()
            {
                new AFFastTrendData()
                {
                    NoCompressionInSteadyState = NoCompressionInSteadyState,
                    NoCompressionInTransient = NoCompressionInTransient
                },
                new AFWaveformData(),
                new AFDataRecord(),
                new AFHeartbeatData(HeartbeatTimeSpan.TicksIn10Minutes, HeartbeatTimeSpan.TicksIn10Minutes),
                new AFEventData()
            };

            this.afManager.UpdateJob(true, this.RackConfiguration.RackRootName, false);
        }

        /// <summary>
        /// Each processor runs in list order and appends to the same compressed and uncompressed
        /// lists.
        /// </summary>
        protected IList<IAFData> dataProcessors = new List<IAFData>();
        /// <summary>
        /// Last config read from the rack; ResetInner uses it to find measurements, and
        /// DisposeInner clears it.
        /// </summary>
        protected IList<Record> configRecords = new List<Record>();
        protected override void ConfigureInner()
        {
            try 
            {
                // The finally block still runs after this return: for Faulted or Initializing it
                // calls Start(), and for Running or Fault it does not.
                if (GetStatus().State == RackConfigurationState.Faulted || GetStatus().State == RackConfigurationState.Fault || GetStatus().State == RackConfigurationState.Running || GetStatus().State == RackConfigurationState.Initializing)
                {
                    return;
                }

                // Interning the lowercase id makes every collector in the process with the same
                // rack config id lock the same string, so configurations of one rack run one at a
                // time.
                lock (string.Intern(this.RackConfiguration.Id.ToString().ToLower()))
                {
                    // Setting Initializing first makes other configure calls return early at the
                    // state check.
                    SetState(RackConfigurationState.Initializing);
                    this.configRecords = this.setpointRackService.GetConfig();
                    if (this.configRecords.Any())
                    {
                        // Guid.Empty is passed when no status measurement is found.
                        SetDataLinkParentId(GetLinkStatusId(this.configRecords));

                        var previousRackStatusList = new List<Guid>();
                        if (this.StatusList.IsNotNull())
                        {
                            this.StatusList.Each(sti => previousRackStatusList.Add(sti));
                        }

                        // Must run before GetExceptionDeviationSettings, which reads the TagMap of
                        // the writer returned here.
                        this.piWriter = this.afManager.Configure(this.configRecords, this.RackConfiguration.PIServerName, this.RackConfiguration.RackRootName,
                            this.InstrumentRootPath, this.setpointRackService.RackVersion, this.RackConfiguration.AFRackAlias);

                        afManager.SetJobStatus(this.RackConfiguration.IsJobAware, this.RackConfiguration.RackRootName);

                        // Initialized only when it is created; later configures rely on the
                        // per-measurement loop below.
                        if (this.piExceptionDeviationService.IsNull())
                        {
                            this.piExceptionDeviationService = new ExceptionDeviationService(this.setpointRackService, this.setpointRackEvents, this.exceptionDeviationSetting, this.transientDetection, "PI"); 
                            this.piExceptionDeviationService.IsActive = true;
                            this.piExceptionDeviationService.Initialize(this.configRecords, false);
                        }

                        // Each measurement with a raw PI tag and an exception setting gets that
                        // setting applied to the PI service.
                        var exceptionDeviationSettings = GetExceptionDeviationSettings(this.configRecords);
                        foreach (var settings in exceptionDeviationSettings)
                        {
                            this.piExceptionDeviationService.SetMeasurementException(settings.Key, settings.Value);
                        }

                        if (this.exceptionDeviationSetting != null)
                        {
                            if (this.adaptiveExceptionDeviationService.IsNull())
                            {
                                this.adaptiveExceptionDeviationService = new ExceptionDeviationService(this.setpointRackService, this.setpointRackEvents, this.exceptionDeviationSetting, this.transientDetection, "PI Adaptive");
                                // Forces the compression off when idle but leave the service active so that it can be dynamically controlled
                                this.adaptiveExceptionDeviationService.IsActive = this.IsAdaptiveCompression;
                            }
                            // Unlike the PI service, the adaptive service is re-initialized with
                            // the config on every configure.
                            this.adaptiveExceptionDeviationService.Initialize(this.configRecords, true);
                        }

                        this.dataProcessors.Each((dp) =>
                        {
                            // Every processor gets the same lastValueTimestamp instance that
                            // WriteStatusSamples reads.
                            dp.Initialize(this.configRecords, this.adaptiveExceptionDeviationService, this.piExceptionDeviationService, this.lastValueTimestamp, this.piWriter);
                        });

                        string serverName = this.Provider.GetServerName();
                        string databaseName = this.Provider.GetDatabaseName();
                        string afServerName = this.Destination.Destination.ServerName;
                        string afDatabaseName = this.Destination.Destination.DatabaseName;

                        // The comparison ignores case, for example "SRV" and "srv" count as equal;
                        // if either the server or the database differs, the provider is
                        // reconnected to the AF destination.
                        if (string.Compare(serverName, afServerName, true) != 0 || string.Compare(databaseName, afDatabaseName, true) != 0)
                        {
                            // need to connect because the data connection is different than that of the af handle connection
                            this.Provider.Connect(new Database() { DatabaseName = afDatabaseName, ServerName = afServerName });
                        }
                        else
                        {
                            // need to reinit because config could have changed or AF connection could have been lost
                            ((AFProvider)this.Provider).ReInitialize();
                        }

                        if (afCollectionRangeService.IsNotNull())
                        {
                            afCollectionRangeService.Reset();
                        }
                        ("Completed building AF Hierarchy: " + DisplayName).AtInfo();
                        // Running is reached only with a non-empty config; an empty config leaves
                        // the state at Initializing, so the finally block calls Start().
                        SetState(RackConfigurationState.Running);
                    }
                    else
                    {
                        "Got empty config".AtWarning(this.DisplayName);
                    }
                }
            }
            catch (Exception ex)
            {
                string errorMessage = String.Format("RackStatus_GetConfiguration".Translate(), this.DisplayName);
                ex.Log("Failed to configure", DisplayName);
                // Fault is not set when the state is already Stopped or Fault.
                SetInFault(errorMessage, ex);
            }
            finally
            {
                // Start runs whenever configure ended in any state other than Fault, Stopped or
                // Running.
                if (GetStatus().State != RackConfigurationState.Fault && 
                    GetStatus().State != RackConfigurationState.Stopped &&
                    GetStatus().State != RackConfigurationState.Running)
                {
                    this.Start();
                }
            }
        }

        /// <summary>
        /// Builds a map keyed by measurement id from the Raw PI tags only; when a measurement has
        /// several raw tags, the last one processed overwrites the earlier ones.
        /// </summary>
        protected IDictionary<Guid, IExceptionDeviation> GetExceptionDeviationSettings(IList<Record> configRecords)
        {
            var exceptionDevSettings = new Dictionary<Guid, IExceptionDeviation>();
            var tagManager = new PiTagManager(CodePage);
            foreach (var piTagEntry in this.piWriter.TagMap)
            {
                foreach (var pit in piTagEntry.Value)
                {
                    if (pit.Key == SetpointTagType.Raw)
                    {
                        // m is null when the key is not a measurement in the config, and
                        // Guid.Empty is then used as the type.
                        Measurement m = (Normevex.Core.Domain.Measurement)configRecords.FirstOrDefault(r => r is Measurement && r.Id == piTagEntry.Key);

                        var tagInformation = tagManager.GetPiTagInformation(pit.Value, m.IsNotNull() ? m.TypeId : Guid.Empty);
                        
                        if (tagInformation.ExceptionDeviationSetting != null)
                        {
                            if (this.exceptionDeviationSetting != null)
                            {
                                // A calculated alternate deviation replaces the tag's alternate
                                // only when the helper returns one; the tag's own primary setting
                                // is kept.
                                var calcedDeviationHelper = this.exceptionDeviationSetting.CreateExceptionDeviation(m, configRecords);
                                if (calcedDeviationHelper != null)
                                {
                                    tagInformation.ExceptionDeviationSetting.AlternateExceptionDeviation = calcedDeviationHelper.AlternateExceptionDeviation;
                                }
                            }
                            exceptionDevSettings[piTagEntry.Key] = tagInformation.ExceptionDeviationSetting;
                        }
                    }
                }
            }
            return exceptionDevSettings;
        }

        /// <summary>
        /// Only the first failure after running acts: the state becomes Fault with the exception's
        /// message and the status channels are zeroed; later calls while in Fault or Stopped do
        /// nothing.
        /// </summary>
        protected virtual void SetInFault(string errorMessage, Exception ex)
        {
            if (GetStatus().State != RackConfigurationState.Stopped && GetStatus().State != RackConfigurationState.Fault)
            {
                ex.Log(this.DisplayName);
                this.SetState(RackConfigurationState.Fault, errorMessage:ex.Message);
                this.WriteStatusSamples(this.StatusList, 0);
            }
        }

        /// <summary>
        /// Looks for the first simulated-data channel whose name contains the system status id,
        /// then for that channel's measurement at index 2; returns that measurement's id or
        /// Guid.Empty.
        /// </summary>
        private Guid GetLinkStatusId(IList<Normevex.Core.Model.Record> configRecords)
        {
            var linkId = Guid.Empty;
            Channel statusChannel = (Channel)configRecords.FirstOrDefault(ch => ch is Channel && ((ch as Channel).TypeId == Channel.SimulatedDataChannelType) && (ch as Channel).Name.Contains(Channel.SystemStatusChannelNameId));
            if (statusChannel.IsNotNull())
            {
                var statusField = (Measurement)configRecords.FirstOrDefault(rec => rec is Measurement && (rec as Measurement).ParentId == statusChannel.Id && (rec as Measurement).Index == 2);
                if (statusField.IsNotNull())
                {
                    ("Setting DataLink Status for index: " + statusField.Index + " Id: " + statusField.Id).AtInfo(this.DisplayName);
                    linkId = statusField.Id;
                }
            }
            return linkId;
        }

        /// <summary>
        /// This cycle only runs jobs; ProcessDataInner also collects data.
        /// </summary>
        protected override void ProcessInner()
        {
            this.afManager.ProcessJobs(false);
        }

        /// <summary>
        /// Jobs run before collection on every data cycle.
        /// </summary>
        protected override void ProcessDataInner()
        {
            this.afManager.ProcessJobs(true);
            this.CollectData();
        }

        /// <summary>
        /// Returns true when an AF destination's database name or the rack config differs from the
        /// current one. Each AF destination in turn is compared with the Destination just set, so
        /// with current "A" and destinations "A" then "B", the second one flags a change and "B"
        /// becomes the destination.
        /// </summary>
        protected override bool UpdateInner(IList<AdapterDatabase> destinations, RackCollectionConfiguration rackConfig, RackJobConfiguration rackCollectionInfo)
        {
            var destinationHasChanged = false;
            if (destinations.IsNotNull())
            {
                Guid rackId = rackConfig.IsNotNull() ? rackConfig.Id : Guid.Empty;
                foreach (var destination in destinations)
                {
                    if (IsSupportedInner(rackId, destination, destinations) && destination.DatabaseType == DatabaseType.AF)
                    {
                        // The comparison is case-sensitive, unlike the server and database check
                        // in ConfigureInner.
                        destinationHasChanged |= (0 != String.Compare(destination.DatabaseName, this.Destination.Destination.DatabaseName));
                        ("Setting new af destination: " + destination.DatabaseName).AtInfo();
                        this.Destination = new AFDestination(destination);
                    }
                }                
            }

            if(rackConfig.IsNotNull())
            {
                destinationHasChanged |= !AdapterService.RackConfigIsSame(this.RackConfiguration, rackConfig);
                this.RackConfiguration = rackConfig;
            }

            if (rackCollectionInfo.IsNotNull() && this.adaptiveExceptionDeviationService.IsNotNull())
            {
                // Only toggles the existing adaptive service; one is not created here.
                this.adaptiveExceptionDeviationService.IsActive = rackCollectionInfo.IsAdaptiveCompression;
            }

            return destinationHasChanged;
        }

        /// <summary>
        /// Re-applies attributes to every PI point in the TagMap that has an instrumenttag
        /// attribute, using the stored config and the resolver, then restarts unless stopped.
        /// </summary>
        protected override void ResetInner()
        {
            var tagManager = new PiTagManager(CodePage);
            if (this.resolver.IsNotNull())
            {
                foreach (var piTagEntry in this.piWriter.TagMap)
                {
                    Measurement m = (Normevex.Core.Domain.Measurement)configRecords.FirstOrDefault(rec => rec is Measurement && rec.Id == piTagEntry.Key);
                    foreach (var pit in piTagEntry.Value)
                    {
                        var piPoint = pit.Value;
                        var instrumentTag = piPoint.GetAttribute("instrumenttag");
                        if (instrumentTag.IsNotNull())
                        {
                            tagManager.ResetAttributes(m.IsNotNull() ? m.Id : Guid.Empty, instrumentTag.ToString(), this.configRecords, piPoint, this.resolver);
                        }
                    }
                }
                if (this.GetStatus().State != RackConfigurationState.Stopped)
                {
                    this.Start();
                }
            }
        }

        /// <summary>
        /// Status samples are written before lastValueTimestamp is cleared, because they need the
        /// recorded timestamps.
        /// </summary>
        protected override void DisposeInner()
        {
            (this.DisplayName + "Deleting rack").AtInfo();
            this.Stop();
            this.WriteStatusSamples(this.StatusList, 0);

            this.lastValueTimestamp.Clear();
            this.dataProcessors.Clear();
            this.configRecords.Clear();
        }

        protected override void ReconfigureCollector()
        {
        }

        #endregion

        #region Pi methods

        /// <summary>
        /// The collector serves as its own component status.
        /// </summary>
        protected override IComponentStatus GetComponentStatus()
        {
            return this;
        }

        protected DateTime GetPiServerTime()
        {
            return this.Provider.GetServerTimeUniversal();
        }

        /// <summary>
        /// Writes one compressed sample with the given value for each status id that has a recorded
        /// timestamp, stamped one tick-millisecond after it, for example 12:00:00.000 becoming
        /// 12:00:00.001; ids without a timestamp are skipped.
        /// </summary>
        private void WriteStatusSamples(IList<Guid> statusList, uint statusValue)
        {
            IList<TimeSeriesData> values = new List<TimeSeriesData>();

            if (statusList.IsNotNull())
            {
                foreach (var sti in statusList)
                {
                    Tuple<long, DateTime> lastTimestamp = null;
                    if (this.lastValueTimestamp.TryGetValue(sti, out lastTimestamp))
                    {
                        var statusTimestamp = new DateTime(lastTimestamp.Item2.Ticks + 10000, DateTimeKind.Utc);  // add 1 ms for unique datetime stamp
                        values.Add(new TimeSeriesData(new CacheId(sti, DataReference.HasStatus), Range<DateTime>.Create(statusTimestamp, statusTimestamp), statusTimestamp)
                        {
                            Points = new List<NormevexValue>() { new NormevexValue(statusTimestamp, statusValue, 2, false) }
                        });
                    }
                }
            }
            if (values.Count > 0)
            {
                try
                {
                    // A connection failure has already been logged and has set the error state
                    // inside WriteData.
                    this.WriteData(values, true);
                }
                catch (SetpointPiConnectionException)
                {
                    // WriteData has logged it and set the error state; this runs while
                    // disposing or faulting, so the connection error goes no further.
                }
            }
        }

        /// <summary>
        /// Every failure is logged and passed to SetErrorState, but only
        /// SetpointPiConnectionException is rethrown; other write failures end here.
        /// </summary>
        protected void WriteData(IList<TimeSeriesData> data, bool isCompressed, bool toBeReplaced = false)
        {
            try
            {
                this.piWriter.WriteData(data, isCompressed, toBeReplaced);
            }
            catch (Exception ex)
            {
                ex.Log(string.Format("Failed to write data to PI.  IsCompressed: {0} ReplaceValues: {1}", isCompressed, toBeReplaced));
                this.SetErrorState(ex);
                if (ex is SetpointPiConnectionException)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// ProcessedDataTimestamp is reported on every call, even when the backlog or an empty rack
        /// buffer means no data is fetched.
        /// </summary>
        private void CollectData()
        {
            IList<Record> snapshot = new List<Record>();

            // We queue data so that we don't skip data if the data is not writing fast enough to keep up with data being collected.
            // We set the queue max to 10 so that we don't overwrite the message broker with too many messages.

            if (this.collectionQueue.Count < MaxProcessingSnapshotsInQueue)
            {
                IList<Record> data = GetRackData();
                if (data.Count > 0)
                {
                    snapshot.Append(data);
                }
            }

            if (snapshot.Count > 0)
            {
                this.GatherSnapshotRackCollectionDiagnostics(snapshot);
                EnqueueSnapshot(snapshot, this.SnapshotCounter);
            }

            this.ProcessedDataTimestamp(this.lastSnapshotTimestamp);
        }

        /// <summary>
        /// High-water mark of snapshot times; it starts at MinValue, so the first fetch asks for
        /// all buffered data.
        /// </summary>
        private DateTime lastSnapshotTimestamp = DateTime.MinValue;
        /// <summary>
        /// Appends records from at most MaxNumberOfRackSnapshotsToRetrieveAtATime snapshots. The
        /// diagnostic counter reads one past the limit when the limit is hit: with a limit of 3 and
        /// 5 buffered snapshots, three are taken and 4 is recorded, while 2 buffered snapshots
        /// record 2.
        /// </summary>
        private IList<Record> GetRackData()
        {
            IList<Record> records = new List<Record>();

            IList<SnapshotRecord> snapshots = this.setpointRackService.GetBufferedData(this.lastSnapshotTimestamp, DateTime.MaxValue);

            int i = 0;
            foreach (var sr in snapshots)
            {
                // check if we have hit the limit of the snapshots we want to retrieve
                if (i++ >= this.MaxNumberOfRackSnapshotsToRetrieveAtATime)
                {
                    break;
                }

                // The mark only moves forward, even if snapshots arrive out of time order.
                if (sr.SnapshotTime > this.lastSnapshotTimestamp)
                {
                    this.lastSnapshotTimestamp = sr.SnapshotTime;
                }
                records.Append(sr.SnapshotRecords);
            }
            Diagnostics.AppendMinMaxAverage(DisplayName + " SnapshotsRetrievedAtATime", (double)i, true);
            return records;
        }

        private void GatherSnapshotRackCollectionDiagnostics(IList<Record> data)
        {
            long thisSnap;
            thisSnap = this.SnapshotCounter;
            this.SnapshotCounter++;
            // The counter wraps to 0 ten short of Int64.MaxValue.
            if (this.SnapshotCounter >= (Int64.MaxValue - 10))
            {
                this.SnapshotCounter = 0;
            }
            Normevex.Core.Client.Diagnostics.Set(DisplayName + " SnapshotCounterRetrieved", thisSnap, forceSend: true);
            Normevex.Core.Client.Diagnostics.IncrementResetMapBy(DisplayName + " SnapshotsRetrievedFromRack", 1);
            Normevex.Core.Client.Diagnostics.IncrementResetMapBy(DisplayName + " RecordCountFromRack", data.Count);
        }

        /// <summary>
        /// Processes the snapshot into write lists before anything is queued, so an
        /// ObsoleteDataException from ProcessSnapshot queues nothing; non-empty lists each become
        /// one unstarted Task added to the shared queue.
        /// </summary>
        private void EnqueueSnapshot(IEnumerable<Record> snapshot, long snapshotCounter)
        {
            var queueTime = GetPiServerTime();
            if (this.collectionQueue.Count > this.snapshotBufferCount)
            {
                // Try to remove an oldest snapshot
                Task snap = null;
                // Waits at most 1 ms; the removed task is discarded without being run, and the
                // diagnostic is counted even when nothing was taken.
                this.collectionQueue.TryTake(out snap, 1);
                Normevex.Core.Client.Diagnostics.IncrementResetMapBy(DisplayName + " SnapshotsRemoved", 1);
            }
            Diagnostics.AppendMinMaxAverage(DisplayName + " SnapshotQueueBackLog", (double)this.collectionQueue.Count, true);
            Diagnostics.Set(DisplayName + " SnapshotQueueBackLog (Current)", this.collectionQueue.Count, forceSend:true);

            IList<TimeSeriesData> compressedValues = new List<TimeSeriesData>();
            IList<TimeSeriesData> uncompressedValues = new List<TimeSeriesData>();
            ProcessSnapshot(snapshot, queueTime, snapshotCounter, compressedValues, uncompressedValues);

            if (compressedValues.Count > 0)
            {
                var compressedWritten = compressedValues.Sum(cv => cv.Points.Count);
                // The task captures the list and writes it as compressed data; the Task is not
                // started here, so it runs only when the queue's consumer starts it.
                this.collectionQueue.TryAdd(new Task(() =>
                {
                    try
                    {
                        TimeIt timeIt = new TimeIt();
                        timeIt.Reset();
                        $"Writing Compressed Data: {compressedWritten}".It(() => this.WriteData(compressedValues, true));
                        // A successful write clears any connection failure recorded by an earlier
                        // task.
                        this.piConnectionException = null;
                        Diagnostics.AppendMinMaxAverage(DisplayName + " WritingCompressedDataInSeconds", timeIt.Lap().TotalSeconds, forceSend: true);
                    }
                    catch (SetpointPiConnectionException ex)
                    {
                        this.piConnectionException = ex;
                    }
                }));
            }

            if (uncompressedValues.Count > 0)
            {
                var uncompressedWritten = uncompressedValues.Sum(cv => cv.Points.Count);
                // Same pattern as the compressed task, but written with compression off.
                this.collectionQueue.TryAdd(new Task(() =>
                {
                    try
                    {
                        TimeIt timeIt = new TimeIt();
                        timeIt.Reset();
                        $"Writing Uncompressed Data: {uncompressedWritten}".It(() => this.WriteData(uncompressedValues, false));
                        this.piConnectionException = null;
                        Diagnostics.AppendMinMaxAverage(DisplayName + " WritingUncompressedDataInSeconds", timeIt.Lap().TotalSeconds, forceSend: true);
                    }
                    catch (SetpointPiConnectionException ex)
                    {
                        this.piConnectionException = ex;
                    }
                }));
            }

            // The exception comes from a task that has already run, usually from an earlier batch,
            // so it surfaces here one call later.
            if (this.piConnectionException != null)
            {
                throw this.piConnectionException;
            }
        }

        /// <summary>
        /// Starts at -1, so the first snapshot counter of 0 or more is never counted as out of
        /// order.
        /// </summary>
        private long ProcessedSnapshotCounter = -1;
        /// <exception cref="Normevex.Core.Client.Helpers.ObsoleteDataException">If the oldest data being processed is older than the obsolete data span</exception>
        /// <param name="snapshot"></param>
        /// <param name="queueTime"></param>
        /// <param name="snapshotCounter"></param>
        public void ProcessSnapshot(IEnumerable<Record> snapshot, DateTime queueTime, Int64 snapshotCounter, IList<TimeSeriesData> compressedValues, IList<TimeSeriesData> uncompressedValues)
        {
            if (GetStatus().State == RackConfigurationState.Stopped)
            {
                return;
            }

            TimeIt timeIt = new TimeIt();
            var minTimestamp = DateTime.MaxValue;
            var maxTimestamp = DateTime.MinValue;

            DoSnapshotProcessing(snapshot, compressedValues, uncompressedValues, ref minTimestamp, ref maxTimestamp);

            var currentTime = GetPiServerTime();
            // For example, a server time ten days after the oldest timestamp exceeds the seven-day
            // span and throws.
            if (((currentTime - this.obsoleteDataSpan) > minTimestamp))
            {
                throw new ObsoleteDataException(currentTime, minTimestamp);
            }

            // A counter that is not higher than the last one, such as 0 after the wrap, is counted
            // as out of order.
            if (snapshotCounter <= this.ProcessedSnapshotCounter)
            {
                Diagnostics.IncrementResetMapBy(DisplayName + " SnapshotsOutOfOrder", 1);
            }
            this.ProcessedSnapshotCounter = snapshotCounter;
            Diagnostics.Set(DisplayName + " SnapshotCounterProcessed", snapshotCounter, forceSend: true);
            // Lag is measured from the PI server time taken at enqueue to the local clock now.
            Diagnostics.AppendMinMaxAverage(DisplayName + " ProcessSnapshotLagInSeconds", (DateTime.Now.ToLocalTime() - queueTime.ToLocalTime()).TotalSeconds, true);

            Diagnostics.IncrementResetMapBy(DisplayName + " CompressedValuesWritten", compressedValues.Sum(v => v.Points.Count));
            Diagnostics.IncrementResetMapBy(DisplayName + " UncompressedValuesWritten", uncompressedValues.Sum(v => v.Points.Count));

            // MinValue means no processor reported an end time, so no heartbeat is published.
            if (maxTimestamp != DateTime.MinValue)
            {
                Diagnostics.Set(DisplayName + " RackHeartbeat", maxTimestamp.Ticks, forceSend: true);
            }

            Diagnostics.IncrementResetMapBy(DisplayName + " SnapshotsProcessed", 1);
        }

        /// <summary>
        /// Filters the snapshot, lets each processor convert it and report a time range, and widens
        /// min and max over all ranges. Locals are used because C# lambdas cannot capture ref
        /// parameters.
        /// </summary>
        private void DoSnapshotProcessing(IEnumerable<Record> snapshot, IList<TimeSeriesData> compressedValues, IList<TimeSeriesData> uncompressedValues, ref DateTime minTimestamp, ref DateTime maxTimestamp)
        {
            // Adaptive filtering runs first, and the fixed PI exception/deviation filter runs on
            // its output. Adaptive filtering is skipped when no adaptive service was created.
            var adFiltered = this.adaptiveExceptionDeviationService.IsNull() ? snapshot.ToList() : this.adaptiveExceptionDeviationService.ProcessAllData(snapshot.ToList());
            // The PI service is created during configure, so processing requires a prior
            // successful configure.
            IList<Normevex.Core.Model.Record> dataToProcess = this.piExceptionDeviationService.ProcessAllData(adFiltered);

            var minTime = minTimestamp;
            var maxTime = maxTimestamp;
            var currentTime = GetPiServerTime();

            this.dataProcessors.Each((dp) =>
            {
                var extents = dp.ProcessData(currentTime, dataToProcess, compressedValues, uncompressedValues, DisplayName);
                if (extents.Start < minTime)
                {
                    minTime = extents.Start;
                }
                if (extents.End > maxTime)
                {
                    maxTime = extents.End;
                }
            });

            // Post-processing runs only for a non-empty range; if every processor reports no data,
            // min stays later than max and this step is skipped.
            if (minTime < maxTime)
            {
                this.dataProcessors.Each((dp) =>
                {
                    dp.PostProcessData(new Range<DateTime>(minTime, maxTime), compressedValues, uncompressedValues, DisplayName);
                });
            }
            // The widened range is copied back to the callers' ref variables only after all
            // processors have run.
            minTimestamp = minTime;
            maxTimestamp = maxTime;
        }
        #endregion
    }
}
