using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Normevex.Client.CMS.Services;
using Normevex.Core;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Tests.CoreDisplay;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// Rack events of an opened rack file: the event service gives the rack's recorded events,
    /// named by the asset they come from, and the user's events of the asked window, newest first;
    /// on a remote connection, events the remote side pushes reach the running view of their asset.
    /// </summary>
    public class RackEventTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-rackev-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static EventView Alarm(Guid source, DateTime time)
        {
            return new EventView { Id = Guid.NewGuid(), Source = source, ChannelType = "Danger", TimeStamp = time, EndTimeStamp = time, Severity = EventSeverity.Danger, EventType = Resource.AlarmEvents, Event = EventType.Danger };
        }

        [Fact]
        public void RecordedEventsAndTheUsersEventsOfTheWindowComeNewestFirst()
        {
            Directory.CreateDirectory(folder);
            var root = FileCollectionRangeTests.Place(NormevexAFElementType.Database, "site");
            var pump = FileCollectionRangeTests.Place(NormevexAFElementType.Point, "Pump 1", root);
            var provider = FileCollectionRangeTests.NewRackProvider(folder, root, pump);
            Assert.True(provider.Connect(FileCollectionRangeTests.RackFile(Path.Combine(folder, "site.cms"))));

            var recorded = new TimeSeriesData(CacheId.Empty, new Normevex.Core.Client.Helpers.Range<DateTime>(Start, Start), Start);
            recorded.Points.Add(new NormevexValue(Start.AddMinutes(10), 0, 0) { Description = Alarm(pump.AssetId, Start.AddMinutes(10)) });
            var reader = new Mock<IBufferedDataRetrieval>();
            reader.Setup(r => r.IsActive()).Returns(true);
            reader.Setup(r => r.GetValues(CrashFileTypes.Event, It.IsAny<IList<CacheId>>(), Start, Start.AddHours(1), It.IsAny<int>(), It.IsAny<DataRetrievalAlgorithm>(), It.IsAny<CancellationTokenSource>()))
                .Returns(new List<TimeSeriesData> { recorded });
            var events = FileCollectionRangeTests.NewStore(folder, Stores.CMS, new CmsEventRecordView(), new CmsEvent(), new AssetAttribute(), new Category());
            var locations = FileCollectionRangeTests.NewStore(folder, Stores.Assets, new Location());
            var service = new RackEventService(provider, provider, new[] { reader.Object }, events, locations);

            var inWindow = DataTranslationHelper.GetCmsEventViewFromMpsEventView(Alarm(Guid.NewGuid(), Start.AddMinutes(40)), provider.GetPropertyMap(), provider);
            var outside = DataTranslationHelper.GetCmsEventViewFromMpsEventView(Alarm(Guid.NewGuid(), Start.AddHours(2)), provider.GetPropertyMap(), provider);
            Assert.True(service.CanManageEvents());
            service.AddEventData(new List<CmsEventRecordView> { inWindow, outside });

            var read = service.GetEvents(Start, Start.AddHours(1));
            Assert.Equal(new[] { inWindow.Id, recorded.Points[0].Description.Id }, read.Select(ev => ev.Id));
            Assert.Equal("Pump 1", read[1].Attributes.Single(a => a.Key == "Asset Path").StringValue);
            Assert.Equal(Start.AddMinutes(10), read[1].Event.CursorTime);
        }

        [Fact]
        public void EventsPushedOverARemoteConnectionReachTheRunningViewOfTheirAsset()
        {
            Directory.CreateDirectory(folder);
            var root = FileCollectionRangeTests.Place(NormevexAFElementType.Database, "site");
            var pump = FileCollectionRangeTests.Place(NormevexAFElementType.Point, "Pump 1", root);
            var provider = FileCollectionRangeTests.NewRackProvider(folder, root, pump);
            var database = FileCollectionRangeTests.RackFile(Path.Combine(folder, "rack1"));
            database.ConnectionString = "net.tcp://127.0.0.1/remote";
            Assert.True(provider.Connect(database));
            var proxy = new Mock<IBufferedDataRetrieval>();
            proxy.Setup(p => p.IsActive()).Returns(true);
            proxy.Setup(p => p.GetValues(It.IsAny<CrashFileTypes>(), It.IsAny<IList<CacheId>>(), It.IsAny<DateTime>(), It.IsAny<DateTime>(), It.IsAny<int>(), It.IsAny<DataRetrievalAlgorithm>(), It.IsAny<CancellationTokenSource>()))
                .Returns(new List<TimeSeriesData>());
            proxy.Setup(p => p.GetValue(It.IsAny<CrashFileTypes>(), It.IsAny<IList<CacheId>>(), It.IsAny<DateTime>())).Returns(new List<TimeSeriesData>());
            var connector = new Mock<IRemoteConnector>();
            connector.Setup(c => c.DataProxy).Returns(proxy.Object);
            var remote = new Mock<IRemoteEvents>();
            var service = new RemoteRackEventService(provider, provider, FileCollectionRangeTests.NewStore(folder, Stores.ValueEvents, new CmsEventRecordView(), new CmsEvent(), new AssetAttribute(), new Category()),
                FileCollectionRangeTests.NewStore(folder, Stores.SettingsManager, new Location()), proxy.Object, connector.Object, remote.Object);
            service.Start();
            var view = new List<Guid<IAsset>> { pump.AssetId };
            Assert.Empty(service.GetEventData(view, Start, Start.AddHours(1), true));
            IList<CmsEventRecordView> added = null;
            var told = new ManualResetEventSlim();
            service.EventDataAddedEvent += evs => { added = evs; told.Set(); };

            remote.Raise(r => r.HasNewEventsEvent += null, new RemoteDataResponse { Data = new List<Record> { Alarm(pump.AssetId, Start.AddMinutes(20)), Alarm(Guid.NewGuid(), Start.AddMinutes(30)) }.ToStream() });

            Assert.True(told.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("Pump 1", Assert.Single(added).Attributes.Single(a => a.Key == "Asset Path").StringValue);
            Assert.Equal(Start.AddMinutes(20), Assert.Single(service.GetEventData(view, Start, Start.AddHours(1), true)).Event.CursorTime);
        }
    }
}
