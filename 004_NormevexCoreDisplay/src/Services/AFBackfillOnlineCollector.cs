using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Collection;
using Normevex.Core.Collection.Exceptions;
using Normevex.Core.Domain;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Interfaces;
using OSIsoft.AF.Asset;
using System;
using System.Linq;
using System.Reflection;
using Normevex.Core.Client.Interfaces;
using Normevex.Core.DataTranslator;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// AF Backfill collector that reads from crash remote servers for backfilling data
    /// </summary>
    public class AFBackfillOnlineCollector : AFBackfillCollector
    {
        protected IRemoteConnector remoteConnector;
        protected IRemoteFileTransferConnector remoteFileTransferConnector;

        public AFBackfillOnlineCollector(Guid rackConfigId, RackConfigurationState initialState, SetpointPiAFManager piAfManager, int pollRate, string name, IRemoteConnector remoteConnector, 
            IRemoteFileTransferConnector remoteFileTransferConnector, IBufferedDataRetrieval afDataRetrieval, IAFPIWrapper piWrapper, ICollectionRangeService afCollectionRange,
             ISetpointRackRecord rackService, ISetpointRackRecordEvents rackEvents)
            : base(rackConfigId, initialState, piAfManager, pollRate, name, afDataRetrieval, piWrapper, afCollectionRange, rackService, rackEvents)
        {
            this.remoteConnector = remoteConnector;
            this.remoteFileTransferConnector = remoteFileTransferConnector;
        }

        protected override void ConfigureInner()
        {
            try
            {
                // Unlike the offline variant, Disabled is not in this list, so a disabled
                // collector still runs the base configuration.
                if (GetStatus().State == RackConfigurationState.Running ||
                    GetStatus().State == RackConfigurationState.Faulted || GetStatus().State == RackConfigurationState.Configuring)
                {
                    //Nothing to do, we're faulted, or already configured
                    return;
                }

                Log.AtInfo("Configuring base backfill collector", Name);
                base.ConfigureInner();

                backfillRanges.Clear();
                backfillRangeCount = 0;
                rangeBeingProcessed = Tuple.Create(new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue), false);

                // Only a successful base configuration leads to the remote setup. Any other state
                // skips it, leaving the state to the finally block.
                if(GetStatus().State == RackConfigurationState.Running)
                {
                    //Check to see if PI could support a delete range call; If there's no hope to every run this backfiller against the configured PI server,
                    //fail immediately so it doesn't consume PI interfaces slots forever and ever
                    if (!piWriter.CanReplaceValues)
                    {
                        //We cannot run this backfiller against this pi server, fail and try again on server restart
                        throw new NotSupportedException("PIServerNotSupportDeleteRange".Translate());
                    }
                    // Back in Configuring until the remote setup finishes. A failure after this
                    // point ends up in Faulted.
                    SetState(RackConfigurationState.Configuring);

                    //Ensure the remote connections are closed so we don't end up with 2 connections if we re-configure
                    remoteConnector.Disconnect();

                    // FirstOrDefault gives null when there is no SystemRecord, and the next line
                    // then throws. The catch block faults the collector.
                    SystemRecord sysRec = (SystemRecord)configRecords.FirstOrDefault(rec => rec is SystemRecord);
                    // When HD is disabled, no remote connection is made, but the state still
                    // becomes Running.
                    if (sysRec.IsHDEnabled)
                    {
                        //Check our offline registers to determine what periods of time data should be retrieved for

                        Log.AtInfo("Connecting to remote backfill source", Name);
                        // A connect that reports success but leaves the proxy null is still
                        // treated as a failure.
                        if(!remoteConnector.Connect(GetConnectionString(), string.Empty, string.Empty, string.Empty) || remoteConnector.DataProxy == null)
                        {
                            throw new TargetException("Could not connect to " + GetConnectionString());
                        }

                        if(!remoteFileTransferConnector.Connect(GetFileTransferConnectionString(), string.Empty, string.Empty, string.Empty) ||
                            remoteFileTransferConnector.FileTransferProxy == null)
                        {
                            throw new TargetException("Could not connect to " + GetFileTransferConnectionString());
                        }

                        // After this, a remote disconnect moves the collector straight to Faulted.
                        remoteConnector.HasDisconnectedEvent += ConnectionEvents_HasDisconnectedEvent;
                        this.dataRetrieval = remoteConnector.DataProxy;
                        this.fileRetrieval = remoteFileTransferConnector.FileTransferProxy;

                        // Both results are discarded. These calls only make sure the proxies
                        // answer before any backfill ranges are computed.
                        this.dataRetrieval.GetConfiguration();
                        this.fileRetrieval.GetFiles(CrashFileTypes.AggregateCrashFiles, Guid.Empty, DateTime.UtcNow, DateTime.UtcNow).ToList();

                        CheckRackRanges = () => GetBackfillRanges(sysRec.Id, sysRec.RackName, false);
                        CheckRackRanges();

                    }

                    //Now that we are configured, we need to set our state up for running so that DataReceived will know how to handle the data that it receives
                    SetState(RackConfigurationState.Running);
                }
            }
            catch (Exception ex)
            {
                string lastError = "Failed to configure AF Backfiller: " + ex.Message;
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

        protected override void StopInner()
        {
            base.StopInner();
            fileRetrieval = null;
            dataRetrieval = null;
        }

        protected void ConnectionEvents_HasDisconnectedEvent()
        {
            string reason = "Rack has disconnected";
            // Faulted is excluded from the automatic Start in ConfigureInner, so a disconnect
            // stays faulted until the state is changed elsewhere.
            SetState(RackConfigurationState.Faulted, false, reason);
        }
    }
}
