/*
 * Merges several event data services and audit services behind one set of the same interfaces.
 * Reads query every wrapped service and join the results. Writes pass the same list to each
 * wrapped service. Change notifications from every event source are re-raised as this object's own
 * events on a background task. The service lists are filled once in the constructor, and the event
 * subscriptions made there last for the object's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Service that combines the event data of several event data services
    /// </summary>
    public class EventDataConnectionService : IEventDataService, IEventDataServiceEvents, IEventDataAuditService
    {
        /// <summary>
        /// Each of the three sequences is read once here. The event sources are kept only through
        /// their subscriptions, so a service must appear in evDataServiceEvents for its
        /// notifications to reach this object's subscribers.
        /// </summary>
        public EventDataConnectionService(IEnumerable<IEventDataService> evDataServices,
            IEnumerable<IEventDataAuditService> evDataAuditServices,
            IEnumerable<IEventDataServiceEvents> evDataServiceEvents)
        {
            eventDataServices.AddRange(evDataServices);
            eventDataAuditServices.AddRange(evDataAuditServices);
            foreach (IEventDataServiceEvents eventDataServiceEvents in evDataServiceEvents)
            {
                eventDataServiceEvents.UserEventDataDeletedEvent += UserEventDataDeletedHandler;
                eventDataServiceEvents.UserEventDataUpdatedEvent += UserEventDataUpdatedHandler;
                eventDataServiceEvents.EventDataAddedEvent += EventDataAddedHandler;
                eventDataServiceEvents.EventDataUpdatedEvent += EventDataUpdatedHandler;
                eventDataServiceEvents.EventDataDeletedEvent += EventDataDeletedHandler;
                eventDataServiceEvents.EventsLoadedEvent += EventDataLoadedHandler;
            }
        }

        public event Action<IList<CmsEventRecordView>> UserEventDataDeletedEvent;
        public event Action<IList<CmsEventRecordView>> UserEventDataUpdatedEvent;
        
        public event Action<IList<CmsEventRecordView>> EventDataUpdatedEvent;
        public event Action<IList<CmsEventRecordView>> EventDataAddedEvent;
        public event Action<IList<CmsEventRecordView>> EventDataDeletedEvent;
        
        public event Action EventsLoadedEvent;

        /// <summary>
        /// Each re-raise handler starts its own task. Subscribers therefore run off the thread that
        /// raised the source event, and two notifications raised in quick succession may reach
        /// subscribers in either order.
        /// </summary>
        private void UserEventDataDeletedHandler(IList<CmsEventRecordView> deletedUserEvents)
        {
            Task.Factory.StartNew(() =>
            {
                UserEventDataDeletedEvent?.Invoke(deletedUserEvents);
            });
        }

        private void UserEventDataUpdatedHandler(IList<CmsEventRecordView> updatedUserEvents)
        {
            Task.Factory.StartNew(() =>
            {
                UserEventDataUpdatedEvent?.Invoke(updatedUserEvents);
            });
        }

        private void EventDataUpdatedHandler(IList<CmsEventRecordView> updatedEvents)
        {
            Task.Factory.StartNew(() =>
            {
                EventDataUpdatedEvent?.Invoke(updatedEvents);
            });
        }

        private void EventDataAddedHandler(IList<CmsEventRecordView> addedEvents)
        {
            Task.Factory.StartNew(() =>
            {
                EventDataAddedEvent?.Invoke(addedEvents);
            });
        }

        private void EventDataDeletedHandler(IList<CmsEventRecordView> deletedEvents)
        {
            Task.Factory.StartNew(() =>
            {
                EventDataDeletedEvent?.Invoke(deletedEvents);
            });
        }
        
        private void EventDataLoadedHandler()
        {
            Task.Factory.StartNew(() =>
            {
                EventsLoadedEvent?.Invoke();
            });
                
        }


        /// <summary>
        /// Returns before any service has started. The task starts the services one after another
        /// in list order, so a service whose Start blocks delays the ones after it.
        /// </summary>
        public void Start()
        {
            Task.Factory.StartNew(() =>
            {
                eventDataServices.Each(p => p.Start());
            });
        }
        
        /// <summary>
        /// The same list instance is handed to every service, so a service that changes the list
        /// changes what the later services receive.
        /// </summary>
        public void SetEventData(IList<CmsEventRecordView> eventDataList)
        {
            eventDataServices.Each(eventService => { eventService.SetEventData(eventDataList); });
        }
        

        /// <summary>
        /// Starts from an empty list and passes each service's result to Append on the accumulator.
        /// Whatever Append returns becomes the accumulator for the next service, so the results
        /// follow the order of the services and no entries are de-duplicated.
        /// </summary>
        public IList<CmsEventRecordView> GetEventData(IList<Guid<IAsset>> topLevelElementId, DateTime fromTime, DateTime toTime, bool isRunning, bool isExporting)
        {
            return eventDataServices.Aggregate(
                new List<CmsEventRecordView>() as IList<CmsEventRecordView>,
                (l, eds) => l.Append(
                    eds.GetEventData(topLevelElementId, fromTime, toTime, isRunning, isExporting)));
        }
        

        /// <summary>
        /// Combines results in the same way as GetEventData, filtered by kind in each service.
        /// </summary>
        public IList<CmsEventRecordView> GetEvents(EventType kind)
        {
            return eventDataServices.Aggregate(
                new List<CmsEventRecordView>() as IList<CmsEventRecordView>,
                (l, eds) => l.Append(
                    eds.GetEvents(kind)));
        }
        
        public void AddEventData(IList<CmsEventRecordView> eventViewList)
        {
            eventDataServices.Each(eventService => { eventService.AddEventData(eventViewList); });
        }

        public void UpdateEventData(IList<CmsEventRecordView> eventViewList)
        {
            eventDataServices.Each(eventService => { eventService.UpdateEventData(eventViewList); });
        }

        public void DeleteEventData(IList<CmsEventRecordView> eventViewList)
        {
            eventDataServices.Each(eventService => { eventService.DeleteEventData(eventViewList); });
        }

        /// <summary>
        /// True as soon as any one service can manage events. With no services the result is false.
        /// </summary>
        public bool CanManageEvents()
        {
            return eventDataServices.Any(eds => eds.CanManageEvents());
        }

        public void UserEventDataDeleted(IList<CmsEventRecordView> eventData)
        {
            throw new NotImplementedException();
        }

        public void UserEventDataUpdated(IList<CmsEventRecordView> eventData)
        {
            throw new NotImplementedException();
        }
        
        public void EventDataUpdated(IList<CmsEventRecordView> eventData)
        {
            throw new NotImplementedException();
        }

        public void EventDataAdded(IList<CmsEventRecordView> eventData)
        {
            throw new NotImplementedException();
        }

        public void EventDataDeleted(IList<CmsEventRecordView> eventData)
        {
            throw new NotImplementedException();
        }

        public void EventsLoaded()
        {
            throw new NotImplementedException();
        }

        public void RegisterEvents(IService serviceEvents)
        {
            throw new NotImplementedException();
        }

        public void HeartBeat()
        {
            throw new NotImplementedException();
        }

        #region IEventDataAudit

        /// <summary>
        /// Get the event/audit data for the provided time interval
        /// </summary>
        public IList<CmsEventRecordView> GetEvents(DateTime fromTime, DateTime toTime)
        {
            // Combines only the audit services, which may differ from the event data services
            // passed to the constructor.
            return eventDataAuditServices.Aggregate(
                new List<CmsEventRecordView>() as IList<CmsEventRecordView>,
                (l, eds) => l.Append(
                    eds.GetEvents(fromTime, toTime)));
        }

        /// <summary>
        /// Starts with the MinValue-to-MinValue range as a "no data" marker. Audit services are
        /// checked in order, and a range is taken only when both ends are set. When several
        /// services qualify, the last one wins and the ranges are not joined. For example, service
        /// A returning 1 Jan–5 Jan and service B returning 3 Jan–9 Jan yields B's range. With no
        /// audit services the marker range is returned.
        /// </summary>
        public Range<DateTime> GetEventRange()
        {
            var timeRange = new Range<DateTime>(DateTime.MinValue, DateTime.MinValue);
            foreach (var vendorSpecificService in eventDataAuditServices)
            {
                var range = vendorSpecificService.GetEventRange();
                if (range.Start != DateTime.MinValue && range.End != DateTime.MinValue)
                {
                    timeRange = range;
                }
            }

            return timeRange;
        }

        public void DeleteEventRange(DateTime fromTime, DateTime toTime)
        {
            // The interval is forwarded unchanged to each audit service, and each applies its own
            // deletion rules.
            foreach (var auditService in eventDataAuditServices)
                auditService.DeleteEventRange(fromTime, toTime);
        }

        public void DeleteEvents(IList<CmsEventRecordView> eventViewList)
        {
            foreach (var auditService in eventDataAuditServices)
                auditService.DeleteEvents(eventViewList);
        }

        #endregion

        /// <summary>
        /// These initializers run before the constructor body even though they are declared last,
        /// so the AddRange calls in the constructor always find empty lists.
        /// </summary>
        private readonly List<IEventDataService> eventDataServices = new List<IEventDataService>();
        private readonly List<IEventDataAuditService> eventDataAuditServices = new List<IEventDataAuditService>();
    }
}
