/*
 * Discovery contract started with an IDeviceService. Has and Get look up a protocol by device
 * Guid, and the simulator is switched on from a file name and off again.
 */
using System;
using Normevex.Core.Interfaces;

namespace Normevex.Core.CommunicationDevice
{
    public interface IDiscovery
    {
        IProtocol Get( Guid deviceId );
        bool Has( Guid deviceId );
        void Start( IDeviceService service );
        bool ActivateSimulator( string filename );
        void DeactivateSimulator();

    }

}
