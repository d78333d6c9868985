/*
 * Extends the rack event service for remote connections. On Start it subscribes to remote
 * new-event notifications, and for each batch it converts the EventView records into CMS event
 * views. It merges those views into the buffered events and raises the event-added notification.
 * The service reports itself active only when the provider's connection type is REMOTE and a data
 * proxy is present.
 */
using Normevex.Core;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable

namespace Normevex.Client.CMS.Services
{
    public class RemoteRackEventService : RackEventService
    {
        private readonly IRemoteConnector remoteConnector;
        private readonly IRemoteEvents remoteEvents;
        /// <summary>
        /// One map, built with the current culture, is reused for every translated event.
        /// </summary>
        private readonly PropertyMap myPropertyMap = new(System.Globalization.CultureInfo.CurrentCulture);

        public RemoteRackEventService(IProvider provider, IProviderEvents providerEvents, IStore eventStore, IStore locationStore, IBufferedDataRetrieval dataRetrieval, IRemoteConnector remoteConnector, IRemoteEvents remoteEvents) :
            base(provider, providerEvents, new List<IBufferedDataRetrieval> { dataRetrieval }, eventStore, locationStore)

        {
            this.remoteConnector = remoteConnector;
            this.remoteEvents = remoteEvents;
        }
        public override void Start()
        {
            this.remoteEvents.HasNewEventsEvent += RemoteEventsHasNewEvents;
            base.Start();
        }
        public override bool IsActive() => Provider.ConnectionType.Equals(ConnectionType.REMOTE) && remoteConnector.DataProxy is not null;


        private void RemoteEventsHasNewEvents(RemoteDataResponse newEventResponse)
        {
            // Notifications that arrive while no proxy is present are dropped.
            if (remoteConnector.DataProxy == null)
            {
                return;
            }

            IList<Record> records = newEventResponse.Data.ToObjects();
            // Records that are not EventView are ignored, and the converted events are ordered
            // newest first.
            List<EventView> newEvents = records.OfType<EventView>().Select(ev => ev.ConvertToCmsSsdFormat()).OrderByDescending(ev => ev.TimeStamp).ToList();

            if (newEvents.Any())
            {
                IList<CmsEventRecordView> cmsRecordViewList = new List<CmsEventRecordView>();
                newEvents.Each(ed => cmsRecordViewList.Add(DataTranslationHelper.GetCmsEventViewFromMpsEventView(ed, myPropertyMap, Provider)));
                // Merges the new views into the buffer over the current buffered time range,
                // capped at MaximumEvents.
                UpdateBufferedEvents(BufferedTimeRange.Start, BufferedTimeRange.End, MaximumEvents, cmsRecordViewList, true);
                // Raised only when the batch held at least one event view.
                EventDataAdded(cmsRecordViewList);
            }
        }

    }
}
