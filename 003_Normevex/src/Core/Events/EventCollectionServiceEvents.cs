/*
 * Receives WCF callbacks from the event collection service and republishes acknowledgement changes
 * as a .NET event. RegisterEvents asks the given service to register this client, and
 * EventAcknowledgementChanged then forwards each incoming list to subscribers on a task-pool
 * thread.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Events
{
    /// <summary>
    /// ConcurrencyMode.Multiple lets WCF deliver callbacks on several threads at once, and
    /// MaxItemsInObjectGraph is int.MaxValue so that large event lists are not rejected for their
    /// object count.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple,
             IncludeExceptionDetailInFaults = true,
             MaxItemsInObjectGraph = 2147483647)]
  
    public class EventCollectionServiceEvents : IEventCollectionServiceEvents, IClientEvents
    {
        public event Action<List<EventView>> EventAcknowledgementChangedEvent;

        public void RegisterEvents(Interfaces.IService serviceEvents)
        {
            try
            {
                Log.AtInfo("EventCollectionServiceEvents::RegisterEvents Called");
                serviceEvents.Register();
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed, so the caller gets no sign that
                // registration failed.
                ex.Log("Exception in EventCollectionServiceEvents::RegisterEvents: " + Environment.NewLine);
            }
        }

        public void EventAcknowledgementChanged(List<EventView> eventViews)
        {
            Task.Factory.StartNew(() =>
            {
                if (EventAcknowledgementChangedEvent != null)
                {
                    EventAcknowledgementChangedEvent(eventViews);
                }
            });
        }

        public void HeartBeat()
        {
            throw new NotSupportedException();
        }
    }
}
