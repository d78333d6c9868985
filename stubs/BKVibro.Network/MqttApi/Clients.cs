// Stand-in for the rack vendor's network library (BKVibro.Network.MqttApi): only the members this
// project calls. Written from its callers. No broker is reachable here, so no client ever connects:
// starting reports failure, IsConnected() is false and every request answers with nothing.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BKVibro.Common.Interfaces;
using BKVibro.Network.Clients.Mqtt;
using SetpointConnector.Data.DeviceConfig;

namespace BKVibro.Network.MqttApi
{
    /// <summary>
    /// What the three connector clients share: a serializer and an MQTT link.
    /// </summary>
    public abstract class MqttApiClient
    {
        protected MqttApiClient(IJsonSerializer jsonSerializer, MqttNetworkClientWrapper networkClient)
        {
            JsonSerializer = jsonSerializer;
            NetworkClient = networkClient;
        }

        public IJsonSerializer JsonSerializer { get; }

        public MqttNetworkClientWrapper NetworkClient { get; }

        /// <summary>
        /// Starts the link to the broker; the result tells whether it connected, which it never does.
        /// </summary>
        public Task<bool> Start()
        {
            return NetworkClient.Connect();
        }

        public bool IsConnected()
        {
            return NetworkClient.IsConnected;
        }
    }

    public class PiAdapterClient : MqttApiClient, IPiAdapterClient
    {
        public PiAdapterClient(IJsonSerializer jsonSerializer, MqttNetworkClientWrapper networkClient)
            : base(jsonSerializer, networkClient)
        {
        }

        /// <summary>
        /// Never raised: no connector is there to change.
        /// </summary>
        public event EventHandler VirtualDeviceSetupChanged;

        public Task<string> GetHalfDomeVersion()
        {
            return Task.FromResult(string.Empty);
        }

        public Task<byte[]> GetSetup()
        {
            return Task.FromResult(new byte[0]);
        }

        public Task<PiAdapterSnapshot> GetSnapshot(ulong sequenceNumber)
        {
            return Task.FromResult(new PiAdapterSnapshot { SequenceNumber = sequenceNumber, SnapshotRecords = new byte[0] });
        }
    }

    /// <summary>
    /// Never grants a licence, whatever is asked: there is no licence and no tracked device.
    /// </summary>
    public class LicenseClient : MqttApiClient, ILicenseClient
    {
        public LicenseClient(IJsonSerializer jsonSerializer, MqttNetworkClientWrapper networkClient)
            : base(jsonSerializer, networkClient)
        {
        }

        public Task<string> GetLicense()
        {
            return Task.FromResult<string>(null);
        }

        public Task<IList<LicenseTrackerData>> GetLicenseTrackerData()
        {
            return Task.FromResult<IList<LicenseTrackerData>>(new List<LicenseTrackerData>());
        }
    }

    public class SetupClient : MqttApiClient, ISetupClient
    {
        public SetupClient(IJsonSerializer jsonSerializer, MqttNetworkClientWrapper networkClient)
            : base(jsonSerializer, networkClient)
        {
        }

        public Task<IList<string>> GetSetupList()
        {
            return Task.FromResult<IList<string>>(new List<string>());
        }

        public Task<DeviceSetup> GetSetup(string id)
        {
            return Task.FromResult<DeviceSetup>(null);
        }
    }
}
