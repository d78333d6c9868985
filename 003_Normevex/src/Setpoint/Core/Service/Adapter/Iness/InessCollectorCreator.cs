/*
 * Builds at most one InessCollector for each SETPOINT device that has FrontPanelInessEnabled set,
 * and returns an empty list otherwise. Unless IsTesting is set, each such device also gets its own
 * started sender poller and a started AdaptiveInessService, which the collector then drives.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Normevex.Core.Collection;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.Core.Threading;

namespace Setpoint.Core.Service.Adapter.Iness
{
    public class InessCollectorCreator : IServiceCollectorCreator
    {
        /// <summary>
        /// sendInessRate is the interval in milliseconds of each device's sender poller;
        /// collectionRate is the poll rate handed to each collector.
        /// </summary>
        private readonly int sendInessRate;
        private readonly int collectionRate;

        public InessCollectorCreator(int sendPollRateMs, int collectionRateMs)
        {
            this.sendInessRate = sendPollRateMs;
            this.collectionRate = collectionRateMs;
        }

        /// <summary>
        /// When set, no service or sender poller is created, and the collector receives a null
        /// service.
        /// </summary>
        public bool IsTesting { get; set; }

        public bool IsSupported(Guid deviceId, AdapterDeviceRecordView device)
        {
            // The same case-sensitive "SETPOINT" test that InessCollector uses.
            return device.Device.DeviceType == "SETPOINT";
        }

        public IList<ICollector> Create(AdapterDeviceRecordView device,
            ISetpointRackRecord dataRecordService,
            ISetpointRackRecordEvents dataRecordEvents, IBufferedDataWriter onlineStorageDataWriter,
            IBufferedDataRetrieval onlineStorageDataReader, ISetpointRackBufferEvents bufferEvents)
        {
            IList<ICollector> retVal = new List<ICollector>();

            if (IsSupported(device.Id, device))
            {
                // A null flag converts to false, which yields the empty list.
                bool inessEnabled = Convert.ToBoolean(device["FrontPanelInessEnabled"]);
                if (inessEnabled)
                {
                    bool collectionEnabled = Convert.ToBoolean(device["CollectionEnabled"]);
                    bool adaptiveCompression = Convert.ToBoolean(device["AdaptiveCompressionEnabled"]);
                    AdaptiveInessService inessService = null;
                    if (!this.IsTesting)
                    {
                        // A new sender poller is created for each device and started before the
                        // service that uses it.
                        Poller sendInessPoller = new Poller(sendInessRate, "Iness Sender");
                        sendInessPoller.Start();
                        inessService = new AdaptiveInessService(dataRecordService, sendInessPoller);
                        inessService.Start();
                    }

                    // The initial state is Created when collection is enabled and Stopped
                    // otherwise, passed as a uint. IsAdaptiveCompression comes from
                    // AdaptiveCompressionEnabled.
                    return new List<ICollector>
                    {
                        new InessCollector(device.Id, dataRecordService, dataRecordEvents, collectionRate, inessService,
                            collectionEnabled ? Convert.ToUInt32(RackConfigurationState.Created) : Convert.ToUInt32(RackConfigurationState.Stopped))
                        {
                            IsAdaptiveCompression = adaptiveCompression
                        }
                    };

                }

            }
            return retVal;
        }

        /// <summary>
        /// Reports "INESS" for any SETPOINT device, including one whose FrontPanelInessEnabled flag
        /// is off.
        /// </summary>
        public IList<string> GetSupportedCollectorIds(AdapterDeviceRecordView device)
        {
            IList<string> retList = new List<string>();
            if (device.Device.DeviceType == "SETPOINT")
            {
                retList.Add(Iness.InessCollector.Definition);
            }
            return retList;
        }
    }
}
