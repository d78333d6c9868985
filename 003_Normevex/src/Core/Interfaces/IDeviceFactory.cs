using System;
using Normevex.Core.Domain.Service;
using Normevex.Core.Client;
using System.Net.Sockets;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Creates protocol objects for a rack at a network address.
    /// </summary>
    public interface IDeviceFactory : IDisposable
    {
        DeviceProtocols CreateVc8k(Guid rackId, string ipAddress, int port);
        /// <summary>
        /// Unlike CreateVc8k, no port is passed here.
        /// </summary>
        Normevex.Core.Interfaces.HalfDomeProtocols CreateHalfDome(Guid rackId, string ipAddress);
        /// <summary>
        /// The device type this factory makes protocols for, as the device record names it.
        /// </summary>
        string Description();
    }

}
