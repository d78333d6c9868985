/*
 * Hands out one preset simulator protocol as a discovered device and forwards simulator activation
 * and deactivation to it.
 */
using System.Collections.Generic;
using System.Linq;


namespace Normevex.Core.CommunicationDevice
{
    public class SimulatorDiscovery : IDiscoveryClient
    {
        private IProtocol seed;

        public void Dispose() { }

        public SimulatorDiscovery(IProtocol protocol)
        {
            seed = protocol;
        }

        /// <summary>
        /// Liveness depends only on the connection type; no request is sent.
        /// </summary>
        public bool IsAlive(IProtocol protocol)
        {
            return protocol.Device.ConnectionType == ConnectionType.Simulator;
        }

        public bool ActivateSimulator(string filename)
        {
            return seed.Activate(filename);
        }

        public void DeactivateSimulator()
        {
            seed.Deactivate();
        }

        /// <summary>
        /// Returns the seed only while no Simulator-type protocol is in the list, so repeated scans
        /// add it once.
        /// </summary>
        public List<IProtocol> FindDevicesFromHardware(List<IProtocol> protocols)
        {
            if (!protocols.Any(p => p.Device.ConnectionType == ConnectionType.Simulator))
            {
                return new List<IProtocol>() { seed };
            }
            return new List<IProtocol>();
        }
    }
}
