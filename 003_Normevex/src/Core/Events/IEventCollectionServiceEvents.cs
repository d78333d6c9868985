/*
 * Callback contract that IEventCollectionService names for its clients.
 * EventAcknowledgementChanged delivers a list of EventView, and the matching event lets local code
 * subscribe to the same payload.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Events
{
    public interface IEventCollectionServiceEvents	: IClientEvents
	{
		event Action<List<EventView>> EventAcknowledgementChangedEvent;

		
		[OperationContract]
       void EventAcknowledgementChanged( List<EventView> eventViews );

    }

}
