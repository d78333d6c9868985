// Stand-in for the rack vendor's network library (BKVibro.Network.MqttApi): only the members this
// project calls. Written from its callers.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BKVibro.Common.Interfaces;
using BKVibro.Network.Clients.Mqtt;
using SetpointConnector.Data.DeviceConfig;

namespace BKVibro.Network.MqttApi
{
    /// <summary>
    /// Requests to the connector's PI adapter service.
    /// </summary>
    public interface IPiAdapterClient
    {
        /// <summary>
        /// Raised when the connector's virtual device setup changes.
        /// </summary>
        event EventHandler VirtualDeviceSetupChanged;

        MqttNetworkClientWrapper NetworkClient { get; }

        bool IsConnected();

        Task<string> GetHalfDomeVersion();

        /// <summary>
        /// The rack configuration as length-prefixed protobuf bytes; empty when there is none.
        /// </summary>
        Task<byte[]> GetSetup();

        /// <summary>
        /// The first snapshot after <paramref name="sequenceNumber"/>; a snapshot carrying the same
        /// sequence number means nothing newer exists.
        /// </summary>
        Task<PiAdapterSnapshot> GetSnapshot(ulong sequenceNumber);
    }

    /// <summary>
    /// Requests to the connector's licence service.
    /// </summary>
    public interface ILicenseClient
    {
        IJsonSerializer JsonSerializer { get; }

        MqttNetworkClientWrapper NetworkClient { get; }

        bool IsConnected();

        /// <summary>
        /// The licence as JSON text; null when no licence is granted.
        /// </summary>
        Task<string> GetLicense();

        Task<IList<LicenseTrackerData>> GetLicenseTrackerData();
    }

    /// <summary>
    /// Requests to the connector's setup storage.
    /// </summary>
    public interface ISetupClient
    {
        bool IsConnected();

        /// <summary>
        /// Ids of the stored device setups.
        /// </summary>
        Task<IList<string>> GetSetupList();

        /// <summary>
        /// The setup with this id; null when there is none.
        /// </summary>
        Task<DeviceSetup> GetSetup(string id);
    }
}
