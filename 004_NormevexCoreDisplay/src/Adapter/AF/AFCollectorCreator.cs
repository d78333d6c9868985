/*
 * Creates live AF collectors for online racks and, when reading from the rack's HD is enabled, a
 * backfill collector tied to each live one. The constructor starts a long-running consumer that
 * drains one BlockingCollection of tasks shared by every AFCollector this creator makes. Those
 * collectors therefore queue snapshot tasks that all run one at a time on that consumer. The
 * service path turns an adapter device record into a destination, a rack configuration and a rack
 * job, then feeds them through the same Create used by the adapter path. Settings properties are
 * read when Create runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Collection;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// Builds the live AF collector for each online rack and AF destination. A second,
    /// history-reading backfill collector is added when reading from the rack's HD is enabled.
    /// As the service's collector creator it reads the rack's destination and configuration from
    /// the adapter device's AF settings.
    /// </summary>
    public class AFCollectorCreator : ICollectorCreator, IServiceCollectorCreator
    {
        #region Fields

        private readonly IAFProvider provider;
        private readonly IStore templateStore;
        private readonly SetpointPiAFManager afManager;
        private readonly ITagResolver tagResolver;
        private readonly IExceptionDeviationHelper exceptionDevHelper;
        private readonly ITransientDetection transientDetHelper;
        private readonly int collectionRate;
        private readonly IBufferedDataRetrieval afDataRetrieval;
        private readonly IAFPIWrapper afPiWrapper;
        private readonly ICollectionRangeService afCollectionRangeService;
        private readonly ICollectionRangeServiceEvents afCollectionRangeServiceEvents;
        /// <summary>
        /// The single queue shared by all AFCollectors made here. Tasks added to it are run
        /// synchronously, in order, by PushDataToPI.
        /// </summary>
        private readonly BlockingCollection<Task> collectionQueue = new BlockingCollection<Task>();

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AFCollectorCreator"/> class.
        /// </summary>
        /// <param name="provider">The provider.</param>
        public AFCollectorCreator(IProvider provider, IStore templateStore, ITagResolver tagResolver, IExceptionDeviationHelper excDevHelper, ITransientDetection transDetHelper,
            int collectionRate, IBufferedDataRetrieval afDataRetrieval, IAFPIWrapper piWrapper, ICollectionRangeService afCollectionRange, ICollectionRangeServiceEvents afCollectionRangeEvents,
            SetpointPiAFManager afManager)
        {
            // The explicit cast throws InvalidCastException when the given provider does not
            // implement IAFProvider.
            this.provider = (IAFProvider)provider;
            this.templateStore = templateStore;
            this.tagResolver = tagResolver;

            // Defaults for the heartbeat, buffer and tolerance settings. Of these, Create only
            // passes SnapshotBufferCount on, as the AFCollector buffer size.
            HeartbeatRate = 60000;
            HeartbeatRateWatchdogMultiplier = 10;
            EventBufferCount = 1000;
            SnapshotBufferCount = 1000;
            RackDropoutMinuteTolerance = 5;
            CollectionFaultTolerance = 10;

            // Defaults for the snapshot and backfill limits. They are copied onto collectors in
            // Create.
            MaxNumberOfRackSnapshotsToRetrieveAtATime = 15;
            AdaptiveRecalculationRateInMinutes = 1;
            MaxProcessingSnapshotsInQueue = 10;
            MaxBackFillIntervals = 1000;
            MaxNumberOfMinutesToQuery = 30;
            CheckBackFillRangesIntervalInMinutes = 10;
            NoCompressionInTransient = true;
            NoCompressionInSteadyState = false;
            exceptionDevHelper = excDevHelper;
            this.transientDetHelper = transDetHelper;
            this.collectionRate = collectionRate;
            this.afDataRetrieval = afDataRetrieval;
            afPiWrapper = piWrapper;
            afCollectionRangeService = afCollectionRange;
            afCollectionRangeServiceEvents = afCollectionRangeEvents;

            this.afManager = afManager;
            // Records the code page of the process's default encoding and hands it to each
            // AFCollector.
            CodePage = Encoding.Default.CodePage;

            // Starts the queue consumer as soon as the creator exists. Nothing in this class
            // completes the queue, so the consumer keeps waiting for new tasks.
            Task.Factory.StartLongRunning(this.PushDataToPI);
        }

        /// <summary>
        /// Accepts only ArchiveFolder destinations. ArchiveBackFillFileFolder link destinations are
        /// not accepted here.
        /// </summary>
        public bool IsSupported(Guid rackId, AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations)
        {
            return destination.DatabaseType == DatabaseType.ArchiveFolder;
        }

        public int GetCollectorCount(RackCollectionConfiguration rackConfiguration)
        {
            // The count applies to each destination. Create returns this many collectors for every
            // ArchiveFolder destination of an online rack and none for an offline rack. For
            // example, two AF destinations with HD reading enabled yield four collectors.
            return rackConfiguration.IsReadFromHDEnabled ? 2 : 1;
        }

        public IList<ICollector> Create(AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations, RackCollectionConfiguration rackConfiguration, RackJobConfiguration rackCollectionInfo,
            ISetpointRackRecord dataRecordService, ISetpointRackRecordEvents dataRecordEvents, IBufferedDataWriter onlineStorageDataWriter, IBufferedDataRetrieval onlineStorageDataReader,
            ISetpointRackBufferEvents bufferEvents)
        {
            var creators = new List<ICollector>();
            // The destination argument itself is not used for selection; every ArchiveFolder entry
            // in matchingDestinations gets its own collectors.
            var archiveDestinations = matchingDestinations.Where(dest => dest.DatabaseType == DatabaseType.ArchiveFolder);
            foreach (AdapterDatabase afDest in archiveDestinations)
            {
                // this is to separate driver that shouldn't run (eg xcdata)
                if (!rackConfiguration.IsOfflineRack)
                {
                    // The live collector receives the shared collectionQueue, so its snapshot work
                    // runs on this creator's consumer. The state is Online when the job is
                    // collecting and OnlineOffline otherwise. The "AF" type string matches the
                    // first id returned by GetSupportedCollectorIds.
                    var collector = new AFCollector(rackConfiguration.Id, dataRecordService, dataRecordEvents, collectionQueue, exceptionDevHelper, transientDetHelper, SnapshotBufferCount,
                        rackCollectionInfo.IsCollecting ? RackConfigurationState.Online : RackConfigurationState.OnlineOffline, afManager, collectionRate,
                        tagResolver, rackConfiguration.IPAddress.FormatIpAddress(), "AF")
                    {
                        IsAdaptiveCompression = rackCollectionInfo.IsAdaptiveCompression,
                        AdaptiveRecalculationRateInMinutes = AdaptiveRecalculationRateInMinutes,

                        Destination = new AFDestination(afDest),
                        TemplateStore = templateStore,
                        Provider = provider,
                        RackConfiguration = rackConfiguration,

                        MaxNumberOfRackSnapshotsToRetrieveAtATime = MaxNumberOfRackSnapshotsToRetrieveAtATime,
                        MaxProcessingSnapshotsInQueue = MaxProcessingSnapshotsInQueue,
                        InstrumentRootPath = this.InstrumentRootPath,
                        NoCompressionInTransient = this.NoCompressionInTransient,
                        NoCompressionInSteadyState = this.NoCompressionInSteadyState,

                        CodePage = CodePage
                    };

                    creators.Add(collector);

                    if (rackConfiguration.IsReadFromHDEnabled)
                    {
                        // A new remote connector and remote file connector are created for each
                        // backfill collector.
                        var onlineConnector = new RemoteConnector();
                        var remoteFileProvider = new RemoteFileConnector();
                        // The backfiller gets the live collector just created, both as a collector
                        // and as an event source, so each backfiller is bound to the live
                        // collector for the same destination.
                        var backFiller = new AFBackFillOnlineCollector(rackConfiguration.Id, rackCollectionInfo.IsCollecting ? RackConfigurationState.Online : RackConfigurationState.OnlineOffline,
                            afManager, collectionRate, rackConfiguration.IPAddress.FormatIpAddress(), onlineConnector, remoteFileProvider, afDataRetrieval, afPiWrapper, afCollectionRangeService,
                            afCollectionRangeServiceEvents, dataRecordService, dataRecordEvents, exceptionDevHelper, transientDetHelper, tagResolver, new List<ICollector> { collector },
                            new List<ICollectorEvents> { collector })
                        {
                            Destination = new AFDestination(afDest),
                            TemplateStore = templateStore,
                            Provider = provider,
                            RackConfiguration = rackConfiguration,

                            InstrumentRootPath = this.InstrumentRootPath,

                            MaxBackFillIntervals = MaxBackFillIntervals,
                            MaxNumberOfMinutesToQuery = MaxNumberOfMinutesToQuery,
                            CheckBackFillRangesIntervalInMinutes = CheckBackFillRangesIntervalInMinutes,

                            MaxProcessingSnapshotsInQueue = MaxProcessingSnapshotsInQueue,
                            MaxNumberOfRackSnapshotsToRetrieveAtATime = MaxNumberOfRackSnapshotsToRetrieveAtATime,

                            AdaptiveRecalculationRateInMinutes = AdaptiveRecalculationRateInMinutes,
                            IsAdministrator = IsAdministrator
                        };

                        creators.Add(backFiller);
                    }
                }
            }

            return creators;
        }

        /// <summary>
        /// A rack device whose AF destination is active.
        /// </summary>
        public bool IsSupported(Guid deviceId, AdapterDeviceRecordView device)
        {
            // Convert.ToBoolean returns false for a null AFActive value and throws FormatException
            // for text other than "True" or "False".
            return device.Device.DeviceTypeEnum == DeviceType.Vc8000 && Convert.ToBoolean(device["AFActive"]);
        }

        /// <summary>
        /// The device's settings as the AF destination, rack configuration and rack job that the
        /// migration made them from.
        /// </summary>
        public IList<ICollector> Create(AdapterDeviceRecordView device, ISetpointRackRecord dataRecordService, ISetpointRackRecordEvents dataRecordEvents, IBufferedDataWriter onlineStorageDataWriter,
            IBufferedDataRetrieval onlineStorageDataReader, ISetpointRackBufferEvents bufferEvents)
        {
            // Returns an empty list for a device that is not supported instead of throwing.
            if (!IsSupported(device.Id, device))
            {
                return new List<ICollector>();
            }

            // The destination is built with type ArchiveFolder so it passes both the filter in
            // Create and the check in the AFDestination constructor.
            var destination = new AdapterDatabase { ServerName = Convert.ToString(device["AFServerName"]), DatabaseName = Convert.ToString(device["AFDatabaseName"]), DatabaseType = DatabaseType.ArchiveFolder, IsActive = true };
            // The rack is marked offline when the device does not need connection protocols. In
            // that case the Create call below returns no collectors. IsRemoteDataSupported turns
            // on the backfill collector.
            var rackConfiguration = new RackCollectionConfiguration
            {
                Id = device.Id,
                RackName = Convert.ToString(device["DeviceName"]),
                IPAddress = Convert.ToString(device["DeviceIPAddress"]),
                Port = Convert.ToInt32(device["DevicePort"]),
                XCDatabaseName = Convert.ToString(device["XCFileDatabaseName"]),
                PIServerName = Convert.ToString(device["PIServerName"]),
                AFRackAlias = Convert.ToString(device["PIAlias"]),
                RackRootName = Convert.ToString(device["AFRootPath"]),
                IsJobAware = Convert.ToBoolean(device["AFTestStandMode"]),
                IsOfflineRack = !Convert.ToBoolean(device["DeviceNeedsConnectionProtocols"]),
                IsReadFromHDEnabled = Convert.ToBoolean(device["IsRemoteDataSupported"])
            };
            // Rack time setting is suppressed when SetTimeEnabled is false.
            var rackJob = new RackJobConfiguration
            {
                RackConfigurationId = device.Id,
                IsCollecting = Convert.ToBoolean(device["CollectionEnabled"]),
                IsAdaptiveCompression = Convert.ToBoolean(device["AdaptiveCompressionEnabled"]),
                IsSetRackTimeSuppressed = !Convert.ToBoolean(device["SetTimeEnabled"])
            };

            // Because the destination is the only matching destination, the device yields at most
            // one live collector and one backfill collector.
            return Create(destination, new List<AdapterDatabase> { destination }, rackConfiguration, rackJob, dataRecordService, dataRecordEvents, onlineStorageDataWriter, onlineStorageDataReader, bufferEvents);
        }

        /// <summary>
        /// The types of the collectors Create makes for the device: the live one, and the backfill
        /// one when reading from the rack's HD is enabled.
        /// </summary>
        public IList<string> GetSupportedCollectorIds(AdapterDeviceRecordView device)
        {
            // Only IsRemoteDataSupported is checked here. Unlike Create, this does not look at
            // AFActive or the offline flag.
            var ids = new List<string> { "AF" };
            if (Convert.ToBoolean(device["IsRemoteDataSupported"]))
            {
                ids.Add(Setpoint.Core.Strings.AFBackfillCollector);
            }

            return ids;
        }

        private void PushDataToPI()
        {
            // Blocks until a task is queued and then takes each one in order. One task finishes
            // before the next starts.
            foreach (var snapshotTask in collectionQueue.GetConsumingEnumerable())
            {
                try
                {
                    // Tasks must be queued unstarted, because RunSynchronously throws for a task
                    // that has already started. The elapsed time is recorded in seconds; for
                    // example, 2500 ms is recorded as 2.5.
                    Diagnostics.AppendMinMaxAverage("PI Snapshot Processing Time (s)", Log.It(LogAt.Info, "Overall Snapshot", () => snapshotTask.RunSynchronously()).TotalMilliseconds / 1000.0, true);
                    Diagnostics.IncrementResetMapBy("PI Snapshots Processed", 1);
                }
                catch (Exception ex)
                {
                    // Failures are logged and the loop continues, so one bad task does not stop
                    // the consumer. A failed task is not counted as processed.
                    ex.Log("Failed to push data to pi");
                }
            }
        }

        /// <summary>
        /// These settings are read at Create time, so changes apply only to collectors created
        /// afterward.
        /// </summary>
        public int HeartbeatRateWatchdogMultiplier { get; set; }
        public int HeartbeatRate { get; set; }
        public int EventBufferCount { get; set; }
        public int SnapshotBufferCount { get; set; }
        public int RackDropoutMinuteTolerance { get; set; }
        public int CollectionFaultTolerance { get; set; }
        public int MaxNumberOfRackSnapshotsToRetrieveAtATime { get; set; }
        public int AdaptiveRecalculationRateInMinutes { get; set; }
        public int MaxProcessingSnapshotsInQueue { get; set; }
        public bool NoCompressionInTransient { get; set; }
        public bool NoCompressionInSteadyState { get; set; }
        public string InstrumentRootPath { get; set; }
        public int MaxNumberOfMinutesToQuery { get; set; }
        public int MaxBackFillIntervals { get; set; }
        public int CheckBackFillRangesIntervalInMinutes { get; set; }
        public int CodePage { get; set; }
        public bool IsAdministrator { get; set; }
    }
}
