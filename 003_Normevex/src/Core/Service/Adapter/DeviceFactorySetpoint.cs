/*
 * Builds the set of WCF duplex channels used to talk to one SETPOINT rack, and keeps each set it
 * builds keyed by rack id so that disposing the factory tears them down. The constructor starts
 * one heartbeat poller that every channel wrapper made here shares. CreateVc8k then opens four
 * endpoints on the same host and port. Dispose releases the stored protocol sets before stopping
 * the poller.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Normevex.Core.Client.Controls;
using Normevex.Core.Collection;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;

namespace Normevex.Core.Service.Adapter
{
    public class DeviceFactorySetpoint : IDeviceFactory, IDisposable
    {
        /// <summary>
        /// Not read in this class; CreateVc8k always takes its port from the caller.
        /// </summary>
        public static int DefaultPort = 8001;
        /// <summary>
        /// Started in the constructor and handed to every ChannelWrapper; disposed last in Dispose,
        /// after the protocols that use it.
        /// </summary>
        protected IDisposablePoller heartbeatPoller;

        /// <summary>
        /// The indexer in CreateVc8k overwrites any earlier entry for the same rack id, so Dispose
        /// reaches only the latest protocol set per rack.
        /// </summary>
        protected IDictionary<Guid, DeviceProtocols> protocolMap;

        public DeviceFactorySetpoint( int heartbeatRate ) {
            heartbeatPoller = new DisposablePoller( heartbeatRate, "Factory Heartbeat" );
            heartbeatPoller.Start();

            protocolMap = new Dictionary<Guid, DeviceProtocols>();
        }

        public DeviceProtocols CreateVc8k( Guid rackId, String ipAddress, Int32 port ) {
            // Assume everytime that if the Create is called that the object has been destroyed
            DeviceProtocols protocol = new DeviceProtocols();
            // Reads the binding settings from the configuration entry named tcpBinding; the same
            // binding object is shared by all four channel factories.
            NetTcpBinding binding = new NetTcpBinding( "tcpBinding" );
            String safeAddress = IPAddressTextBox.FormatIPAddress( ipAddress );

            var address1 = new EndpointAddress( string.Format( "net.tcp://{0}:{1}/Rack", safeAddress, port ) );
            var address2 = new EndpointAddress( string.Format( "net.tcp://{0}:{1}/SetpointRack", safeAddress, port ) );
            var address3 = new EndpointAddress( string.Format( "net.tcp://{0}:{1}/SetpointRackEx", safeAddress, port ) );
            var address4 = new EndpointAddress( string.Format( "net.tcp://{0}:{1}/RackTime", safeAddress, port ) );

            protocol.DeviceProtocolBaseEvents = new RackServiceEvents( rackId );
            protocol.DeviceProtocolBaseFactory = new ChannelWrapper<IRack>( new DuplexChannelFactory<IRack>( new InstanceContext( protocol.DeviceProtocolBaseEvents ), binding, address1 ), protocol.DeviceProtocolBaseEvents, heartbeatPoller );

            protocol.DeviceProtocolEvents = new SetpointRackEvents();
            protocol.DeviceProtocolFactory = new ChannelWrapper<ISetpointRack>( new DuplexChannelFactory<ISetpointRack>( new InstanceContext( protocol.DeviceProtocolEvents ), binding, address2 ), protocol.DeviceProtocolEvents, heartbeatPoller );

            // The link status channel reuses the SetpointRack events object as its callback
            // instance, so its callbacks reach the same handler as those of the SetpointRack
            // channel.
            protocol.DeviceProtocolStatusFactory = new ChannelWrapper<ISetpointRackLinkStatus>( new DuplexChannelFactory<ISetpointRackLinkStatus>( new InstanceContext( protocol.DeviceProtocolEvents ), binding, address3 ), protocol.DeviceProtocolEvents, heartbeatPoller );

            // Here the WCF callback instance is a fresh BaseClientServiceEvents, while the wrapper
            // itself is given DeviceProtocolEvents.
            protocol.DeviceTimeFactory = new ChannelWrapper<IRackTime>( new DuplexChannelFactory<IRackTime>( new InstanceContext( new BaseClientServiceEvents() ), binding, address4 ), protocol.DeviceProtocolEvents, heartbeatPoller );

            protocolMap[rackId] = protocol;

            return protocol;
        }

        /// <summary>
        /// This factory makes the racks only.
        /// </summary>
        public HalfDomeProtocols CreateHalfDome( Guid rackId, String ipAddress ) {
            throw new NotSupportedException();
        }

        public String Description() {
            return "SETPOINT";
        }
        public void Dispose()
        {
            foreach (var kvp in protocolMap)
            {
                kvp.Value.Dispose();
            }
            heartbeatPoller.Dispose();
        }
    }
}
