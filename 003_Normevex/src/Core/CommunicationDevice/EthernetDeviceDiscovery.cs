using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Interfaces;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// Offers the rack reached over the network: the protocol proxy of the remote protocol
    /// connector while it is connected. When the connection drops, its device leaves the device
    /// store, so discovery lets the link go.
    /// </summary>
    public class EthernetDeviceDiscovery : IDiscoveryClient
    {
        private readonly IRemoteProtocolConnector connector;
        private readonly IStore deviceStore;

        public EthernetDeviceDiscovery(IRemoteProtocolConnector connector, IStore deviceStore)
        {
            this.connector = connector;
            this.deviceStore = deviceStore;
            connector.HasDisconnectedEvent += RemoveEthernetDevices;
        }

        public List<IProtocol> FindDevicesFromHardware(List<IProtocol> existing)
        {
            var proxy = connector.ProtocolProxy;
            if (proxy != null && !existing.Contains(proxy))
            {
                return new List<IProtocol> { proxy };
            }

            return new List<IProtocol>();
        }

        public bool IsAlive(IProtocol protocol)
        {
            return protocol.Device.ConnectionType == ConnectionType.Ethernet && ReferenceEquals(protocol, connector.ProtocolProxy);
        }

        public bool ActivateSimulator(string filename)
        {
            return false;
        }

        public void DeactivateSimulator()
        {
            //Nothing to do as this does not implement simluator
        }

        public void Dispose()
        {
            connector.HasDisconnectedEvent -= RemoveEthernetDevices;
        }

        private void RemoveEthernetDevices()
        {
            var gone = deviceStore.All(new Device()).Where(d => d.ConnectionType == ConnectionType.Ethernet).ToList();
            if (gone.Count > 0)
            {
                deviceStore.DeleteMany(gone);
            }
        }
    }
}
