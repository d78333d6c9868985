using Normevex.Core;
using Normevex.Core.Collection;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.Core.Service.Status;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Normevex.Core.Client;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Creates/supports AFCollector backfiller objects
    /// </summary>
    public class AFCollectorBackfillOfflineCreator : ICollectorCreator
    {
        IStore templateStore;
        ITagResolver tagResolver;
        SetpointPiAFManager afManager;
        int collectionRate;
           IBufferedDataRetrieval afDataRetrieval;
        IAFPIWrapper afPiWrapper;
        ICollectionRangeService afCollectionRangeService;
        ICollectionRangeServiceEvents afCollectionRangeServiceEvents;
        IFileTimeHelper fileNameTimeHelper;
        IFileTimeHelper fileContentTimeHelper;
        IProvider provider;

        public AFCollectorBackfillOfflineCreator(IStore templateStore, ITagResolver tagResolver, SetpointPiAFManager afManager,
            IBufferedDataRetrieval afDataRetrieval, IAFPIWrapper piWrapper, ICollectionRangeService afCollectionRange, ICollectionRangeServiceEvents afCollectionRangeEvents, int collectionRate,  IFileTimeHelper nameTime, IFileTimeHelper contentTime, IProvider provider)
        {
            this.templateStore = templateStore;
            this.tagResolver = tagResolver;
            this.afManager = afManager;
            this.collectionRate = collectionRate;
            this.afDataRetrieval = afDataRetrieval;
            this.afPiWrapper = piWrapper;
            this.afCollectionRangeService = afCollectionRange;
            this.afCollectionRangeServiceEvents = afCollectionRangeEvents;
            this.fileNameTimeHelper = nameTime;
            this.fileContentTimeHelper = contentTime;
            this.provider = provider;

            // These are defaults only. The properties below can override them, and they are copied
            // into every collector this creator builds.
            this.MaxBackfillIntervals = 1000;
            this.MaxNumberOfMinutesToQuery = 30;
            this.CheckBackfillRangesIntervalInMinutes = 10;
        }

        /// <summary>
        /// The maximum amount of time (in minutes) to query for at one time when performing a backfill (if - for instance - we are backfilling days worth of data, we will only query for
        /// this maximum time at once, so that it doesn't take overnight to query PI through the AF file system
        /// </summary>
        public int MaxNumberOfMinutesToQuery
        {
            get;
            set;
        }

        /// <summary>
        /// The maximum number of intervals we will store in memory at a time to backfill - this should NEVER really get hit, but if this collector didn't have enough PI interfaces to service
        /// all active AF rack collectors, or was STARVED from low throughput tags for data, we could end up with a memory problem.  Thus this backfiller will STOP adding NEW backfill intervals
        /// to the "to backfill" list is we're at max!
        /// </summary>
        public int MaxBackfillIntervals
        {
            get;
            set;
        }

        /// <summary>
        /// The time period in minutes on which we will requery the database to see if we have any backfill registers that we need to process
        /// </summary>
        public int CheckBackfillRangesIntervalInMinutes
        {
            get;
            set;
        }

        /// <summary>
        /// The count is fixed at 1 per rack configuration. Create still returns one collector for
        /// each AFRack destination that has a matching backfill destination.
        /// </summary>
        public int GetCollectorCount(RackCollectionConfiguration rackConfiguration)
        {
            //Our offline creator always create 1 collector per rack config
            return 1;
        }

        public IList<ICollector> Create(AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations, RackCollectionConfiguration rackConfiguration, RackJobConfiguration rackCollectionInfo, ISetpointRackRecord dataRecordService, ISetpointRackRecordEvents dataRecordEvents, IBufferedDataWriter onlineStorageDataWriter, IBufferedDataRetrieval onlineStorageDataReader, ISetpointRackBufferEvents bufferEvents)
        {
            IList<ICollector> retVal = new List<ICollector>();
           // Each AFRack destination is paired with its backfill destination. The backfill
           // destination's ServerName holds the rack configuration id and its DatabaseName holds
           // the AF destination id, both as GUID text.
           IEnumerable<AdapterDatabase> afDestinations = matchingDestinations.Where(dest => dest.DatabaseType == DatabaseType.AFRack);

            foreach(AdapterDatabase afDest in afDestinations)
            {
               AdapterDatabase backfillDest = matchingDestinations.FirstOrDefault(dest =>
               {
                   bool isMatch = false;
                   Guid providerServerId = Guid.Empty;
                   Guid providerDBId = Guid.Empty;

                   // Entries whose names do not parse as GUIDs, such as ordinary server names,
                   // never match.
                   if (Guid.TryParse(dest.ServerName, out providerServerId) && Guid.TryParse(dest.DatabaseName, out providerDBId))
                   {
                       //Ok, these ids are guids; See if corresponds to the rack config this AF DB is backfilling!
                       isMatch = providerServerId == rackConfiguration.Id && providerDBId == afDest.Id;
                   }
                   return isMatch;
               });

                // Offline racks only. Online racks get nothing from this creator, even when a
                // matching destination exists.
                if (backfillDest != null && rackConfiguration.IsOfflineRack)
                {
                    Assembly executingAssembly = Assembly.GetExecutingAssembly();
                    string myPath = executingAssembly.Location;
                    // The directory of the executing assembly is passed to the AF manager's
                    // initialization check.
                    var myDirectory = System.IO.Path.GetDirectoryName(myPath);
                    //Create a historical database for the file retriever
                    CMSHistoricalDatabase cmsDatabase = new CMSHistoricalDatabase(fileNameTimeHelper,fileContentTimeHelper, "AFCollectorBackfillOffline".Translate());
                    //Create it using the database name, based off our assumption the folder name = database name
                    cmsDatabase.Initialize(rackConfiguration.XCDatabaseName, rackConfiguration.XCDatabaseName);

                    // When AF initialization fails, the destination is only logged and skipped.
                    // The returned list may then be empty.
                    if (this.afManager.IsInitialized(afDest.ServerName, afDest.DatabaseName, myDirectory, rackConfiguration))
                    {
                        // An IsCollecting rack starts out Enabled, and the first configure call
                        // then moves it on. A rack that is not collecting starts out Stopped.
                        retVal.Add(new AFBackfillOfflineCollector(rackConfiguration.Id, rackCollectionInfo.IsCollecting ? RackConfigurationState.Enabled : RackConfigurationState.Stopped,
                            this.afManager, this.collectionRate, string.Format("AFCollectorBackfillOffline".Translate(), rackConfiguration.XCDatabaseName), 
                            this.afDataRetrieval, this.afPiWrapper, this.afCollectionRangeService, this.afCollectionRangeServiceEvents, cmsDatabase, afDest)
                                { Destination = new AFDestination(afDest), TemplateStore = templateStore, RackConfiguration = rackConfiguration, InstrumentRootPath = this.InstrumentRootPath,
                                    Provider = provider, MaxBackfillIntervals = MaxBackfillIntervals, MaxNumberOfMinutesToQuery = MaxNumberOfMinutesToQuery, CheckBackfillRangesIntervalInMinutes = CheckBackfillRangesIntervalInMinutes});
                    }
                    else
                    {
                        Log.AtError("Failed to create AF Collector (Offline backfiller) for " + afDest.ServerName + "\\" + afDest.DatabaseName);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns true if the AFCollectorBackfiller (Offline variant) is supported for the given rack's destination/matchingDestinations
        /// </summary>
        /// <returns></returns>
        public bool IsSupported(Guid rackId,AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations)
        {
            // An AFRackBackfillOffline destination is supported only when its ServerName parses as
            // this rack's id. Its DatabaseName must also parse as the id of an AFRack entry in
            // matchingDestinations; any failed parse or missing entry returns false.
            bool supported = false;
            if (destination.DatabaseType == DatabaseType.AFRackBackfillOffline)
            {
                Guid destinationId;

                if (Guid.TryParse(destination.ServerName, out destinationId) && destinationId == rackId)
                {
                    Guid matchingDestId = Guid.Empty;
                    if (Guid.TryParse(destination.DatabaseName, out matchingDestId))
                    {
                        AdapterDatabase matchingDest = matchingDestinations.FirstOrDefault(dest => dest.Id == matchingDestId);
                        if (matchingDest != null)
                        {
                            supported = matchingDest.DatabaseType == DatabaseType.AFRack;
                        }
                    }
                }
               
            }

            return supported;
        }

        public string InstrumentRootPath
        {
            get;
            set;
        }
    }
}
