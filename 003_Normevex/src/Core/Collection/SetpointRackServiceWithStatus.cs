/*
 * Hosts the setpoint rack service with link status reporting added on top. Adapter status records
 * that arrive as a stream are passed to the diagnostics channel for the front panel. Once started,
 * a poller regularly publishes one rack-to-adapter link status record. That record is flagged
 * faulty when rack snapshots have gone stale. The identifier used for the link status record is
 * looked up in the stored system configuration each time a new configuration arrives.
 */
using Autofac.Integration.Wcf;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using NCalc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Channel = Normevex.Core.Domain.Channel;
using Data = Normevex.Core.Domain.DataRecords.Data;
using static Normevex.Core.Client.DiagnosticHelpers;
using static Normevex.Core.Extensions.PreconditionExtensions;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;

namespace Normevex.Core.Collection
{
    [System.ServiceModel.ServiceBehaviorAttribute(InstanceContextMode = System.ServiceModel.InstanceContextMode.PerSession,
     ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true, 
     MaxItemsInObjectGraph = int.MaxValue)]
    public class SetpointRackServiceWithStatus : SetpointRackService, ISetpointRackLinkStatus
    {
        public SetpointRackServiceWithStatus(IStore onlineStore, 
            RackService baseRackService, 
            IRackEvents baseRackEvents, 
            Func<ISetpointRackEvents> clientFactory, 
            IDataTime dataTime,
            IPoller statusPoller)
            : base(baseRackService, baseRackEvents, clientFactory, dataTime)
        {
            this.statusPoller = statusPoller;
            this.onlineStore = onlineStore;
        }

        /// <summary>
        /// Keeps only the Data records from the stream and forwards them without forcing a send.
        /// Nothing is sent for an empty result, and any failure is logged and swallowed.
        /// </summary>
        public void SetStatus(Stream recordStream)
        {
            try
            {
                var dataList = recordStream.ToObjects().Where(rec => rec is Data).ToList().ConvertAll(rec => rec as Data );

                if (dataList.Any())
                {
                    Diagnostics.Set(Diagnostics.ADAPTERSTATUSES, dataList, forceSend: false, sendMethod: SENDMETHOD.FRONTPANEL_ONLY);    
                }
            }
            catch(Exception ex)
            {
                ex.Log("Failed to set status");
            }
        }

        public override void Start()
        {
            base.Start();

            // Without a poller the service still runs, but link status is never reported.
            if (statusPoller.IsNotNull())
                statusPoller.Loop(ReportRackToAdapterStatus);
        }

        private void ReportRackToAdapterStatus()
        {
            try
            {
                // The mask starts as Valid and picks up a fault flag only when the link looks
                // broken.
                uint InitialMask = (uint)DataStatus.Valid; 
                uint correctedSysMask = InitialMask;

                DateTime now = DateTime.Now;
                TimeSpan durationSinceLastUpdate = (now - myRackService.LastSnapshotRetrievalTimestamp);
                // For example, a snapshot retrieved 45 s ago exceeds the 30 s threshold, so
                // DataLinkFault is set.
                if (durationSinceLastUpdate > connectionBrokenTreshold)
                { 
                    correctedSysMask = correctedSysMask.SetFlag(DataStatus.DataLinkFault);
                }

                // Without a data time source no timestamp can be produced, so nothing is published
                // on this tick.
                if (dataTime.HasTime())
                {
                    // Until a configuration has supplied an id, myLinkStatusId is Guid.Empty.
                    var linkStatus = new Data
                    { 
                        Id = myLinkStatusId, 
                        Status = correctedSysMask,
                        Value = 0.0F, 
                        TimeStamp = dataTime.GetTime() 
                    };

                    Diagnostics.Set(Diagnostics.RACKTOADAPTERSTATUSES, 
                        new List<Data> { linkStatus }, 
                        forceSend: true, 
                        sendMethod: SENDMETHOD.ALL);
                }
            }
            catch(Exception ex)
            {
                ex.Log("Failed to report rack to adapter status");
            }
        }

        /// <summary>
        /// Looks for the first simulated-data channel whose name contains the system status marker.
        /// It then takes that channel's measurement with Index 1. The measurement's Id is returned,
        /// or Guid.Empty if either lookup finds nothing.
        /// </summary>
        private Guid GetRackToAdapterStatusId()
        {
            Guid statusId = Guid.Empty;

            Stream systemConfiguration = onlineStore.Retrieve();
            IList<Record> records = systemConfiguration.ToObjects();
            Record statusChannel = records.OfType<Channel>()
                .FirstOrDefault(ch => (ch is Channel) && ch.TypeId == Channel.SimulatedDataChannelType && ch.Name.Contains(Channel.SystemStatusChannelNameId));

            if (statusChannel.IsNotNull())
            {
                Measurement simulatedMeasurement = (Measurement)records.FirstOrDefault(rec => (rec is Measurement)
                    && (rec as Measurement).ParentId == statusChannel.Id
                    && (rec as Measurement).Index == 1);

                if (simulatedMeasurement.IsNotNull())
                {
                    Log.AtInfo(
                        $@"RackToAdapter::Setting DataLink Status for index: {simulatedMeasurement.Index} Id: {simulatedMeasurement.Id}"
                    );

                    statusId = simulatedMeasurement.Id;
                }
            }

            return statusId;
        }

        protected override void OnNewConfiguration(Guid id)
        {
            try
            {
                // The link status id is refreshed before the base class handles the configuration.
                // If the lookup throws, the base handler is skipped and the error is only logged.
                myLinkStatusId = GetRackToAdapterStatusId();
                base.OnNewConfiguration(id);
            }
            catch(Exception ex)
            {
                ex.Log("SetpointRackService failed to handle new configuration");
            }
        }

        private Guid myLinkStatusId = Guid.Empty;
        /// <summary>
        /// Snapshot age beyond which the rack link is reported as broken.
        /// </summary>
        private TimeSpan connectionBrokenTreshold = new TimeSpan(0, 0, 30);
        private IPoller statusPoller;
        private IStore onlineStore;
    }
}
