/*
 * Declares three client services that each inherit a common Start. One tracks collection time
 * ranges and the collecting state of each rack, one audits events over a time window, and one
 * reads, writes, updates and deletes event views. Two of them have event interfaces derived from
 * IClientEvents that deliver the changes.
 */
using Normevex.Core.CommunicationDevice;
using Normevex.Core.DataTranslator;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.ServiceModel;

using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Setpoint.Core.Service;
using SetpointConnector.Data;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Start is the one member that ICollectionRangeService, IEventDataAuditService and
    /// IEventDataService all inherit.
    /// </summary>
    public interface IClientService
    {
        void Start();
    }

    public interface ICollectionRangeService : IClientService
    {
        IList<Range<DateTime>> GetCollectionRanges(in Guid<IAsset> rackId, in Guid<IAsset> elementId, Range<DateTime> collectionTimeRange);
        void SetCollectionRanges(in Guid<IAsset> rackId, IList<Range<DateTime>> timeRanges);
        Range<DateTime> GetDataRange(in Guid<IAsset> rackId);
        DateTime GetStartupTime(in Guid<IAsset> rackId);
        bool IsCollecting(in Guid<IAsset> rackId);
        bool HasValidRanges(in Guid<IAsset> rackId);
        void Reset(in Guid<IAsset> rackId);
        void CheckValidRange(in Guid<IAsset> rackId);
    }
    /// <summary>
    /// Every event passes the rack id; range changes also pass a Range&lt;DateTime&gt;, and
    /// collecting changes pass a bool.
    /// </summary>
    public interface ICollectionRangeServiceEvents : IClientEvents
    {
        event Action<Guid<IAsset>, Range<DateTime>> CollectionRangeIntervalChangedEvent;
        event Action<Guid<IAsset>> InitializedEvent;
        event Action<Guid<IAsset>, bool> IsCollectingChangedEvent;
    }
    public interface IEventDataAuditService : IClientService
    {
        /// <summary>
        /// Audit deletion works either by a time window or by a list of event views; GetEventRange
        /// returns one Range&lt;DateTime&gt;.
        /// </summary>
        void DeleteEventRange(DateTime fromTime, DateTime toTime);
        void DeleteEvents(IList<CmsEventRecordView> eventViewList);
        IList<CmsEventRecordView> GetEvents(DateTime fromTime, DateTime toTime);
        Range<DateTime> GetEventRange();
    }
    public interface IEventDataService : IClientService
    {
        /// <summary>
        /// Filters by a list of top-level element ids and a time window, plus the isRunning and
        /// isExport flags.
        /// </summary>
        IList<CmsEventRecordView> GetEventData(IList<Guid<IAsset>> topLevelElementId, DateTime fromTime, DateTime toTime, bool isRunning, bool isExport);
        void SetEventData(IList<CmsEventRecordView> eventViewList);
        IList<CmsEventRecordView> GetEvents(EventType kind);
        void UpdateEventData(IList<CmsEventRecordView> eventViewList);
        void DeleteEventData(IList<CmsEventRecordView> eventViewList);
        void AddEventData(IList<CmsEventRecordView> eventViewList);
        bool CanManageEvents();
    }
    /// <summary>
    /// Each event has a method of the same name without the Event suffix and with matching
    /// parameters; EventsLoaded takes none.
    /// </summary>
    public interface IEventDataServiceEvents : IClientEvents
    {
        event Action<IList<CmsEventRecordView>> UserEventDataUpdatedEvent;
        event Action<IList<CmsEventRecordView>> UserEventDataDeletedEvent;
        event Action<IList<CmsEventRecordView>> EventDataUpdatedEvent;
        event Action<IList<CmsEventRecordView>> EventDataAddedEvent;
        event Action<IList<CmsEventRecordView>> EventDataDeletedEvent;
        event Action EventsLoadedEvent;
        void UserEventDataDeleted(IList<CmsEventRecordView> eventData);
        void UserEventDataUpdated(IList<CmsEventRecordView> eventData);
        void EventDataUpdated(IList<CmsEventRecordView> eventData);
        void EventDataAdded(IList<CmsEventRecordView> eventData);
        void EventDataDeleted(IList<CmsEventRecordView> eventData);
        void EventsLoaded();
    }
}
