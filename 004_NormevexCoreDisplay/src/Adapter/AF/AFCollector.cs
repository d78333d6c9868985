/*
 * Collects buffered rack snapshots and writes them as time-series data to a PI AF destination
 * through an IAFManager, while tracking the collector's configuration state. ConfigureInner builds
 * the AF hierarchy under a lock keyed by rack id, sets up exception-deviation filtering and
 * initializes the data processors that StartInner creates, then moves the state to Collecting; AF
 * manager events and write failures push it back to Unconfigured or InError. On each data cycle
 * ProcessDataInner reads new snapshots from the rack service, runs them through the deviation
 * filters and every data processor, and queues unstarted write tasks on the shared collection
 * queue. LastValueTimestamp is shared with the processors and lets status samples land just after
 * each id's latest value.
 */
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Setpoint.Core.Service;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// State flows through the base class's SetState and GetStatus; most handlers below check for
    /// Removing or InError first, so a collector that is being removed or has already faulted is
    /// neither re-faulted nor sent back to Unconfigured.
    /// </summary>
    public class AFCollector : Setpoint.Core.Service.Adapter.DataCollectorBase
    {
        #region Constructors

        /// <summary>
        /// The same SetpointPiAFManager instance serves both as the manager and as the event
        /// source, and the event handlers are attached only when it is non-null. CodePage starts as
        /// the code page of Encoding.Default and is handed to every PiTagManager created below.
        /// </summary>
        public AFCollector(Guid rackConfigId, ISetpointRackRecord rackService, ISetpointRackRecordEvents rackServiceEvents, BlockingCollection<Task> collectionQueue, IExceptionDeviationHelper excDevHelper, ITransientDetection transHelper, int snapshotBufferCount, RackConfigurationState initialState, SetpointPiAFManager piAfManager, int pollRate, ITagResolver resolver, string name, string type)
            : base(rackConfigId, rackService, rackServiceEvents, name, type, initialState, StatusDisplayOrder.AF, pollRate, excDevHelper, transHelper, false)
        {
            this.collectionQueue = collectionQueue;
            this.snapshotBufferCount = snapshotBufferCount;
            AFManager = piAfManager;
            AFManagerEvents = piAfManager;
            InstrumentRootPath = string.Empty;

            Resolver = resolver;

            CodePage = System.Text.Encoding.Default.CodePage;

            if (AFManagerEvents.IsNotNull())
            {
                AFManagerEvents.NewAFDatabaseEvent += AfManagerEventsNewAFDatabaseEvent;
                AFManagerEvents.ResetEvent += AFManagerEventsResetEvent;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Moves the collector to Unconfigured, the same state WriteData uses when data needs
        /// reconfiguring; a removing or faulted collector keeps its state.
        /// </summary>
        private void AFManagerEventsResetEvent()
        {
            if (GetStatus().State != RackConfigurationState.Removing && GetStatus().State != RackConfigurationState.InError)
            {
                Log.AtWarning("AF Manager needs to reset: " + GetDisplayName());
                SetState(RackConfigurationState.Unconfigured, false);
            }
        }

        /// <summary>
        /// A recordId equal to this collector's own RackConfiguration.Id is ignored; any other id
        /// drops a collector that is neither removing nor in error to Unconfigured.
        /// </summary>
        private void AfManagerEventsNewAFDatabaseEvent(Guid recordId)
        {
            if (recordId != RackConfiguration.Id && GetStatus().State != RackConfigurationState.Removing && GetStatus().State != RackConfigurationState.InError)
            {
                Log.AtWarning("New AF Database detected: " + GetDisplayName() + " (" + RackConfiguration.Id + ") is responding for (" + recordId + ")");
                SetState(RackConfigurationState.Unconfigured, false);
            }
        }

        #endregion

        #region Fields
        protected IAFManager AFManager;
        protected IAFManagerEvents AFManagerEvents;
        private readonly BlockingCollection<Task> collectionQueue;
        /// <summary>
        /// Sequence number for retrieved snapshots; GatherSnapshotRackCollectionDiagnostics
        /// advances it and CollectData passes the advanced value to EnqueueSnapshot.
        /// </summary>
        private long snapshotCounter;
        /// <summary>
        /// Backlog size above which EnqueueSnapshot drops one queued task before adding new ones.
        /// </summary>
        private readonly int snapshotBufferCount;
        /// <summary>
        /// Created on the first successful configure that has a collector-wide exception-deviation
        /// setting, then reused and re-initialized on later configures; stays null otherwise.
        /// </summary>
        private IExceptionDeviationService adaptiveExceptionDeviationService;
        /// <summary>
        /// Seven days: ProcessSnapshot rejects a snapshot whose oldest processed timestamp lies
        /// further than this before the current time.
        /// </summary>
        private readonly TimeSpan obsoleteDataSpan = new TimeSpan(7, 0, 0, 0);

        /// <summary>
        /// Latest written timestamp per id, handed by reference to every data processor at
        /// configure time; WriteStatusSamples reads it to place status samples just after the
        /// newest value. Only the DateTime part is read in this class.
        /// </summary>
        protected IDictionary<Guid, Tuple<long, DateTime>> LastValueTimestamp = new Dictionary<Guid, Tuple<long, DateTime>>();
        /// <summary>
        /// Serializes this collector's AFManager.IsInitialized calls.
        /// </summary>
        protected object AFLock = new object();

        /// <summary>
        /// Starts at -1 so the first processed snapshot, numbered 0 or more, is never counted as
        /// out of order.
        /// </summary>
        private long processedSnapshotCounter = -1;
        /// <summary>
        /// High-water snapshot time; GetRackData asks the rack service for data from this point on
        /// and advances it.
        /// </summary>
        private DateTime lastSnapshotTimestamp = DateTime.MinValue;
        /// <summary>
        /// Replaced by StartInner and initialized by ConfigureInner; it starts empty, so a
        /// configure that runs before any start initializes nothing.
        /// </summary>
        protected IList<IAFData> DataProcessors = new List<IAFData>();

        /// <summary>
        /// Shared between the queued write tasks and EnqueueSnapshot: a task stores its connection
        /// failure here or clears it after a successful write, and the next EnqueueSnapshot
        /// rethrows whatever is stored.
        /// </summary>
        protected SetpointPiConnectionException PIConnectionException;
        /// <summary>
        /// Rack element id returned by AFManager.Configure; Empty until a configure succeeds and
        /// reset to Empty at the start of each attempt. Every write and the simulator lookup use
        /// this id.
        /// </summary>
        protected Guid RackId = Guid.Empty;

        protected ITagResolver Resolver;
        /// <summary>
        /// Static, so one count is shared by every AFCollector in the process, and any collector
        /// whose queue has room resets it.
        /// </summary>
        private static int collectionQueueSkippedCount;
        #endregion

        #region Interface Methods
        public string InstrumentRootPath { get; set; }

        public IProvider Provider { get; set; }

        public string Name { get; set; }

        public IDestination Destination { get; set; }

        public IStore TemplateStore { get; set; }

        public RackCollectionConfiguration RackConfiguration { get; set; }

        public IList<Guid> StatusList { get; set; }

        /// <summary>
        /// Upper bound on buffered snapshots read from the rack service in one CollectData call.
        /// </summary>
        public int MaxNumberOfRackSnapshotsToRetrieveAtATime { get; set; }
        /// <summary>
        /// CollectData skips the whole cycle while the shared queue holds this many tasks or more.
        /// </summary>
        public int MaxProcessingSnapshotsInQueue { get; set; }

        /// <summary>
        /// Copied into the fast-trend processor when StartInner builds the processors, so a change
        /// takes effect on the next start.
        /// </summary>
        public bool NoCompressionInTransient { get; set; }
        public bool NoCompressionInSteadyState { get; set; }
        public int CodePage { get; set; }

        #endregion

        #region Overrides

        /// <summary>
        /// Accepts only AF destinations; rackId and the full destination list are not used here but
        /// are passed for overrides.
        /// </summary>
        protected virtual bool IsSupportedInner(Guid rackId, AdapterDatabase destination,
            IList<AdapterDatabase> matchingDestinations)
        {
            return destination.DatabaseType == DatabaseType.AF;
        }

        protected override bool GetIsInitialized()
        {
            return GetIsAfInitialized(Destination.Destination.ServerName, Destination.Destination.DatabaseName);
        }

        /// <summary>
        /// The directory of the executing assembly is passed to the manager as the adapter path,
        /// and the lock keeps concurrent calls from this collector from overlapping inside the
        /// manager.
        /// </summary>
        protected bool GetIsAfInitialized(string serverName, string databaseName)
        {
            bool isInitialize;

            lock (AFLock)
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var adapterDir = assembly.Location;
                var adapterPath = Path.GetDirectoryName(adapterDir);
                isInitialize = AFManager.IsInitialized(serverName, databaseName, adapterPath, RackConfiguration);
            }
            return isInitialize;
        }

        /// <summary>
        /// Faults with an empty message; SetInFault records the exception's own message as the
        /// state text.
        /// </summary>
        protected override void SetErrorState(Exception ex)
        {
            SetInFault(string.Empty, ex);
        }

        protected override DateTime GetTimeInner()
        {
            return GetPiServerTime();
        }

        protected override bool CanSetTimeInner()
        {
            return true;
        }

        /// <summary>
        /// A removing collector skips this; otherwise the rack root's job is updated and jobs are
        /// processed with false, the same processing call ProcessInner makes.
        /// </summary>
        protected override void StopInner()
        {
            if (GetStatus().State != RackConfigurationState.Removing)
            {
                AFManager.UpdateJob(false, RackConfiguration.RackRootName, true);
                AFManager.ProcessJobs(false);
            }
        }

        /// <summary>
        /// Rebuilds all five data processors on every start, discarding any processor state from an
        /// earlier run; they stay uninitialized until ConfigureInner calls Initialize on them, and
        /// the compression flags are read at this moment.
        /// </summary>
        protected override void StartInner()
        {
            Log.AtInfo("Starting rack");
            DataProcessors = new List<IAFData>
                                {
                                    new AFFastTrendData
                                            {
                                                NoCompressionInSteadyState = NoCompressionInSteadyState,
                                                NoCompressionInTransient = NoCompressionInTransient
                                            },
                                    new AFWaveformData(),
                                    new AFDataRecord(),
                                    new AFHeartbeatData(600000000L, 600000000L),
                                    new AFEventData()
                                };

            AFManager.UpdateJob(true, RackConfiguration.RackRootName, false);
        }

        protected override void ConfigureInner()
        {
            try
            {
                // Collecting, faulted or already configuring collectors are left alone; the outer
                // finally still runs on this return and calls Start when the state is Configuring
                // or ReConfiguring.
                if (GetStatus().State == RackConfigurationState.Collecting || GetStatus().State == RackConfigurationState.InError || GetStatus().State == RackConfigurationState.Configuring || GetStatus().State == RackConfigurationState.ReConfiguring)
                    return;

                var lockTaken = false;
                string lockName = null;
                try
                {
                    // Interning the id string gives every collector for the same rack the same
                    // lock object, so two configures for one rack id never build the hierarchy at
                    // the same time.
                    lockName = string.Intern(RackConfiguration.Id.ToString().ToLower());
                    // lockTaken tells the inner finally whether Exit is owed, even when Enter
                    // itself throws.
                    Monitor.Enter(lockName, ref lockTaken);
                    SetState(RackConfigurationState.Configuring, false);
                    base.ConfigureInner();
                    if (CheckCanCollectConfiguration())
                    {
                        SetDataLinkParentId(GetLinkStatusId(MyConfigRecords));

                        // Cleared first so that a failed Configure leaves no id from an earlier
                        // configuration for writes to target.
                        RackId = Guid.Empty;
                        var afResults = AFManager.Configure(Destination.Destination.ServerName, Destination.Destination.DatabaseName, RackConfiguration, MyConfigRecords,
                            RackConfiguration.PIServerName, RackConfiguration.RackRootName, InstrumentRootPath, SetpointRackService.RackVersion, RackConfiguration.AFRackAlias);

                        // Item1 is the rack id; a null result or an Empty id means the hierarchy
                        // was not built, the state stays Configuring, and the outer finally calls
                        // Start.
                        if (afResults.IsNotNull() && afResults.Item1 != Guid.Empty)
                        {
                            RackId = afResults.Item1;
                            AFManager.SetJobStatus(RackConfiguration.IsJobAware, RackConfiguration.RackRootName);
                            // Each measurement that has an exception-deviation PI tag gets that
                            // tag's setting on the standard deviation service.
                            var exceptionDeviationSettings = GetExceptionDeviationSettings(afResults.Item1, MyConfigRecords);
                            foreach (var exceptionDeviationSetting in exceptionDeviationSettings)
                            {
                                ExceptionDeviationService.SetMeasurementException(exceptionDeviationSetting.Key,
                                                                                  exceptionDeviationSetting.Value);
                            }

                            // Adaptive Compression or Aperture Based
                            if (MyExceptionDeviationSetting != null)
                            {
                                // Built only once, so later configures keep the same instance and
                                // its IsActive flag, which UpdateInner can also change.
                                if (adaptiveExceptionDeviationService.IsNull())
                                {
                                    adaptiveExceptionDeviationService = new ExceptionDeviationService(SetpointRackService, SetpointRackEvents, MyExceptionDeviationSetting, MyTransientDetection, "PI Adaptive")
                                                                        {
                                                                            IsActive = IsAdaptiveCompression,
                                                                            AdaptiveRecalculationRateInMinutes = AdaptiveRecalculationRateInMinutes
                                                                        };
                                }
                                adaptiveExceptionDeviationService.Initialize(MyConfigRecords, true);
                            }
                            // Every processor receives the same LastValueTimestamp dictionary and
                            // both deviation services; the adaptive one is null while no
                            // collector-wide exception-deviation setting has ever been present.
                            DataProcessors.Each(dp => dp.Initialize(MyConfigRecords, adaptiveExceptionDeviationService, ExceptionDeviationService, LastValueTimestamp, AFManager));
                            var currentProviderServer = Provider.GetServerName();
                            var currentProviderDatabase = Provider.GetDatabaseName();
                            var newProviderServer = Destination.Destination.ServerName;
                            var newProviderDatabase = Destination.Destination.DatabaseName;

                            // Server and database names compare without regard to case; only a
                            // real change reconnects the provider, otherwise the existing provider
                            // is re-initialized. The cast throws if Provider is not an AFProvider,
                            // and the outer catch turns that into a fault.
                            if ((string.Compare(currentProviderServer, newProviderServer, true, CultureInfo.CurrentCulture) != 0) ||
                                (string.Compare(currentProviderDatabase, newProviderDatabase, true, CultureInfo.CurrentCulture) != 0))
                            {
                                Provider.Connect(new Database
                                {
                                    DatabaseName = newProviderDatabase,
                                    ServerName = newProviderServer
                                });
                            }
                            else
                            {
                                ((AFProvider)Provider).ReInitialize();
                            }
                            // Runs after the provider is ready, because it reads PI server time
                            // and writes through RackId.
                            InitializeForSimulator();
                            Log.AtInfo("Completed building AF Hierarchy: ");
                            // Only this path reaches Collecting, which also keeps the outer
                            // finally from calling Start.
                            SetState(RackConfigurationState.Collecting, false);
                        }
                        else
                            Log.AtError("Failed to get rack info");
                    }
                    else
                        Log.AtWarning("Got empty config");
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(lockName);
                }
            }
            catch (Exception ex)
            {
                // Formats a translated message naming the collector for the fault.
                var message = string.Format("RackStatus_GetConfiguration".Translate(), DisplayName);
                ex.Log("Failed to configure");
                SetInFault(message, ex);
            }
            finally
            {
                // Any attempt that ends neither collecting, faulted nor removing, including an
                // empty configuration or a failed rack lookup, calls Start.
                if (GetStatus().State != RackConfigurationState.InError && GetStatus().State != RackConfigurationState.Collecting && GetStatus().State != RackConfigurationState.Removing)
                {
                    Log.AtInfo("Did not configure.  Start collector");
                    Start();
                }
            }
        }

        /// <summary>
        /// When the rack's system record has the simulator enabled, writes 0 as a reset value to
        /// both event sequence number attributes at the current PI server time. The explicit cast
        /// throws if the record with RackId is not a SystemRecord; when no record matches, nothing
        /// is written.
        /// </summary>
        private void InitializeForSimulator()
        {
            var rack = (SystemRecord)MyConfigRecords.FirstOrDefault(rec => rec.Id == RackId);
            if (rack.IsNotNull() && rack.SimulatorEnabled)
            {
                var now = GetPiServerTime();
                List<TimeSeriesData> values = new List<TimeSeriesData>() 
                {
                    new TimeSeriesData(new CacheId(RackId, DataReference.ResetValue) {Attribute="Alarm Event Sequence Number"}, Range<DateTime>.Create(now, now), now)
                    {
                        Points = new List<NormevexValue>() {new NormevexValue(now, 0, (uint)DataStatus.Valid)}
                    },
                    new TimeSeriesData(new CacheId(RackId, DataReference.ResetValue) {Attribute="System Event Sequence Number"}, Range<DateTime>.Create(now, now), now)
                    {
                        Points = new List<NormevexValue>() {new NormevexValue(now, 0, (uint)DataStatus.Valid)}
                    }
                };
                WriteData(values, true);
            }
        }

        /// <summary>
        /// Walks the AF manager's tag map for the rack, keyed by measurement id, and for each
        /// ExceptionDeviation tag reads the setting stored on the PI point. When a collector-wide
        /// setting exists, its alternate exception deviation for that measurement is copied onto
        /// the tag's setting. Tags that carry no setting are left out, and a second such tag for
        /// the same measurement overwrites the first.
        /// </summary>
        protected IDictionary<Guid, IExceptionDeviation> GetExceptionDeviationSettings(Guid rackId, IList<Record> configRecords)
        {
            IDictionary<Guid, IExceptionDeviation> returnValue = new Dictionary<Guid, IExceptionDeviation>();

            var piTagManager = new PiTagManager(CodePage);
            foreach (KeyValuePair<Guid, IDictionary<SetpointTagType, OSIsoft.AF.PI.PIPoint>> piTagEntry in AFManager.GetTagMap(rackId))
            {
                foreach (KeyValuePair<SetpointTagType, OSIsoft.AF.PI.PIPoint> tagEntry in piTagEntry.Value)
                {
                    if (tagEntry.Key == SetpointTagType.ExceptionDeviation)
                    {
                        Measurement measurement = configRecords.FirstOrDefault(r => r is Measurement && r.Id == piTagEntry.Key) as Measurement;
                        // A tag whose measurement is not in the configuration is read with an
                        // Empty type id.
                        SetpointTagInformation exceptionDeviationSetting = piTagManager.GetPiTagInformation(tagEntry.Value, measurement.IsNotNull() ? measurement.TypeId : Guid.Empty);
                        if (exceptionDeviationSetting.ExceptionDeviationSetting != null)
                        {
                            if (MyExceptionDeviationSetting != null)
                            {
                                IExceptionDeviation exDev = MyExceptionDeviationSetting.CreateExceptionDeviation(measurement, configRecords);
                                if (exDev != null)
                                {
                                    exceptionDeviationSetting.ExceptionDeviationSetting.AlternateExceptionDeviation = exDev.AlternateExceptionDeviation;
                                }
                            }

                            returnValue[piTagEntry.Key] = exceptionDeviationSetting.ExceptionDeviationSetting;
                        }
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Faults only once: InError is set before the status samples are written, so if that write
        /// fails and WriteData calls SetErrorState again, this check ends the nesting. Every status
        /// id then gets value 0 and the AF manager is marked in error.
        /// </summary>
        protected virtual void SetInFault(string errorMessage, Exception ex)
        {
            if (GetStatus().State != RackConfigurationState.Removing && GetStatus().State != RackConfigurationState.InError)
            {
                ex.Log("Set in fault");
                SetState(RackConfigurationState.InError, false, ex.Message);

                WriteStatusSamples(StatusList, 0);
                AFManager.SetInError();
            }
        }

        /// <summary>
        /// Finds the first simulated-data channel whose name contains the system status marker,
        /// then the measurement under it with Index 2, and returns that measurement's id; Empty
        /// when either is missing.
        /// </summary>
        private Guid GetLinkStatusId(IList<Record> configRecords)
        {
            var linkStatusId = Guid.Empty;
            var statusChannel = configRecords.FirstOrDefault(ch =>
                {
                    var channel = ch as Channel;
                    return channel.IsNotNull() && channel.TypeId == Channel.SimulatedDataChannelType && channel.Name.Contains(Channel.SystemStatusChannelNameId);
                });

            if (statusChannel.IsNotNull())
            {
                var linkStatusMeasurement = configRecords.FirstOrDefault(rec => rec is Measurement && ((rec as Measurement).ParentId == statusChannel.Id) && (rec as Measurement).Index == 2) as Measurement;
                if (linkStatusMeasurement.IsNotNull())
                {
                    Log.AtInfo("Setting DataLink Status for index: " + linkStatusMeasurement.Index + " Id: " + linkStatusMeasurement.Id);
                    linkStatusId = linkStatusMeasurement.Id;
                }
            }
            return linkStatusId;
        }

        /// <summary>
        /// Non-data cycle: only processes AF jobs with false, where a data cycle passes true and
        /// then collects.
        /// </summary>
        protected override void ProcessInner()
        {
            AFManager.ProcessJobs(false);
        }

        protected override void ProcessDataInner()
        {
            AFManager.ProcessJobs(true);
            CollectData();
        }

        /// <summary>
        /// Adopts every AF destination in the list, the last one winning, and returns true when any
        /// adopted destination or the new rack configuration differs from the current one. Names
        /// compare without case, so database plant1 replacing Plant1 on the same server gives false
        /// but still replaces Destination. A null rackConfig keeps the current configuration and
        /// uses RackId for the support check; rackCollectionInfo only toggles adaptive compression
        /// once the adaptive service exists.
        /// </summary>
        protected virtual bool UpdateInner(IList<AdapterDatabase> destinations,
                                            RackCollectionConfiguration rackConfig,
                                            RackJobConfiguration rackCollectionInfo)
        {
            var isUpdated = false;
            if (destinations.IsNotNull())
            {
                var rackId = rackConfig.IsNotNull() ? rackConfig.Id : RackId;
                foreach (var database in destinations)
                {
                    if (IsSupportedInner(rackId, database, destinations))
                    {
                        if (database.DatabaseType == DatabaseType.AF)
                        {
                            isUpdated |= string.Compare(database.DatabaseName, Destination.Destination.DatabaseName, true, CultureInfo.CurrentCulture) != 0 || !(0 == string.Compare(database.ServerName, Destination.Destination.ServerName, true, CultureInfo.CurrentCulture));

                            Log.AtInfo("Setting new af destination: " + database.DatabaseName + " Is updated: " + isUpdated);
                            Destination = new AFDestination(database);
                        }
                    }
                }
            }

            if (rackConfig.IsNotNull())
            {
                isUpdated |= !AdapterService.RackConfigIsSame(RackConfiguration, rackConfig);
                Log.AtInfo("Updating rack config (" + isUpdated + ")");
                RackConfiguration = rackConfig;
            }

            if (rackCollectionInfo.IsNotNull() && adaptiveExceptionDeviationService.IsNotNull())
            {
                adaptiveExceptionDeviationService.IsActive = rackCollectionInfo.IsAdaptiveCompression;
            }

            return isUpdated;
        }
        /// <summary>
        /// Re-applies PI point attributes from each point's instrumenttag attribute through the tag
        /// resolver, then calls Start unless removing; with no resolver nothing is reset and Start
        /// is not called.
        /// </summary>
        protected override void ResetInner()
        {
            var tagManager = new PiTagManager(CodePage);
            if (Resolver.IsNotNull())
            {
                // parse the data strings for all pi tags
                foreach (var piPointList in AFManager.GetTagMap(RackId))
                {
                    var rec = MyConfigRecords.FirstOrDefault(configRecord =>
                                                                {
                                                                    var ret = false;
                                                                    if (configRecord is Measurement)
                                                                    {
                                                                        ret = configRecord.Id == piPointList.Key;
                                                                    }
                                                                    return ret;
                                                                }) as Measurement;
                    foreach (var piPoint in piPointList.Value)
                    {
                        var point = piPoint.Value;
                        var instrTag = point.GetAttribute("instrumenttag");
                        if (instrTag.IsNotNull())
                        {
                            // Points whose id is not a measurement in the configuration are reset
                            // with an Empty id.
                            tagManager.ResetAttributes(rec.IsNotNull() ? rec.Id : Guid.Empty, instrTag.ToString(), MyConfigRecords, point, Resolver);
                        }
                    }
                }

                if (GetStatus().State != RackConfigurationState.Removing)
                {
                    Log.AtInfo("Collector reset.  Start collector");
                    Start();
                }
            }
        }

        /// <summary>
        /// Status samples are written before LastValueTimestamp is cleared, since
        /// WriteStatusSamples places them using that dictionary; in the other order nothing would
        /// be written.
        /// </summary>
        protected override void DisposeInner()
        {
            Log.AtInfo("Deleting rack");
            Stop();
            WriteStatusSamples(StatusList, 0);
            LastValueTimestamp.Clear();
            DataProcessors.Clear();
            MyConfigRecords.Clear();
        }

        protected override IComponentStatus GetComponentStatus()
        {
            return this;
        }

        /// <summary>
        /// Collection timestamps come from the provider's server clock in universal time, not from
        /// the local clock.
        /// </summary>
        protected DateTime GetPiServerTime()
        {
            return Provider.GetServerTimeUniversal();
        }

        /// <summary>
        /// For each status id that already has a written value, writes statusValue one millisecond
        /// after its latest timestamp; ids never written are skipped. Example: a latest value at
        /// 10:00:00.000 gives a sample at 10:00:00.001. A connection failure ends here, after
        /// WriteData has already faulted the collector.
        /// </summary>
        private void WriteStatusSamples(IList<Guid> statusList, uint statusValue)
        {
            IList<TimeSeriesData> adjustedSamples = new List<TimeSeriesData>();
            if (statusList.IsNotNull())
            {
                foreach (var id in statusList)
                {
                    Tuple<long, DateTime> latestSampleInfo;
                    if (LastValueTimestamp.TryGetValue(id, out latestSampleInfo))
                    {
                        //Increment by 1 ms to make sure it is after the latest
                        var newTicks = new DateTime(latestSampleInfo.Item2.Ticks + TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
                        adjustedSamples.Add(new TimeSeriesData(new CacheId(id, DataReference.HasStatus), Range<DateTime>.Create(newTicks, newTicks), newTicks)
                        {
                            Points = new List<NormevexValue>() { new NormevexValue(newTicks, statusValue, (uint)DataStatus.Valid) }
                        });
                    }
                }
            }
            if (adjustedSamples.Count > 0)
            {
                try
                {
                    WriteData(adjustedSamples, true);
                }
                catch (SetpointPiConnectionException)
                {
                    // WriteData has logged it and set the error state; this runs while
                    // disposing or faulting, so the connection error goes no further.
                }
            }
        }

        /// <summary>
        /// Returns the AF manager's write duration, or 0.0 when the write failed. A
        /// MissingFieldException sends the collector to Unconfigured, an InvalidOperationException
        /// only marks the AF manager in error, and any other exception faults the collector; of
        /// those, only a SetpointPiConnectionException reaches the caller.
        /// </summary>
        protected double WriteData(IList<TimeSeriesData> data, bool isCompressed, bool toBeReplaced = false)
        {
            var writeDuration = 0.0;
            try
            {
                writeDuration = AFManager.WriteData(RackId, data, isCompressed, toBeReplaced, DisplayName);
            }
            catch (MissingFieldException missingExc)
            {
                missingExc.Log("Failed to write data to PI.  Need to reconfigure");
                SetState(RackConfigurationState.Unconfigured, false);
            }
            catch (InvalidOperationException invExc)
            {
                invExc.Log("Failed to write data to PI. Need to restart the AFManager");
                AFManager.SetInError();
            }
            catch (Exception ex)
            {
                ex.Log("Failed to write data to PI.  IsCompressed: " + isCompressed + " ReplaceValues: " + toBeReplaced);
                SetErrorState(ex);
                if (ex is SetpointPiConnectionException)
                {
                    throw;
                }
            }
            return writeDuration;
        }

        /// <summary>
        /// Skips the cycle while the shared queue holds MaxProcessingSnapshotsInQueue tasks or
        /// more. Otherwise reads new rack data and, when any arrived, counts, processes and
        /// enqueues it, then reports lastSnapshotTimestamp as processed.
        /// </summary>
        private void CollectData()
        {
            var snapshot = new List<Record>();
            if (collectionQueue.Count < MaxProcessingSnapshotsInQueue)
            {
                collectionQueueSkippedCount = 0;
                var rackData = GetRackData();
                if (rackData.Count > 0)
                {
                    snapshot.Append(rackData);
                    if (snapshot.Count > 0)
                    {
                        GatherSnapshotRackCollectionDiagnostics(snapshot);
                        // snapshotCounter has already been advanced, so with a counter of 5 the
                        // retrieval diagnostic shows 5 and the snapshot is enqueued as 6.
                        EnqueueSnapshot(snapshot, snapshotCounter);
                    }
                    ProcessedDataTimestamp(lastSnapshotTimestamp);
                }
            }
            else
            {
                collectionQueueSkippedCount++;
                Log.AtWarning("PI Data Queue is full (" + collectionQueueSkippedCount + "). Try increasing the parameter: MaxProcessingSnapshotsInQueue (" + MaxProcessingSnapshotsInQueue + ")");
            }
        }

        /// <summary>
        /// Reads up to MaxNumberOfRackSnapshotsToRetrieveAtATime buffered snapshots from
        /// lastSnapshotTimestamp onward, gathers their records into one list and moves the mark to
        /// the newest snapshot time seen, so the next call continues from there; older snapshot
        /// times never move it back.
        /// </summary>
        private IList<Record> GetRackData()
        {
            var rackData = new List<Record>();
            var snapshotRecords = SetpointRackService.GetBufferedData(lastSnapshotTimestamp, DateTime.MaxValue, MaxNumberOfRackSnapshotsToRetrieveAtATime);

            foreach (var rec in snapshotRecords)
            {
                if (rec.SnapshotTime > lastSnapshotTimestamp)
                    lastSnapshotTimestamp = rec.SnapshotTime;

                rackData.Append(rec.SnapshotRecords);
            }

            Core.Client.Diagnostics.AppendMinMaxAverage(DisplayName + " SnapshotsRetrievedAtATime", snapshotRecords.Count, true);

            return rackData;
        }

        /// <summary>
        /// Post-increments snapshotCounter and restarts it at 0 once the value taken reaches
        /// long.MaxValue - 10, so it never overflows. After such a wrap the snapshot is enqueued as
        /// 0, which is not above processedSnapshotCounter, so ProcessSnapshot counts it once as out
        /// of order.
        /// </summary>
        private void GatherSnapshotRackCollectionDiagnostics(IList<Record> data)
        {
            unchecked
            {
                var localSnapshotCounter = snapshotCounter++;
                if (localSnapshotCounter >= long.MaxValue - 10)
                {
                    snapshotCounter = 0;
                }

                Core.Client.Diagnostics.Set(DisplayName + " SnapshotCounterRetrieved", localSnapshotCounter, null, true, DiagnosticHelpers.SENDMETHOD.Hourly);
                Core.Client.Diagnostics.IncrementResetMapBy(DisplayName + " SnapshotsRetrievedFromRack", 1);
                Core.Client.Diagnostics.IncrementResetMapBy(DisplayName + " RecordCountFromRack", data.Count);
            }

        }

        /// <summary>
        /// Processes the snapshot at once on the calling thread, then queues up to two write tasks,
        /// one for compressed and one for uncompressed values. The tasks are created unstarted, so
        /// they run only when a consumer of collectionQueue starts them.
        /// </summary>
        private void EnqueueSnapshot(IEnumerable<Record> snapshot, long localSnapshotCounter)
        {
            var timestamp = GetPiServerTime();
            // Over the buffer limit, one queued task is taken out with a 1 ms wait and dropped
            // without running, so its data is never written; the diagnostic counts it.
            if (collectionQueue.Count > snapshotBufferCount)
            {
                Task oldestTask;
                collectionQueue.TryTake(out oldestTask, 1);
                Core.Client.Diagnostics.IncrementResetMapBy(DisplayName + " SnapshotsRemoved", 1);
            }

            Core.Client.Diagnostics.AppendMinMaxAverage(DisplayName + " SnapshotQueueBackLog", collectionQueue.Count, true);
            Core.Client.Diagnostics.Set(DisplayName + " SnapshotQueueBackLog (Current)", collectionQueue.Count, null, true, DiagnosticHelpers.SENDMETHOD.Hourly);
            IList<TimeSeriesData> compressedValues = new List<TimeSeriesData>();
            IList<TimeSeriesData> uncompressedValues = new List<TimeSeriesData>();
            // timestamp serves as the queue time for the lag diagnostic; the second server-time
            // read is the current time for the obsolete-data check.
            ProcessSnapshot(snapshot, timestamp, GetPiServerTime(), localSnapshotCounter, compressedValues, uncompressedValues);

            if (compressedValues.Count > 0)
            {
                collectionQueue.TryAdd(new Task(() =>
                                                    {
                                                        try
                                                        {
                                                            var writeTime = WriteData(compressedValues, true);
                                                            // A successful write clears a failure stored by an
                                                            // earlier task.
                                                            PIConnectionException = null;
                                                            Core.Client.Diagnostics.AppendMinMaxAverage(DisplayName + " WritingCompressedDataInSeconds", writeTime, true);
                                                            Core.Client.Diagnostics.IncrementResetMapBy(DisplayName + " CompressedDataWritingCount", 1);

                                                        }
                                                        catch (SetpointPiConnectionException exception)
                                                        {
                                                            PIConnectionException = exception;
                                                        }
                                                    }));
            }

            if (uncompressedValues.Count > 0)
            {
                collectionQueue.TryAdd(new Task(() =>
                                                    {
                                                        try
                                                        {
                                                            var writeTime = WriteData(uncompressedValues, false);
                                                            PIConnectionException = null;
                                                            Core.Client.Diagnostics.AppendMinMaxAverage(DisplayName + " WritingUncompressedDataInSeconds", writeTime, true);
                                                            Core.Client.Diagnostics.IncrementResetMapBy(DisplayName + " UncompressedDataWritingCount", 1);

                                                        }
                                                        catch (SetpointPiConnectionException exception)
                                                        {
                                                            PIConnectionException = exception;
                                                        }
                                                    }));
            }

            // Raises a connection failure from an earlier write task on the collecting thread,
            // after this snapshot's tasks are already queued; it stays stored until a later write
            // succeeds.
            if (PIConnectionException.IsNotNull())
                throw PIConnectionException;

        }
        /// <summary>
        /// Filters the snapshot and fills both output lists through DoSnapshotProcessing, then
        /// updates diagnostics; a removing collector returns with the lists untouched. With
        /// currentTime on the 10th and the oldest processed value on the 2nd, the gap exceeds seven
        /// days and ObsoleteDataException is thrown, though the lists are already filled. When no
        /// processor reported a range, minTimestamp stays MaxValue and that check cannot fire.
        /// </summary>
        public void ProcessSnapshot(IEnumerable<Record> snapshot, DateTime queueTime, DateTime currentTime, long localSnapshotCounter, IList<TimeSeriesData> compressedValues, IList<TimeSeriesData> uncompressedValues, bool doPostProcessing = true)
        {
            if (GetStatus().State == RackConfigurationState.Removing)
            {
                return;
            }
            var minTimestamp = DateTime.MaxValue;
            var maxTimestamp = DateTime.MinValue;

            DoSnapshotProcessing(snapshot, compressedValues, uncompressedValues, doPostProcessing, ref minTimestamp, ref maxTimestamp);

            var now = currentTime;
            if (now - obsoleteDataSpan > minTimestamp)
            {
                throw new ObsoleteDataException(now, minTimestamp);
            }

            // A number not above the last processed one is only counted; processing still goes
            // ahead and the mark moves to the new number, even downward.
            if (localSnapshotCounter <= processedSnapshotCounter)
            {
                Core.Client.Diagnostics.IncrementResetMapBy(DisplayName + " SnapshotsOutOfOrder", 1);
            }
            processedSnapshotCounter = localSnapshotCounter;
            Core.Client.Diagnostics.Set(DisplayName + " SnapshotCounterProcessed", localSnapshotCounter, null, true, DiagnosticHelpers.SENDMETHOD.Hourly);
            // The lag compares the local clock with queueTime, which came from the PI server
            // clock.
            Core.Client.Diagnostics.AppendMinMaxAverage(DisplayName + " ProcessSnapshotLagInSeconds", (DateTime.Now.ToLocalTime() - queueTime.ToLocalTime()).TotalSeconds, true);
            Core.Client.Diagnostics.IncrementResetMapBy(DisplayName + " CompressedValuesWritten", compressedValues.Sum(v => v.Points.Count));
            Core.Client.Diagnostics.IncrementResetMapBy(DisplayName + " UncompressedValuesWritten", uncompressedValues.Sum(v => v.Points.Count));
            // MinValue means no processor reported an end time, so no heartbeat is published.
            if (maxTimestamp != DateTime.MinValue)
            {
                Core.Client.Diagnostics.Set(DisplayName + " RackHeartbeat", maxTimestamp.Ticks, null, true, DiagnosticHelpers.SENDMETHOD.Hourly);
            }
            Core.Client.Diagnostics.IncrementResetMapBy(DisplayName + " SnapshotsProcessed", 1);
        }

        /// <summary>
        /// The adaptive service, when present, filters first and the standard service second; every
        /// processor sees the same filtered records, appends to the shared output lists and reports
        /// a range, and the ranges merge into one min and max. Local copies stand in for the ref
        /// parameters because a lambda cannot capture ref parameters.
        /// </summary>
        private void DoSnapshotProcessing(IEnumerable<Record> snapshot, IList<TimeSeriesData> compressedValues, IList<TimeSeriesData> uncompressedValues, bool doPostProcessing, ref DateTime minTimestamp, ref DateTime maxTimestamp)
        {
            IList<Record> recordList = snapshot.ToList();
            if (adaptiveExceptionDeviationService.IsNotNull()) //must evaluate exception for every received data point, so ensure to call regardless if collecting on transient bit
            {
                recordList = adaptiveExceptionDeviationService.ProcessAllData(recordList);
            }
            var dataToProcess = ExceptionDeviationService.ProcessAllData(recordList);
            var minTime = minTimestamp;
            var maxTime = maxTimestamp;
            var currentTime = GetPiServerTime();

            DataProcessors.Each(dp =>
            {
                var resultRange = dp.ProcessData(dataToProcess, compressedValues, uncompressedValues, DisplayName, false);
                if (resultRange.Start < minTime)
                    minTime = resultRange.Start;

                if (resultRange.End > maxTime)
                    maxTime = resultRange.End;
            });

            // Post-processing runs only when some processor widened the range; otherwise min stays
            // MaxValue and max MinValue, so the test fails. Example: ranges 10:00 to 10:05 and
            // 09:58 to 10:01 merge to 09:58 to 10:05.
            if (doPostProcessing && (minTime <= maxTime))
            {
                DataProcessors.Each(dp => dp.PostProcessData(new Range<DateTime>(minTime, maxTime), compressedValues, uncompressedValues, DisplayName));
            }

            minTimestamp = minTime;
            maxTimestamp = maxTime;
        }

        #endregion
    }
}
