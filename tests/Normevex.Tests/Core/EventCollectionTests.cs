using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Moq;
using Normevex.Core.Cache;
using Normevex.Core.Client;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Events;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using Setpoint.Core.Repository;
using Xunit;
using Module = Normevex.Core.Domain.Module;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Event collection as DeviceModule wires it (the rack connection gets the event collection
    /// service of EventModule): the simulator, with the module's random events on, keeps a
    /// measurement going into and out of danger as alarm events, and a collection cycle stores
    /// them and recounts the unacknowledged ones.
    /// </summary>
    public class EventCollectionTests : IDisposable
    {
        private static readonly Stores[] DeviceStores = { Stores.InMemory, Stores.Online, Stores.Templates, Stores.Simulator, Stores.Event };
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-events-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            DeviceSelector.Selector = null;
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The selector of a client connected to the simulator. The client's own selector and
        /// display configuration do not load under Mono (WPF), so these stand in for them.
        /// </summary>
        private sealed class ConnectedSelector : IDeviceSelector
        {
            public IDevice ActiveDevice { get; set; }
            public bool IsConnected { get => true; set { } }
            public bool IsRemoteConnection => false;
            public ObservableCollection<Record> Items { get; } = new ObservableCollection<Record>();
            public event Action<Device> NewActiveDevice { add { } remove { } }
            public event Action ConnectionEstablished { add { } remove { } }
        }

        private sealed class LoadedConfig : IActiveDisplayConfig
        {
            public string GetAssetPath(Guid sourceId) => string.Empty;
            public event Action ConfigurationLoaded { add { } remove { } }
            public ObservableCollection<Record> Trains { get; set; }
            public ObservableCollection<Record> Racks { get; set; }
            public ObservableCollection<Slot> Slots { get; set; }
            public ObservableCollection<Channel> Channels { get; set; }
            public ObservableCollection<Measurement> Measurements { get; set; }
            public ObservableCollection<Module> Modules { get; set; }
            public ObservableCollection<Relay> Relays { get; set; }
            public bool IsConfigurationLoaded { get => true; set { } }
            public Channel GetCorrespondingChannel(Guid source) => null;
            public Record Known { get; set; }
            public Record GetRecord(Guid id) => Known?.Id == id ? Known : null;
            public void UpdateData(IEnumerable<Data> data_set) { }
        }

        /// <summary>
        /// Connecting (SetActiveDevice) stores the rack's configuration through a WPF markup
        /// extension that does not load under Mono, so the simulator is started as the rack
        /// connection starts it on connect.
        /// </summary>
        [Fact]
        public void DangerValuesOfTheSimulatorAreCollectedAsAlarmEvents()
        {
            Directory.CreateDirectory(folder);
            var builder = new ContainerBuilder();
            DeviceDiscoveryTests.RegisterStores(builder, folder, DeviceStores, new EventView(), new Measurement());
            var selector = new ConnectedSelector();
            var config = new LoadedConfig();
            builder.RegisterInstance<IDeviceSelector>(selector);
            builder.RegisterInstance<IActiveDisplayConfig>(config);
            builder.Register(c => new CacheService(() => null)).As<ICacheService>().SingleInstance();
            builder.Register(c => new Poller(100, "Middle")).Named<IPoller>("Middle").As<IPoller>().SingleInstance();
            builder.RegisterModule(new EventModule());
            builder.RegisterModule(new DeviceModule(true, false) { SimulateRandomEvents = true });
            using (var container = builder.Build())
            {
                container.Resolve<IEnumerable<IStore>>().Each(s => ((Store)s).Start());
                var service = container.Resolve<IDeviceService>();
                container.Resolve<IEnumerable<IPoller>>().Each(p => p.Start());

                var devices = container.ResolveKeyed<IStore>(Stores.InMemory);
                var simulator = DeviceDiscoveryTests.WaitFor(() => devices.All(new Device()).FirstOrDefault(d => d.ConnectionType == ConnectionType.Simulator));
                var speed = new Measurement { Id = Guid.NewGuid(), Name = "Speed", Minimum = 0, Maximum = 10 };
                config.Known = speed;
                Assert.True(service.ActivateSimulator(DeviceDiscoveryTests.WriteRackFile(folder, speed)));
                container.Resolve<SimulatorProtocol>().Start();
                simulator.Service = service;
                simulator.Status = CommunicationStatus.Connected;
                selector.ActiveDevice = simulator;
                DeviceSelector.Selector = selector;
                var cache = container.Resolve<ICacheService>();
                cache.Set(EventCollectionService.UnacknowledgedAlarmEvents, 5);

                // The values are read until one goes into danger and a later one comes out of it.
                Func<bool> danger = () => (((Data)simulator.Get(Resource.CurrentData).Single()).Status & (uint)DataStatus.DataStatusChannelDanger) != 0;
                for (var polls = 0; polls < 5000 && !danger(); polls++)
                {
                }
                for (var polls = 0; polls < 100 && danger(); polls++)
                {
                }

                // The event poller runs every 7 s.
                var events = container.ResolveKeyed<IStore>(Stores.Event);
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while ((int)cache.Get(EventCollectionService.UnacknowledgedAlarmEvents) != 2 && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(100);
                }

                var stored = events.All(new EventView()).OrderBy(e => e.SequenceNumber).ToList();
                Assert.Equal(new uint[] { 1, 2 }, stored.Select(e => e.SequenceNumber));
                Assert.All(stored, e => Assert.Equal((EventType.Danger, speed.Id, Resource.AlarmEvents, false), (e.Event, e.Source, e.EventType, e.Acknowledged)));
                Assert.Equal(new[] { (Direction.In, EventSeverity.Danger), (Direction.Out, EventSeverity.Information) }, stored.Select(e => (e.EventDirection, e.Severity)));
                Assert.Equal(0, cache.Get(EventCollectionService.UnacknowledgedSystemEvents));
                var latest = simulator.Get(Resource.AlarmEvents, new List<Record> { EventCollectionService.RequestEvent(EventCollectionService.REQUEST_LATEST_SEQUENCE) });
                Assert.Equal(2u, ((Event)latest.Single()).SequenceNumber);
            }
        }

        /// <summary>
        /// The client's event service takes deleted alarm events off the displays ten a poll; the
        /// rest are taken off at the next poll.
        /// </summary>
        [Fact]
        public void AlarmEventsDeletedBeyondTenBetweenTwoPollsLeaveTheDisplaysAtTheNextPoll()
        {
            Directory.CreateDirectory(folder);
            Action poll = null;
            var poller = new Mock<IPoller>();
            poller.Setup(p => p.Loop(It.IsAny<Action>())).Callback<Action>(a => poll = a);
            var config = new Mock<IActiveDisplayConfig>();
            var service = new ClientEventService(config.Object, new Mock<IStore>().Object, poller.Object);
            var deleted = Enumerable.Range(0, 12).Select(i => new EventView { Id = Guid.NewGuid(), Source = Guid.NewGuid(), EventType = Resource.AlarmEvents }).ToList();

            service.EventsStore_Deleted(deleted);
            poll();
            poll();

            deleted.Each(e => config.Verify(c => c.GetCorrespondingChannel(e.Source), Times.Once()));
        }
    }
}
