using System;
using BKVibro.Network.MqttApi;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// The three MQTT clients of one connector device: the Pi adapter client, the licence client
    /// and the setup client. The Pi adapter and setup clients share one network client.
    /// </summary>
    public class HalfDomeProtocols : IDisposable
    {
        public HalfDomeProtocols(IPiAdapterClient piAdapterClient, ILicenseClient licenseClient, ISetupClient setupClient)
        {
            PiAdapterClient = piAdapterClient;
            LicenseClient = licenseClient;
            SetupClient = setupClient;
        }

        public IPiAdapterClient PiAdapterClient { get; }

        public ILicenseClient LicenseClient { get; }

        public ISetupClient SetupClient { get; }

        /// <summary>
        /// True only while all three clients are connected.
        /// </summary>
        public bool IsConnected()
        {
            return PiAdapterClient.IsConnected() && LicenseClient.IsConnected() && SetupClient.IsConnected();
        }

        public void Connect()
        {
            PiAdapterClient.NetworkClient.Connect();
            LicenseClient.NetworkClient.Connect();
        }

        public void Disconnect()
        {
            PiAdapterClient.NetworkClient.Disconnect();
            LicenseClient.NetworkClient.Disconnect();
        }

        public void Dispose()
        {
            (PiAdapterClient as IDisposable)?.Dispose();
            (LicenseClient as IDisposable)?.Dispose();
            (SetupClient as IDisposable)?.Dispose();
        }
    }
}
