/*
 * Starts and stops a simulator protocol in response to connect and disconnect requests for device
 * ids, notifying the event service when one is present. Disconnect empties the online store for
 * every id. Connect acts only when the id is the simulator's.
 */
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Events;
using System;
using Normevex.Core.Model;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.CommunicationDevice
{
    public class RackConnection : IConnectable
    {
        IStore online;

        IEventCollectionService events;
        
        IProtocol simulator;

        public RackConnection(IEventCollectionService events, IStore online, IProtocol simulator)
        {
            this.events = events;
            this.online = online;

            this.simulator = simulator;
        }

        public void Disconnect(Guid id)
        {
            bool stopSimulator = false;
            // stopSimulator tells the event service whether the disconnected id was the simulator.
            if(simulator.Device.Id == id)
            {
                stopSimulator = true;
                simulator.Stop();
            }

            if (events != null)
                events.Disconnect(id, stopSimulator);
            online.InitializeToEmptyStore();
        }

        public void Connect(Guid id)
        {
            if (simulator.Device.Id == id)
            {
                if (events != null)
                    events.Disconnect(Guid.Empty, true);
                simulator.Start();
            }
        }
    }
}
