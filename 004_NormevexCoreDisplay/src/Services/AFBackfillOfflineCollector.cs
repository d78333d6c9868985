using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Interfaces;
using OSIsoft.AF.Asset;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core.Client.Interfaces;
using Normevex.Core.DataTranslator;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// AF Backfill collector that reads from Crash collector databases on the local hard drive (files that have been imported previously); THIS does NOT import files to the server, use
    /// off line collector for that
    /// </summary>
    public class AFBackfillOfflineCollector : AFBackfillCollector
    {
        /// <summary>
        /// Stores the CMS database we query from to get the data records we need to backfill
        /// </summary>
        protected CMSHistoricalDatabase cmsDatabase;

        /// <summary>
        /// The AF destination we need to backfill
        /// </summary>
        protected AdapterDatabase afDestination;

        /// <summary>
        /// Set to true if we were able to initialize the collection regions service
        /// </summary>
        protected bool isDestinationRangesInitialized;

        /// <summary>
        /// Constructs the OFFLINE backfiller for PI AF destinations.
        /// </summary>
        /// <param name="rackConfigId"></param>
        /// <param name="initialState"></param>
        /// <param name="piAfManager"></param>
        /// <param name="pollRate"></param>
        /// <param name="name"></param>
        /// <param name="afDataRetrieval"></param>
        /// <param name="piWrapper"></param>
        /// <param name="afCollectionRange"></param>
        /// <param name="afCollectionRangeEvents"></param>
        /// <param name="cmsDatabase"></param>
        /// <param name="afDestination"></param>
        public AFBackfillOfflineCollector(Guid rackConfigId, RackConfigurationState initialState, SetpointPiAFManager piAfManager, int pollRate, string name, IBufferedDataRetrieval afDataRetrieval, IAFPIWrapper piWrapper, ICollectionRangeService afCollectionRange, ICollectionRangeServiceEvents afCollectionRangeEvents, CMSHistoricalDatabase cmsDatabase, AdapterDatabase afDestination)
            :base(rackConfigId, initialState, piAfManager, pollRate, name, afDataRetrieval, piWrapper, afCollectionRange, null, null)
        {
            this.cmsDatabase = cmsDatabase;
            this.afDestination = afDestination;
            // The events source may be null, and then nothing subscribes. In that case the region
            // wait always times out and the collector never reaches Running from ConfigureInner.
            if(afCollectionRangeEvents != null)
            {
                afCollectionRangeEvents.InitializedEvent += AfCollectionRangeEvents_InitializedEvent;
            }
        }

        /// <summary>
        /// Closes the local database reader before the base teardown runs. cmsDatabase comes from
        /// the constructor and is assumed non-null here.
        /// </summary>
        protected override void DisposeInner()
        {
            cmsDatabase.CloseReader();
            base.DisposeInner();
        }

        private void AfCollectionRangeEvents_InitializedEvent()
        {
            isDestinationRangesInitialized = true;
        }

        /// <summary>
        /// Will return true if we were able to successfully retrieve existing collection regions before a timeout
        /// </summary>
        /// <returns></returns>
        protected bool WaitForCollectionRegionsToBeLoaded()
        {
            //Wait up to 10 seconds for the collection regions to be loaded
            const int numTimeoutSeconds = 10;
            // Polls once per second, so the caller blocks for at most about ten seconds. The loop
            // exits early as soon as the initialized event has set the flag.
            for (int i = 0; i < numTimeoutSeconds && !isDestinationRangesInitialized; i++)
            {
                System.Threading.Thread.Sleep(1000);
            }
            return isDestinationRangesInitialized;
        }
        protected override void ConfigureInner()
        {
            try
            {
                // Configuring is also in this list, so a configure call made while one is already
                // in progress returns at once. Disabled racks are never configured.
                if (GetStatus().State == RackConfigurationState.Running ||
                    GetStatus().State == RackConfigurationState.Faulted || GetStatus().State == RackConfigurationState.Configuring || GetStatus().State == RackConfigurationState.Disabled)
                {
                    //Nothing to do, we're disabled, faulted, or already configured
                    return;
                }

                SetState(RackConfigurationState.Configuring);
                // Cleared before Reset below so that only an initialized event raised after this
                // point lets the wait succeed.
                isDestinationRangesInitialized = false;
                //Get the configuration records from the cmsDatabase that we wish to backfill to
                configRecords = cmsDatabase.GetConfiguration();

                backfillRanges.Clear();
                backfillRangeCount = 0;
                // The in-progress range starts as the whole DateTime span with the flag set to
                // false, so no previous range carries into this configuration.
                rangeBeingProcessed = Tuple.Create(new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue), false);
                
                RemoteAggregateDatabaseFileCategorization fileRetrievalObj = new RemoteAggregateDatabaseFileCategorization();
                // The file map of the local database is registered under this rack's configuration
                // id, so file lookups resolve against previously imported files.
                fileRetrievalObj.AddOrUpdateItem(this.RackConfiguration.Id, cmsDatabase.FileMap);

                // Both retrieval sources point at local data here. StopInner clears them again.
                dataRetrieval = cmsDatabase;
                fileRetrieval = fileRetrievalObj;

                string symbolicPath = "Import";

                // "Import" is the symbolic path used when configuring the writer. A stored rack
                // version, if one is found and differs, reconfigures the writer later with that path.
                piWriter = afManager.Configure(configRecords, this.RackConfiguration.PIServerName, this.RackConfiguration.RackRootName, this.InstrumentRootPath, symbolicPath, this.RackConfiguration.AFRackAlias);
                // Backfill replaces stored values, so a destination that cannot replace them
                // faults the collector through the catch block below.
                if(!piWriter.CanReplaceValues)
                {
                    throw new NotSupportedException("PIServerNotSupportDeleteRange".Translate());
                }

//If we were connected to a different destination from what this offline collector should use, we need to re-initialize our connection
                string currentServerName = this.Provider.GetServerName();
                string currentDbName = this.Provider.GetDatabaseName();
                string destServerName = this.Destination.Destination.ServerName;
                string destDbName = this.Destination.Destination.DatabaseName;

                //If we were connected to a different destination than we need to backfill to, create a "provider" for the requested destination
                if (string.Compare(currentServerName, destServerName, true) != 0 ||
                    string.Compare(currentDbName, destDbName, true) != 0)
                {
                    // Server and database names are compared case-insensitively. Only a real
                    // mismatch opens a new connection; otherwise the existing AF provider is
                    // reinitialized.
                    this.Provider.Connect(new Normevex.Core.Domain.CMS.Database()
                    {
                        DatabaseName = destDbName,
                        ServerName = destServerName
                    });
                }
                else
                {
                    
                    ((AFProvider)this.Provider).ReInitialize();

                }

                // Reset must come before the wait, because the wait depends on the initialized
                // event that follows it.
                afCollectionRangeService.Reset();
                IList<Location> locations = this.Provider.GetElements(Guid.Empty, NormevexAFElementType.Rack);
                Location rack;
                // If the regions do not load in time, the state stays Configuring. The finally
                // block then calls Start, which is not blocked by the Configuring check.
                if (WaitForCollectionRegionsToBeLoaded())
                {
                    //Lookup the version info, so we can use the same symbolicPath we originally created the object with
                   
                    SystemRecord sysRec = (SystemRecord) configRecords.First(rec => rec is SystemRecord && ((rec as SystemRecord).RackName).IsNotNullOrEmpty());
                    // Passes true to mark this as the offline case. The online collector passes
                    // false for the same call.
                    CheckRackRanges = () => GetBackfillRanges(sysRec.Id, sysRec.RackName, true);
                    CheckRackRanges();

                    // The rack element is matched by name, ignoring case. First throws if the
                    // destination has no rack with that name.
                    rack = locations.First(loc => 0 == string.Compare(loc.Name, sysRec.RackName, true));
                    var version = Provider.GetAttributeValue(rack.AssetId, "Rack Version", Provider.GetServerTime());
                    if (version != null && version.ToString() != symbolicPath)
                    {
                        symbolicPath = version.ToString();
                        piWriter = afManager.Configure(configRecords, this.RackConfiguration.PIServerName, this.RackConfiguration.RackRootName, this.InstrumentRootPath, symbolicPath, this.RackConfiguration.AFRackAlias);
                    }

                    //Now that we are configured, we need to set our state up for running so that DataReceived will know how to handle the data that it receives
                    SetState(RackConfigurationState.Running);
                }

            }
            catch (Exception ex)
            {
                // Configuration failures never propagate to the caller. They are logged and
                // recorded as the Faulted state with this message.
                string lastError = "Failed to configure AF Backfiller (Offline): " + ex.Message;
                ex.Log(lastError, DisplayName);
                SetState(RackConfigurationState.Faulted, false, lastError);
            }
            finally
            {
                //Ok start the config if we don't have a P5 error
                if (GetStatus().State != RackConfigurationState.Faulted &&
                    GetStatus().State != RackConfigurationState.Running && GetStatus().State != RackConfigurationState.Stopped)
                {
                    Start();
                }
            }
        }

        protected override void StartInner()
        {
            //The base class does all the start we need
            base.StartInner();
        }

        protected override void StopInner()
        {
            base.StopInner();
            fileRetrieval = null;
            dataRetrieval = null;
        }

        /// <summary>
        /// The same rule as the creator's IsSupported. ServerName must parse as the rack id, and
        /// DatabaseName must parse as the id of a matching AFRack destination.
        /// </summary>
        protected override bool IsSupportedInner(Guid rackId, AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations)
        {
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

        /// <summary>
        /// Readiness is checked against the AF destination passed in at construction, not against
        /// the provider's current connection.
        /// </summary>
        protected override bool GetIsInitialized()
        {
            //Do base check
            return GetIsAfInitialized(afDestination.ServerName, afDestination.DatabaseName);
  
        }
    }
}
