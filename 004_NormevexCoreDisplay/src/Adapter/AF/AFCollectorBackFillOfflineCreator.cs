/*
 * Builds offline backfill collectors that read a rack's archived history files and write them to
 * AF destinations. Create pairs each ArchiveFolder destination with a link destination whose
 * ServerName and DatabaseName parse as GUIDs equal to the rack's Id and the AF destination's Id.
 * IsSupported accepts only such an ArchiveBackFillFileFolder link, and only when the AF
 * destination it names is among the matching destinations. A collector is made only when the rack
 * is offline and the AF manager reports the destination initialized. The settings properties are
 * copied onto each collector when Create runs, so they must be set before that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Collection;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public class AFCollectorBackFillOfflineCreator : ICollectorCreator
    {
        private readonly IStore templateStore;
        private readonly ITagResolver tagResolver;
        private readonly SetpointPiAFManager afManager;
        private readonly int collectionRate;
        private readonly IBufferedDataRetrieval afDataRetrieval;
        private readonly IAFPIWrapper afPiWrapper;
        private readonly ICollectionRangeService afCollectionRangeService;
        private readonly IFileTimeHelper fileNameTimeHelper;
        private readonly IFileTimeHelper fileContentTimeHelper;
        private readonly IProvider provider;
        private readonly IExceptionDeviationHelper excDevHelper;
        private readonly ITransientDetection transientDetector;

        public AFCollectorBackFillOfflineCreator(IStore templateStore, ITagResolver tagResolver, SetpointPiAFManager afManager, IBufferedDataRetrieval afDataRetrieval, IAFPIWrapper piWrapper, ICollectionRangeService afCollectionRange,
            int collectionRate, IFileTimeHelper nameTime, IFileTimeHelper contentTime, IProvider provider, IExceptionDeviationHelper exceptionDeviationHelper, ITransientDetection transientDetection)
        {
            this.templateStore = templateStore;
            this.tagResolver = tagResolver;
            excDevHelper = exceptionDeviationHelper;
            transientDetector = transientDetection;
            this.afManager = afManager;
            this.collectionRate = collectionRate;
            this.afDataRetrieval = afDataRetrieval;
            afPiWrapper = piWrapper;
            afCollectionRangeService = afCollectionRange;
            fileNameTimeHelper = nameTime;
            fileContentTimeHelper = contentTime;
            this.provider = provider;

            // Defaults for the backfill limits. MaxProcessingSnapshotsInQueue and
            // MaxNumberOfRackSnapshotsToRetrieveAtATime are not set here, so they stay 0 unless
            // the caller assigns them.
            MaxBackFillIntervals = 1000;
            MaxNumberOfMinutesToQuery = 30;
            CheckBackFillRangesIntervalInMinutes = 10;
            AdaptiveRecalculationRateInMinutes = 1;
        }

        public int MaxNumberOfMinutesToQuery { get; set; }
        public int MaxBackFillIntervals { get; set; }
        public int CheckBackFillRangesIntervalInMinutes { get; set; }
        public int MaxProcessingSnapshotsInQueue { get; set; }
        public int AdaptiveRecalculationRateInMinutes { get; set; }
        public int MaxNumberOfRackSnapshotsToRetrieveAtATime { get; set; }
        public bool IsAdministrator { get; set; }      

        /// <summary>
        /// Returns one collector per rack. Create can still return none, or one for each
        /// ArchiveFolder destination that has a link.
        /// </summary>
        public int GetCollectorCount(RackCollectionConfiguration rackConfiguration)
        {
            return 1;
        }

        /// <summary>
        /// Builds one AFBackFillOfflineCollector for each ArchiveFolder destination in
        /// matchingDestinations that has a matching link destination, provided the rack is offline
        /// and the AF manager is initialized.
        /// </summary>
        public IList<ICollector> Create(AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations, RackCollectionConfiguration rackConfiguration,
            RackJobConfiguration rackCollectionInfo, ISetpointRackRecord dataRecordService, ISetpointRackRecordEvents dataRecordEvents,
            IBufferedDataWriter onlineStorageDataWriter, IBufferedDataRetrieval onlineStorageDataReader, ISetpointRackBufferEvents bufferEvents)
        {
            var creators = new List<ICollector>();
            var archiveDestinations = matchingDestinations.Where(dest => dest.DatabaseType == DatabaseType.ArchiveFolder);
            foreach (AdapterDatabase afDest in archiveDestinations)
            {
                // Local copy of the loop variable for the lambda below, so each search compares
                // against this iteration's destination.
                AdapterDatabase afDest1 = afDest;
                AdapterDatabase matchingArcDestination = matchingDestinations.FirstOrDefault(
                    dest =>
                    {
                        Guid parsedDestServerName;
                        Guid parsedDestDbName;
                        bool isMatch = false;
                        // A link destination stores GUIDs as text. For rack R and AF destination
                        // A, the ServerName must parse to R and the DatabaseName must parse to A.
                        // Destinations whose names do not parse are skipped.
                        if (Guid.TryParse(dest.ServerName, out parsedDestServerName) && Guid.TryParse(dest.DatabaseName, out parsedDestDbName))
                        {
                            isMatch = parsedDestServerName == rackConfiguration.Id && parsedDestDbName == afDest1.Id;
                        }
                        return isMatch;
                    });

                // Online racks get no collector from this creator, even when a link exists.
                if (matchingArcDestination != null && rackConfiguration.IsOfflineRack)
                {
                    // Hack - not sure how to get directory info without passing in the full path
                    System.Reflection.Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                    string file = thisExe.Location;
                    // The folder of the running assembly is passed to IsInitialized below.
                    string directory = System.IO.Path.GetDirectoryName(file);
                    var setpointArchiveLibrary = new Normevex.Core.Service.Adapter.File.ArchiveReaderCreator();
                    var archive = new Normevex.Core.Service.CMSHistoricalDatabase(fileNameTimeHelper, fileContentTimeHelper, setpointArchiveLibrary, "AFCollectorBackfillOffline".Translate());
                    // The rack's XC database name is passed as both arguments.
                    archive.Initialize(rackConfiguration.XCDatabaseName, rackConfiguration.XCDatabaseName);
                    // When initialization fails, no collector is added for this destination and
                    // the error branch logs it.
                    if (afManager.IsInitialized(afDest.ServerName, afDest.DatabaseName, directory, rackConfiguration))
                    {
                        // The state is Online when the rack job is collecting and OnlineOffline
                        // otherwise. The collector name fills the translated template with the
                        // rack's XC database name.
                        var backFiller = new AFBackFillOfflineCollector(rackConfiguration.Id, rackCollectionInfo.IsCollecting ? RackConfigurationState.Online : RackConfigurationState.OnlineOffline,
                            afManager, collectionRate, string.Format("AFCollectorBackfillOffline".Translate(), rackConfiguration.XCDatabaseName), afDataRetrieval, afPiWrapper, afCollectionRangeService,
                            archive, afDest, excDevHelper, transientDetector, tagResolver)
                        {
                            // The values are copied when the collector is created. Changing this
                            // creator's properties later does not affect collectors already built.
                            Destination = new AFDestination(afDest),
                            TemplateStore = templateStore,
                            RackConfiguration = rackConfiguration,

                            InstrumentRootPath = this.InstrumentRootPath,
                            Provider = provider,

                            MaxBackFillIntervals = MaxBackFillIntervals,
                            MaxNumberOfMinutesToQuery = MaxNumberOfMinutesToQuery,
                            CheckBackFillRangesIntervalInMinutes = CheckBackFillRangesIntervalInMinutes,
                            MaxNumberOfRackSnapshotsToRetrieveAtATime = MaxNumberOfRackSnapshotsToRetrieveAtATime,
                            MaxProcessingSnapshotsInQueue = MaxProcessingSnapshotsInQueue,
                            AdaptiveRecalculationRateInMinutes = AdaptiveRecalculationRateInMinutes,
                            IsAdministrator = IsAdministrator
                        };
                        creators.Add(backFiller);
                    }
                    else
                    {
                        Log.AtError("Failed to create AF Collector (Offline back filler) for " + afDest.ServerName + "\\" + afDest.DatabaseName, "", "");
                    }
                }
            }
            return creators;
        }

        /// <summary>
        /// Example: a destination of type ArchiveBackFillFileFolder whose ServerName parses to
        /// rackId and whose DatabaseName parses to A is supported only when matchingDestinations
        /// holds a destination with Id A of type ArchiveFolder. Any failed parse or missing match
        /// returns false.
        /// </summary>
        public bool IsSupported(Guid rackId, AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations)
        {
            bool isSupported = false;
            Guid parsedServerName;

            if ((destination.DatabaseType == DatabaseType.ArchiveBackFillFileFolder) && (Guid.TryParse(destination.ServerName, out parsedServerName) && parsedServerName == rackId))
            {
                Guid matchingDestId;
                if (Guid.TryParse(destination.DatabaseName, out matchingDestId))
                {
                    var matchingDest = matchingDestinations.FirstOrDefault(dest => dest.Id == matchingDestId);
                    if (matchingDest != null)
                    {
                        isSupported = matchingDest.DatabaseType == DatabaseType.ArchiveFolder;
                    }
                }
            }

            return isSupported;
        }
        public string InstrumentRootPath { get; set; }
    }
}
