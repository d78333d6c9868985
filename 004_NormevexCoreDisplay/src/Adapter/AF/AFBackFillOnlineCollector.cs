/*
 * Runs a backfill collector that pulls data from a remote rack through a data connector and a file
 * transfer connector. It waits on the collectors it depends on. Whenever one raises
 * HasConfiguredEvent while this collector is not Suspended, it requests Suspending, and
 * ConfigureInner proceeds only when there are no dependencies or all of them are Online.
 * Configuration comes from the rack service. An HD-enabled SystemRecord leads to connecting both
 * connectors, initializing exception deviation and processors, subscribing to disconnects and
 * queuing backfill ranges; otherwise the remote connector is disconnected. Collection range events
 * call RecheckCollectionRange, and failures or disconnects set Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Collection;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Service;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.Time;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public class AFBackFillOnlineCollector : AFBackFillCollector
    {
// ReSharper disable once InconsistentNaming
        protected IRemoteConnector RemoteConnector;
// ReSharper disable once InconsistentNaming
        protected IRemoteFileTransferConnector RemoteFileTransferConnector;
        /// <summary>
        /// Collectors that must all be Online before this collector configures; this is checked in
        /// ConfigureInner.
        /// </summary>
        protected IList<ICollector> dependOnTheseCollectors = new List<ICollector>();

        public AFBackFillOnlineCollector(Guid rackConfigId
            , RackConfigurationState initialState
            , SetpointPiAFManager piAfManager
            , int pollRate
            , string name
            , IRemoteConnector remoteConnector
            , IRemoteFileTransferConnector remoteFileTransferConnector
            , IBufferedDataRetrieval afDataRetrieval
            , IAFPIWrapper piWrapper
            , ICollectionRangeService afCollectionRange
            , ICollectionRangeServiceEvents collectionRangeEvents
            , ISetpointRackRecord rackService
            , ISetpointRackRecordEvents rackEvents
            , IExceptionDeviationHelper excDevHelper
            , ITransientDetection transientDetector, ITagResolver resolver
            , IEnumerable<ICollector> baseCollectors
            , IEnumerable<ICollectorEvents> baseCollectorEvents)
            : base(rackConfigId, initialState, piAfManager, pollRate, name, afDataRetrieval, piWrapper, afCollectionRange, rackService, rackEvents, excDevHelper, transientDetector, resolver)
        {
            RemoteConnector = remoteConnector;
            RemoteFileTransferConnector = remoteFileTransferConnector;

            dependOnTheseCollectors = baseCollectors.ToList();
            foreach (var evt in baseCollectorEvents)
            {
                evt.HasConfiguredEvent += CollEventsOnHasConfiguredEvent;
            }


            // The collection range events may be null. Both the initialized and the
            // collecting-changed events call RecheckCollectionRange with the guid, and the bool
            // argument is ignored.
            if (collectionRangeEvents.IsNotNull())
            {
                collectionRangeEvents.InitializedEvent += RecheckCollectionRange;
                collectionRangeEvents.IsCollectingChangedEvent += (g, b) =>
                {
                    RecheckCollectionRange(g);
                };
            }
        }

        private void CollEventsOnHasConfiguredEvent()
        {
            // A collector that is already Suspended is left alone; any other state moves to
            // Suspending.
            if (GetStatus().State != RackConfigurationState.Suspended)
            {
                Log.AtInfo("Collector event: has configured.  Restart collector");
                SetState(RackConfigurationState.Suspending);
            }
        }

        protected override void ConfigureInner()
        {
            try
            {

                //Only configure if this collector is in a state where it makes sense and is not already configured
                if (GetStatus().State != RackConfigurationState.Error && GetStatus().State != RackConfigurationState.Online && GetStatus().State != RackConfigurationState.Configuring)
                {
                    // The ranges are reset before the dependency check, so they are cleared even
                    // when configuration then waits on dependencies.
                    BackFillRanges.Clear();
                    BackFillRangeCount = 0;
                    RangeBeingProcessed = Tuple.Create<Range<DateTime>, bool>(new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue), false);


                    // With two dependencies where one is still Configuring, nothing is configured,
                    // the state is unchanged, and the finally block calls Start unless the state
                    // is Suspended.
                    if (!dependOnTheseCollectors.Any() || dependOnTheseCollectors.All(c => c.Status.GetStatus().State == RackConfigurationState.Online))
                    {
                        Log.AtInfo("Configuring base backfill collector");
                        //Only configure if this collector is in a state where it makes sense
                        
                        SetState(RackConfigurationState.Configuring);

                        MyConfigRecords = SetpointRackService.GetConfig();

                        // With no SystemRecord, or one without HD enabled, the else branch
                        // disconnects, yet the state still becomes Online below.
                        var candRackRec = MyConfigRecords.OfType<SystemRecord>().FirstOrDefault();
                        //Good candidate is one that has a SystemRecord. We are using that Guid from the system record to create a path.
                        if (candRackRec.IsNotNull() && candRackRec.IsHDEnabled)
                        {
                            RackId = candRackRec.Id;
                            if (!AFManager.CanReplaceValues(RackId))
                            {
                                throw new NotSupportedException("PIServerNotSupportDeleteRange".Translate());
                            }

                            Log.AtInfo("Connecting to remote backfill source", Name);

                            // The data connector is connected before the file transfer connector.
                            // A failed connect or a null proxy raises TargetException, which the
                            // catch block turns into Error.
                            if (!RemoteConnector.Connect(GetConnectionString(), string.Empty, string.Empty,string.Empty, true, false) || RemoteConnector.DataProxy == null)
                            {
                                throw new TargetException("Could not connect to " + GetConnectionString());
                            }
                            
                            if (!RemoteFileTransferConnector.Connect(GetFileTransferConnectionString(), string.Empty, string.Empty, string.Empty, true, false) || RemoteFileTransferConnector.FileTransferProxy == null)
                            {
                                throw new TargetException("Could not connect to " + GetFileTransferConnectionString());
                            }

                            ExceptionDeviationService.Initialize(MyConfigRecords, IsAdaptiveData);

                            foreach (var dp in DataProcessors)
                            {
                                dp.Initialize(MyConfigRecords, null, ExceptionDeviationService, LastValueTimestamp, AFManager);
                            }

                            // Subscribed only after both connections succeed; StopInner removes
                            // this handler.
                            RemoteConnector.HasDisconnectedEvent += ConnectionEventsHasDisconnectedEvent;

                            DataRetrieval = RemoteConnector.DataProxy;
                            FileDataRetrieval = RemoteFileTransferConnector.FileTransferProxy;

                            //Refresh the remote configuration
                            if (DataRetrieval.IsNotNull())
                            {
                                DataRetrieval.GetConfiguration();
                            }
                            if (FileDataRetrieval.IsNotNull())
                            {
                                FileDataRetrieval.GetFiles(CrashFileTypes.ConfigurationData, Guid.Empty, DateTime.UtcNow, DateTime.UtcNow);
                            }

                            string rackName = RackConfiguration.AFRackAlias.IsNotNullOrEmpty() ? RackConfiguration.AFRackAlias : candRackRec.RackName;
                            // rackName is captured as a local, but RackId is read from the field
                            // each time the delegate runs; false is passed where the offline
                            // collector passes true.
                            CheckRackRanges = () =>
                            {
                                GetBackFillRanges(RackId, rackName, false);
                            };

                            CheckRackRanges();
           
                        }
                        else
                        {
                            RemoteConnector.Disconnect();
                        }

                        // Reached on both branches, so a rack without an HD-enabled system record
                        // is still marked Online.
                        SetState(RackConfigurationState.Online);
                    }
                }

            }
            catch (Exception ex)
            {
                var msg = "Failed to configure AF Backfiller: " + ex.Message;
                ex.Log(msg, DisplayName);
                SetState(RackConfigurationState.Error, false, msg);
            }
            finally
            {
                if (GetStatus().State != RackConfigurationState.Error && GetStatus().State != RackConfigurationState.Online && GetStatus().State != RackConfigurationState.Suspended)
                {
                    Log.AtInfo("Did not configure.  Start collector");
                    Start();
                }
            }
        }

        protected override void StopInner()
        {
            // Unsubscribing before the base stop keeps a disconnect raised during or after
            // stopping from setting Error.
            RemoteConnector.HasDisconnectedEvent -= ConnectionEventsHasDisconnectedEvent;

            base.StopInner();

            FileDataRetrieval = null;
            DataRetrieval = null;
        }

        protected void ConnectionEventsHasDisconnectedEvent()
        {
            //The serial server sits and monitors the Collectors and sets the state based on results
            //We can not halt without a restart, lets just set our state and wait till the serial server 
            //comes around to attempt recovery
            var msg = "Rack has disconnected";
            // Only the state changes here; the connectors and retrieval sources are left in place.
            SetState(RackConfigurationState.Error,false, msg);
        }
    }
}
