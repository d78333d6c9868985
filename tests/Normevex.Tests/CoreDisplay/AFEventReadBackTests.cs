using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;
using Normevex.Core.Client;
using Normevex.Core.Interfaces;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Services;
using Setpoint.Core.Repository;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// AF events: a rack event, translated to a CMS event as the program does, is written by the AF
    /// event service as an event frame and read back through the same service as an event.
    /// </summary>
    public class AFEventReadBackTests
    {
        [Fact]
        public void RackEventWrittenAsEventFrameReadsBackAsEvent()
        {
            var folder = Path.Combine(Path.GetTempPath(), "nvx-afev-" + Guid.NewGuid().ToString("N"));
            var server = "afev-" + Guid.NewGuid().ToString("N");
            var rack = new SystemRecord { Id = Guid.NewGuid(), RackName = "RACK3" };
            try
            {
                AFStructureTests.ConfigureRack(folder, server, rack, out _);
                var provider = new AFProvider(null, null, null, null, null);
                Assert.True(provider.Connect(new Database { ServerName = server, DatabaseName = "Setpoint", Type = DatabaseType.OSIPI }));
                var events = new RepositoryServiceEvents();
                var locations = new Store(new SimpleFactory<IRepositoryService>(new MemoryRepositoryService(() => events), events), events, Stores.Templates, folder, new List<Record> { new Unit() });
                var service = new AFEventService(provider, null, null, locations, null, 10);

                var time = DateTime.UtcNow.AddMinutes(-3);
                var view = new EventView { Id = Guid.NewGuid(), ChannelType = "Danger", TimeStamp = time, EndTimeStamp = time, Severity = EventSeverity.Danger, EventType = Resource.AlarmEvents, Event = EventType.Danger };
                var written = DataTranslationHelper.GetCmsEventViewFromMpsEventView(view, provider.GetPropertyMap(), provider);
                written.Event.CursorTime = time;
                Assert.True(service.CanManageEvents());
                service.AddEventData(new List<CmsEventRecordView> { written });

                var read = service.GetEvents(time.AddMinutes(-1), time.AddMinutes(1)).Single();
                Assert.Equal(EventType.Danger, read.EventType);
                Assert.Equal(EventSeverity.Danger, read.Severity);
                Assert.Equal(time, read.Event.StartTime, TimeSpan.FromSeconds(1));
                Assert.Contains(read.Attributes, a => a.Key == "EventCategory" && a.IntValue == (int)Resource.AlarmEvents);
                Assert.Empty(service.GetEvents(time.AddMinutes(1), time.AddMinutes(2)));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
