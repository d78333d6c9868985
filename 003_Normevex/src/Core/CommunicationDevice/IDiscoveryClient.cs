/*
 * Disposable discovery source. FindDevicesFromHardware receives the protocols already known and
 * returns a list, IsAlive checks one protocol, and a simulator can be toggled by file name.
 */
using System;
using System.Collections.Generic;

namespace Normevex.Core.CommunicationDevice
{
    public interface IDiscoveryClient : IDisposable
    {
        List<IProtocol> FindDevicesFromHardware( List<IProtocol> existing );
        bool IsAlive (IProtocol protocol);

        bool ActivateSimulator( string filename );
        void DeactivateSimulator();
    }

}
