/*
 * Creates the AF collectors for a rack and runs the snapshot work they queue. For an online rack,
 * each AF destination gets one AFCollector, plus one AFBackfillOnlineCollector when reading from
 * HD is enabled. All of them are configured from this creator's settings at the time Create is
 * called. Every AFCollector receives the same collectionQueue, and a single long-running consumer
 * started by the constructor drains it. That consumer runs each queued task to completion before
 * taking the next, so snapshot processing is serialised across all racks served by one creator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Client;
using Normevex.Core.Client.Services;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Services;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Collection;
using Exocortex.DSP;
using Normevex.Core.Service;

namespace Normevex.CoreDisplay.Services
{
    public class AFCollectorCreator : ICollectorCreator
    {
        public int HeartbeatRateWatchdogMultiplier { get; set; }

        IProvider provider;
        IStore templateStore;
        SetpointPiAFManager afManager;
        ITagResolver tagResolver;
        int collectionRate;

        /// <summary>
        /// Shared by every AFCollector this instance creates; in this class, PushDataToPI is its
        /// only consumer.
        /// </summary>
        BlockingCollection<Task> collectionQueue = new BlockingCollection<Task>();
        public int HeartbeatRate { get; set; }
        public int EventBufferCount { get; set; }
        public int SnapshotBufferCount { get; set; }
        public int RackDropoutMinuteTolerance { get; set; }
        public int CollectionFaultTolerance { get; set; }
        public int MaxNumberOfRackSnapshotsToRetrieveAtATime { get; set; }
        public bool NoCompressionInTransient { get; set; }
        public bool NoCompressionInSteadyState { get; set; }
        public String InstrumentRootPath { get; set; }

        // Used in Offline rack
        IExceptionDeviationHelper exceptionDevHelper;
        ITransientDetection transientDetHelper;
        IBufferedDataRetrieval afDataRetrieval;
        IAFPIWrapper afPiWrapper;
        ICollectionRangeService afCollectionRangeService;

        // Backfill settings
        public Int32 MaxNumberOfMinutesToQuery { get; set; }
        public Int32 MaxBackfillIntervals { get; set; }
        public Int32 CheckBackfillRangesIntervalInMinutes { get; set; }
        public int CodePage { get; set; }

        public AFCollectorCreator(IProvider provider, IStore templateStore, ITagResolver tagResolver, 
            IExceptionDeviationHelper excDevHelper, ITransientDetection transDetHelper, int collectionRate,
            IBufferedDataRetrieval afDataRetrieval, IAFPIWrapper piWrapper, ICollectionRangeService afCollectionRange,
            SetpointPiAFManager afManager)
        {
            this.provider = provider;
            this.templateStore = templateStore;
            this.tagResolver = tagResolver;
            // These defaults can be changed through the public properties; Create reads the
            // properties when it builds collectors, so a change only applies to collectors built
            // afterwards.
            this.HeartbeatRate = 60000;
            this.HeartbeatRateWatchdogMultiplier = 10;
            this.EventBufferCount = 1000;
            this.SnapshotBufferCount = 1000;
            this.RackDropoutMinuteTolerance = 5;
            this.CollectionFaultTolerance = 10;
            this.MaxNumberOfRackSnapshotsToRetrieveAtATime = 15;

            this.MaxBackfillIntervals = 1000;
            this.MaxNumberOfMinutesToQuery = 30;
            this.CheckBackfillRangesIntervalInMinutes = 10;
            this.NoCompressionInTransient = true;
            this.NoCompressionInSteadyState = false;

            this.exceptionDevHelper = excDevHelper;
            this.transientDetHelper = transDetHelper;
            this.collectionRate = collectionRate;
            this.afDataRetrieval = afDataRetrieval;
            this.afPiWrapper = piWrapper;
            this.afCollectionRangeService = afCollectionRange;

            this.afManager = afManager;
            // Defaults to the code page of Encoding.Default, which on .NET Framework is the
            // system's ANSI code page.
            this.CodePage = System.Text.Encoding.Default.CodePage;

            // PushDataToPI blocks on the queue, so it is handed to a long-running task; calling it
            // inline would keep the constructor from returning.
            Task.Factory.StartLongRunning(PushDataToPI);
        }

        public Boolean IsSupported(Guid rackId, AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations)
        {
            // Only the destination's type decides support; the rack id and the matching list are
            // not consulted.
            return destination.DatabaseType == DatabaseType.AF;
        }

        public int GetCollectorCount(RackCollectionConfiguration rackConfiguration)
        {
            // Mirrors Create for an online rack: one AFCollector per AF destination, plus a
            // backfill collector when reading from HD is enabled.
            if (!rackConfiguration.IsReadFromHDEnabled)
            {
                return 1;
            }
            else
            {
                return 2;
            }
        }

        public IList<ICollector> Create(AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations, RackCollectionConfiguration rackConfiguration, RackJobConfiguration rackCollectionInfo, ISetpointRackRecord dataRecordService, ISetpointRackRecordEvents dataRecordEvents, IBufferedDataWriter onlineStorageDataWriter, IBufferedDataRetrieval onlineStorageDataReader, ISetpointRackBufferEvents bufferEvents)
        {
            IList<ICollector> collectors = new List<ICollector>();

            // Collectors are built for each AF entry in matchingDestinations, so two AF entries
            // with HD reading enabled yield four collectors.
            IEnumerable<AdapterDatabase> databases = matchingDestinations.Where(dest => dest.DatabaseType == DatabaseType.AF);
            foreach (AdapterDatabase targetDatabase in databases)
            {
                // Offline racks get no collectors from this creator.
                if (!rackConfiguration.IsOfflineRack)
                {
                    var collectionAssembly = Assembly.GetExecutingAssembly();
                    string collectionAssemblyPath = collectionAssembly.Location;
                    System.IO.Path.GetDirectoryName(collectionAssemblyPath);

                    // A rack that is not currently collecting still gets a collector, but in the
                    // ReadyHistoryOnly state instead of Ready; each collector gets its own
                    // AFDestination wrapper around the same target database.
                    collectors.Add(new AFCollector(rackConfiguration.Id, dataRecordService, dataRecordEvents, this.collectionQueue, this.exceptionDevHelper, this.transientDetHelper, SnapshotBufferCount, rackCollectionInfo.IsCollecting ? RackConfigurationState.Ready : RackConfigurationState.ReadyHistoryOnly, afManager, collectionRate, tagResolver, "AFCollector".Translate(), "AF")
                    {
                        IsAdaptiveCompression = rackCollectionInfo.IsAdaptiveCompression,
                        Destination = new AFDestination(targetDatabase),
                        TemplateStore = templateStore,
                        Provider = provider,
                        RackConfiguration = rackConfiguration,
                        MaxNumberOfRackSnapshotsToRetrieveAtATime = MaxNumberOfRackSnapshotsToRetrieveAtATime,
                        InstrumentRootPath = this.InstrumentRootPath,
                        NoCompressionInTransient = this.NoCompressionInTransient,
                        NoCompressionInSteadyState = this.NoCompressionInSteadyState,
                        CodePage = CodePage,
                    });

                    if (rackConfiguration.IsReadFromHDEnabled)
                    {
                        collectors.Add(new AFBackfillOnlineCollector(rackConfiguration.Id, rackCollectionInfo.IsCollecting ? RackConfigurationState.Ready : RackConfigurationState.ReadyHistoryOnly, afManager, collectionRate, "AFBackfillCollector".Translate(), new RemoteConnector(), new RemoteFileConnector(), afDataRetrieval, afPiWrapper, afCollectionRangeService, dataRecordService, dataRecordEvents)
                        {
                            Destination = new AFDestination(targetDatabase),
                            TemplateStore = templateStore,
                            Provider = provider,
                            RackConfiguration = rackConfiguration,
                            InstrumentRootPath = this.InstrumentRootPath,
                            MaxBackfillIntervals = this.MaxBackfillIntervals,
                            MaxNumberOfMinutesToQuery = this.MaxNumberOfMinutesToQuery,
                            CheckBackfillRangesIntervalInMinutes = this.CheckBackfillRangesIntervalInMinutes
                        });
                    }
                }
            }

            return collectors;
        }

        private void PushDataToPI()
        {
            // GetConsumingEnumerable blocks while the queue is empty and ends only once adding is
            // completed and the queue is drained, so this loop is the consumer thread's whole
            // life.
            foreach (Task snapshotTask in this.collectionQueue.GetConsumingEnumerable())
            {
                try
                {
                    // RunSynchronously executes the task on this thread, so queued tasks must be
                    // created unstarted; a task that has already started throws, and the catch
                    // below logs it.
                    double snapShotProcessTicks = Core.Log.It(LogAt.Verbose, "Overall Snapshot", () => snapshotTask.RunSynchronously()).TotalMilliseconds;

                    // The elapsed milliseconds are divided by 1000 to match the seconds in the
                    // statistic's name; for example, 2500 ms is recorded as 2.5.
                    Diagnostics.AppendMinMaxAverage("Snapshot Processing Time (s)", snapShotProcessTicks / 1000.0d, true);
                }
                catch (Exception ex)
                {
                    // Failures are logged and the loop continues, so one bad snapshot does not
                    // stop processing of later ones.
                    ex.Log("Failed to push data to pi");
                }
            }
        }
    }
}
