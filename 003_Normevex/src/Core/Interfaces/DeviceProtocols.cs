using System;
using System.Threading.Tasks;
using Normevex.Core.Collection;
using Normevex.Core.Extensions;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Sterile clients would have all of these factories set
    /// </summary>
    public sealed class DeviceProtocols : IDisposable
    {
        /// <summary>
        /// for use of handling the life time of the client
        /// </summary>
        public IFactory<ISetpointRack> DeviceProtocolFactory { get; set; }

        /// <summary>
        /// will take care of client socket failures
        /// </summary>
        public IFactory<ISetpointRackLinkStatus> DeviceProtocolStatusFactory { get; set; }

        /// <summary>
        /// handles identify of the client and server endpoints, sets the current
        /// device type using the device uri
        /// </summary>
        public ISetpointRackEvents DeviceProtocolEvents { get; set; }

        /// <summary>
        /// will share a socket
        /// </summary>
        public IFactory<IRack> DeviceProtocolBaseFactory { get; set; }

        /// <summary>
        /// This property is not released by Dispose.
        /// </summary>
        public IRackEvents DeviceProtocolBaseEvents { get; set; }

        /// <summary>
        /// allow to use the Rack information, but derive from Setpoint.Core::IRackTime
        /// </summary>
        public IFactory<IRackTime> DeviceTimeFactory { get; set; }

        /// <summary>
        /// Dispose returns once teardown is handed to a task, so the factories may still be alive
        /// when it returns.
        /// </summary>
        public void Dispose()
        {
            Task.Factory.StartAction(()=>
            {
                // The factories are released in this order: the shared-socket base first, then
                // setpoint, status and time. A null factory is skipped.
                DeviceProtocolBaseFactory?.Dispose();

                DeviceProtocolFactory?.Dispose();

                DeviceProtocolStatusFactory?.Dispose();

                DeviceTimeFactory?.Dispose();
            });
        }
    }
}
