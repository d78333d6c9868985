/*
 * Builds the client connections for two kinds of rack and keeps each set by rack id, so that
 * Dispose can release them together. CreateVc8k opens four WCF duplex channel wrappers over
 * net.tcp, one per endpoint path on the same host and port. All four share the factory's single
 * heartbeat poller, which the constructor starts. CreateHalfDome returns the cached set of three
 * MQTT clients when the rack's host is unchanged; otherwise it disposes the old set and builds new
 * clients from the loaded settings. Dispose releases the protocols in both maps before the poller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using BKVibro.Common.Interfaces;
using Normevex.Core.Collection;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using Setpoint.Core.Service.SetpointConnector;
using SetpointConnector.Data;
using BKVibro.Network.Clients.Mqtt;
using BKVibro.Network.MqttApi;
using JsonSerializer = SetpointConnector.Data.JsonSerializer;

namespace Normevex.Core.Service.Adapter
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public sealed class DeviceFactory : IDeviceFactory
    {
        public DeviceFactory(int heartbeatRate)
        {
            // One poller, started here, is handed to every channel wrapper this factory creates,
            // so it must outlive all of them; Dispose stops it last.
            heartbeatPoller = new DisposablePoller(heartbeatRate, "Factory Heartbeat");
            heartbeatPoller.Start();
            protocolMap = new Dictionary<Guid, DeviceProtocols>();
            halfDomeProtocolMap = new Dictionary<Guid, HalfDomeProtocols>();
        }

        public static int DefaultPort
        {
            // Fixed value; CreateVc8k takes its port as an argument and does not read this
            // property.
            get { return 8001; }
        }

        public DeviceProtocols CreateVc8k(Guid rackId, string ipAddress, int port)
        {
            // Named binding: WCF loads its settings from the application configuration entry
            // called tcpBinding, and the same binding object serves all four channel factories.
            var binding = new NetTcpBinding("tcpBinding");

            var hostAddress = ipAddress.FormatIpAddress();
            var address = new EndpointAddress(string.Format("net.tcp://{0}:{1}/Rack", hostAddress, port));
            var setpointAddress = new EndpointAddress(string.Format("net.tcp://{0}:{1}/SetpointRack", hostAddress, port));
            var setpointStatusAddress = new EndpointAddress(string.Format("net.tcp://{0}:{1}/SetpointRackEx", hostAddress, port));
            var timeAddress = new EndpointAddress(string.Format("net.tcp://{0}:{1}/RackTime", hostAddress, port));

            // The base rack events object must exist first, because the first channel's
            // InstanceContext wraps it to receive callbacks.
            var protocols = new DeviceProtocols
            {
                DeviceProtocolBaseEvents = new RackServiceEvents(rackId)
            };
            protocols.DeviceProtocolBaseFactory = new ChannelWrapper<IRack>(
                new DuplexChannelFactory<IRack>(new InstanceContext(protocols.DeviceProtocolBaseEvents), binding, address),
                protocols.DeviceProtocolBaseEvents, heartbeatPoller);

            // The setpoint channel and the link-status channel below share this one events
            // instance, so callbacks from both endpoints reach the same object.
            protocols.DeviceProtocolEvents = new SetpointRackEvents();
            protocols.DeviceProtocolFactory = new ChannelWrapper<ISetpointRack>(
                new DuplexChannelFactory<ISetpointRack>(new InstanceContext(protocols.DeviceProtocolEvents), binding, setpointAddress),
                protocols.DeviceProtocolEvents, heartbeatPoller);

            protocols.DeviceProtocolStatusFactory = new ChannelWrapper<ISetpointRackLinkStatus>(
                new DuplexChannelFactory<ISetpointRackLinkStatus>(new InstanceContext(protocols.DeviceProtocolEvents), binding, setpointStatusAddress),
                protocols.DeviceProtocolEvents, heartbeatPoller);

            // The time channel gets a fresh BaseClientServiceEvents as its callback context, but
            // its wrapper is still given the setpoint events object.
            protocols.DeviceTimeFactory = new ChannelWrapper<IRackTime>(
                new DuplexChannelFactory<IRackTime>(new InstanceContext(new BaseClientServiceEvents()), binding, timeAddress),
                protocols.DeviceProtocolEvents, heartbeatPoller);

            // Indexer assignment: a repeat call for the same rack id replaces the stored set
            // instead of throwing.
            protocolMap[rackId] = protocols;
            return protocols;
        }

        /// <summary>
        /// Shared heartbeat source for every channel wrapper; this factory owns it and disposes it.
        /// </summary>
        private readonly IDisposablePoller heartbeatPoller;
        private readonly IDictionary<Guid, DeviceProtocols> protocolMap;

        public HalfDomeProtocols CreateHalfDome(Guid rackId, string ipAddress)
        {
            // Reuse rule: an existing set is returned only when its PiAdapterClient's configured
            // host equals ipAddress; a null anywhere in that chain compares unequal to any
            // non-null address, so the set is rebuilt.
            if (halfDomeProtocolMap.TryGetValue(rackId, out var halfDomeProtocols))
            {
                if (((halfDomeProtocols.PiAdapterClient as PiAdapterClient)?.NetworkClient?.Configuration?.Host) == ipAddress)
                {
                    return halfDomeProtocols;
                }
                // The stale set is disposed and removed before rebuilding, which lets
                // CreateSetpointConnectors use Add without a duplicate-key error.
                halfDomeProtocols.Dispose();
                halfDomeProtocolMap.Remove(rackId);
            }

            return CreateSetpointConnectors(rackId, ipAddress);
        }

        private readonly IDictionary<Guid, HalfDomeProtocols> halfDomeProtocolMap;

        private HalfDomeProtocols CreateSetpointConnectors(Guid rackId, string ipAddress)
        {
            // The setup and PI adapter clients share this one MQTT network client; the license
            // client gets its own.
            var mqttNetworkClient = new MqttNetworkClientWrapper();
            var mqttNetworkClientLicense = new MqttNetworkClientWrapper();
            var jsonSerializer = new JsonSerializer();
            var setupClient = new SetupClient(jsonSerializer, mqttNetworkClient);
            var pa = new PiAdapterClient(jsonSerializer, mqttNetworkClient);
            var licenseClient = new LicenseClient(jsonSerializer, mqttNetworkClientLicense);

            //Get configuration file
            var configProvider = new ConfigurationProvider
            { File = new FileSurrogate(), JsonSerializer = jsonSerializer };
            // The broker settings below are read after Load, and each is requested with a default
            // passed alongside its key.
            configProvider.Load("", "");

            var port = configProvider.GetValue("MqttBroker.Port", 8883);
            var timeout = configProvider.GetValue("MqttBroker.Timeout", 10000);
            var username = configProvider.GetValue("MqttBroker.Username", "SetpointConnector");
            var password = configProvider.GetValue("MqttBroker.Password", "<mqtt-broker-password>");

            //Configure client
            setupClient.NetworkClient.ConfigurationBuilder
                .WithHost(ipAddress)
                .WithPort(port)
                .WithTimeout(timeout)
                .WithCredentials(username, password)
                .WithTls();

            //Configure client
            pa.NetworkClient.ConfigurationBuilder
                .WithHost(ipAddress)
                .WithPort(port)
                .WithTimeout(timeout)
                .WithCredentials(username, password)
                .WithTls();

            //Configure client
            licenseClient.NetworkClient.ConfigurationBuilder
                  .WithHost(ipAddress)
                  .WithPort(port)
                  .WithTimeout(timeout)
                  .WithCredentials(username, password)
                  .WithTls();

            // All three clients are started before any result is read, so their connects run
            // together; reading Result then blocks until each task has finished.
            var taskSetup = setupClient.Start();
            var taskPi = pa.Start();
            var taskLicense = licenseClient.Start();
            // A failed connect is only logged; the protocols are still built, stored and returned.
            if (!taskPi.Result || !taskLicense.Result || !taskSetup.Result)
            {
                Log.AtError(string.Format("Failed to connect to MQTT broker on {0}:{1}. Attempts to connect will continue until success.", ipAddress, port));
            }
            var protocols = new HalfDomeProtocols(pa, licenseClient, setupClient);

            // Add throws on a duplicate id, which CreateHalfDome avoids by removing any earlier
            // entry first.
            halfDomeProtocolMap.Add(rackId, protocols);

            return protocols;
        }

        /// <summary>
        /// This factory makes the racks' protocols.
        /// </summary>
        public string Description()
        {
            // nameof yields the enum member's name as a compile-time string, not a value looked up
            // at run time.
            return nameof(Domain.Service.DeviceType.Vc8000);
        }

        public void Dispose()
        {
            // Protocols are disposed before the heartbeat poller, because the channel wrappers
            // were given that poller.
            foreach (var protocol in protocolMap)
                protocol.Value.Dispose();

            foreach (var protocol in halfDomeProtocolMap)
                protocol.Value.Dispose();

            halfDomeProtocolMap.Clear();

            heartbeatPoller.Dispose();
        }
    }
}
