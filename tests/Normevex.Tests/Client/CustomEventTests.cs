using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Moq;
using Normevex.Client.CMS.Modules;
using Normevex.Client.CMS.Services;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Setpoint.Core.Repository;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Services;
using Normevex.Tests.CoreDisplay;
using Xunit;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// Custom events on the plots: the custom event view of the event-frame plugin (as CMSModule
    /// gives it the event connection service and the plot time) holds, after each data update,
    /// the user-set states (state-category events) of the plotted machines within the plot time; alarms, other machines'
    /// events and events outside the window are left out. The events come from an opened rack
    /// file's event service, as the crash data module registers it; a custom event added and
    /// deleted through the view goes through that service to its store, the SignalR store.
    /// </summary>
    public class CustomEventTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-custom-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void TheViewHoldsTheUserEventsOfThePlottedAssetsInThePlotTime()
        {
            Directory.CreateDirectory(folder);
            var root = FileCollectionRangeTests.Place(NormevexAFElementType.Database, "site");
            var pump = FileCollectionRangeTests.Place(NormevexAFElementType.Machine, "Pump 1", root);
            var fan = FileCollectionRangeTests.Place(NormevexAFElementType.Machine, "Fan 1", root);
            var provider = FileCollectionRangeTests.NewRackProvider(folder, root, pump, fan);
            Assert.True(provider.Connect(FileCollectionRangeTests.RackFile(Path.Combine(folder, "site.cms"))));
            var reader = new Mock<IBufferedDataRetrieval>();
            reader.Setup(r => r.IsActive()).Returns(true);
            reader.Setup(r => r.GetValues(It.IsAny<CrashFileTypes>(), It.IsAny<IList<CacheId>>(), It.IsAny<DateTime>(), It.IsAny<DateTime>(), It.IsAny<int>(), It.IsAny<DataRetrievalAlgorithm>(), It.IsAny<CancellationTokenSource>()))
                .Returns(new List<TimeSeriesData>());
            RepositoryService.ApplicationDataPath = folder;
            var builder = new ContainerBuilder();
            builder.RegisterModule(new CrashDataModule("CMSReader"));
            builder.Register(c => new RepositoryServiceEvents()).As<IRepositoryServiceEvents>().SingleInstance();
            builder.Register(c => new MemoryRepositoryService(() => c.Resolve<IRepositoryServiceEvents>())).Named<IRepositoryService>("Memory").SingleInstance();
            builder.RegisterInstance(provider).Named<IProvider>("Rack").Named<IProviderEvents>("Rack");
            builder.RegisterInstance(reader.Object).Named<IBufferedDataRetrieval>("CMSReader").Named<IBufferedDataRetrieval>("Folder Reader");
            builder.RegisterInstance(FileCollectionRangeTests.NewStore(folder, Stores.Assets, new Location())).Keyed<IStore>(Stores.Assets);
            using var container = builder.Build();
            var signalR = container.ResolveKeyed<IStore>(Stores.SignalR);
            ((Store)signalR).Start();
            var rackEvents = Assert.Single(container.Resolve<IEnumerable<IEventDataServiceType>>());
            var events = new EventDataConnectionService(container.Resolve<IEnumerable<IEventDataServiceType>>(), container.Resolve<IEnumerable<IEventDataAuditServiceType>>(), container.Resolve<IEnumerable<IEventDataServiceEventsType>>());
            var plotTime = new TimeAndModeService(TimeSources.Plot, null, null, null, null, null, "Plot Time");
            plotTime.SetTimeAndMode(Start.AddHours(1), new Range<DateTime>(Start, Start.AddHours(1)), TimeSeriesMode.Historical);
            var view = new CustomEventDataViewModel(FileCollectionRangeTests.NewStore(folder, Stores.Measurement, new CmsEventRecordView()),
                signalR, "CustomEventDataView", provider, events, plotTime);

            // A machine state set by the user: a user-defined event in the state category.
            CmsEventRecordView Event(Location machine, EventType type, int minutes)
            {
                var ev = DataTranslationHelper.GetCmsEventViewFromMpsEventView(new EventView { Id = Guid.NewGuid(), Source = machine.AssetId, ChannelType = "User",
                    TimeStamp = Start.AddMinutes(minutes), EndTimeStamp = Start.AddMinutes(minutes), Severity = EventSeverity.Information, EventType = Resource.SystemEvents, Event = type },
                    provider.GetPropertyMap(), provider);
                ev.Categories = new List<Category> { new Category { Id = Guid.NewGuid(), ParentId = ev.Id, Template = "Setpoint.Category.EventFrame.State" } };
                return ev;
            }
            var running = Event(pump, EventType.UserDefinedState, 20);
            var before = Event(pump, EventType.UserDefinedState, -30);
            rackEvents.AddEventData(new List<CmsEventRecordView> { before, Event(pump, EventType.Danger, 25), Event(fan, EventType.UserDefinedState, 30), Event(pump, EventType.UserDefinedState, 90) });
            view.AddCustomEvent(running);

            view.SetContextIds(new List<Plot> { new Plot { AssetId = pump.AssetId } });
            view.DataUpdateComplete();

            Assert.Equal(running.Id, Assert.Single(view.CustomEvents).Id);
            Assert.Contains(signalR.All(new CmsEventRecordView()), e => e.Id == running.Id);

            view.DeleteCustomEvent(running);
            view.DataUpdateComplete();

            Assert.Empty(view.CustomEvents);
            Assert.DoesNotContain(signalR.All(new CmsEventRecordView()), e => e.Id == running.Id);
        }
    }
}
