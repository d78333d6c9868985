using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Moq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.Core.Threading;
using Normevex.CoreDisplay.DataSources;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Xunit;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// The event data source (as the client module creates it, over the event data service and the
    /// overall time) gives a machine's alarm events in the time window, oldest first, and passes
    /// events added inside the window on to its subscribers.
    /// </summary>
    public class EventDataSourceTests
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        private readonly Mock<IEventDataService> events = new Mock<IEventDataService>();

        private readonly Mock<IEventDataServiceEvents> added = new Mock<IEventDataServiceEvents>();

        private readonly ITimeService overall = TimeAndModeService.CreateTemporary(null, Start.ToLocalTime(), Start.AddHours(1).ToLocalTime());

        private readonly Guid machine = Guid.NewGuid();

        private static CmsEventRecordView Event(double minutes)
        {
            var time = Start.AddMinutes(minutes);
            return new CmsEventRecordView { Event = new CmsEvent { StartTime = time, EndTime = time, CursorTime = time } };
        }

        private CacheId Element(Guid typeId)
        {
            return new CacheId(machine, Guid.Empty, string.Empty, string.Empty, typeId, (int)TimeSources.User);
        }

        [Fact]
        public void AMachinesAlarmEventsInTheWindowComeOldestFirst()
        {
            // The event service answers newest first (a historical window, as the time given here).
            var stored = new List<CmsEventRecordView> { Event(40), Event(10) };
            events.Setup(e => e.GetEventData(It.Is<IList<Guid<IAsset>>>(ids => ids.Single().RawGuid == machine), It.Is<DateTime>(t => t.ToUniversalTime() == Start), It.Is<DateTime>(t => t.ToUniversalTime() == Start.AddHours(1)), true, false)).Returns(stored);
            var source = new EventDataSource(null, events.Object, added.Object, overall, "Event Data Source");

            var data = Assert.Single(Assert.Single(source.GetData(new List<CacheId> { Element(DataReference.HasManyAlarmEvents) }, new List<ITimeService> { overall }, DataRetrievalAlgorithm.Interpolation, 100, new CancellationTokenSource())));

            Assert.Equal(machine, data.Id);
            Assert.Equal(new[] { stored[1], stored[0] }, data.Points.Select(p => p.Description));
            Assert.Equal(new[] { 10.0, 40 }, data.Points.Select(p => (p.TimeValue.ToUniversalTime() - Start).TotalMinutes));
            // Other measurements are not the event source's.
            Assert.Empty(source.GetData(new List<CacheId> { Element(DataReference.HasData) }, new List<ITimeService> { overall }, DataRetrievalAlgorithm.Interpolation, 100, new CancellationTokenSource()));
        }

        [Fact]
        public void EventsAddedInsideTheWindowGoToTheSubscribers()
        {
            TheDataStore.Callback = new SchedulerService();
            var source = new EventDataSource(null, events.Object, added.Object, overall, "Event Data Source");
            var received = new BlockingCollection<IList<TimeSeriesData>>();
            var subscriber = new DataSourceSubscriptionInfo(Guid.NewGuid(), received.Add, TimeSeriesType.Event, 100, 100) { Elements = new List<CacheId> { Element(DataReference.HasManyAlarmEvents) } };
            source.SubscribeForData(subscriber, new List<Tuple<ITimeService, TimeChanges>>());

            var inside = Event(20);
            added.Raise(a => a.EventDataAddedEvent += null, new List<CmsEventRecordView> { Event(-5), inside, Event(70) });

            Assert.True(received.TryTake(out var data, 10000));
            var point = Assert.Single(Assert.Single(data).Points);
            Assert.Same(inside, point.Description);
            Assert.False(data[0].ClearData);
        }
    }
}
