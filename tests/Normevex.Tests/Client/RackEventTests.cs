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
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Tests.CoreDisplay;
using Xunit;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// Rack events of an opened rack file: the event service gives the rack's recorded events,
    /// named by the asset they come from, and the user's events of the asked window, newest first.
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
    }
}
