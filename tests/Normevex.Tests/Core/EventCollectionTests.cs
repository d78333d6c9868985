using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Normevex.Core.Cache;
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
    /// service of EventModule): against the simulator, which answers no system, alarm or
    /// acknowledgement requests, a collection cycle stores no event and reports the unacknowledged
    /// counts recounted from the events already in the store.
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
            public Record GetRecord(Guid id) => null;
            public void UpdateData(IEnumerable<Data> data_set) { }
        }

        [Fact]
        public void TheSimulatorOffersNoEventsSoOnlyTheStoredOnesAreCounted()
        {
            Directory.CreateDirectory(folder);
            var builder = new ContainerBuilder();
            DeviceDiscoveryTests.RegisterStores(builder, folder, DeviceStores, new EventView());
            var selector = new ConnectedSelector();
            builder.RegisterInstance<IDeviceSelector>(selector);
            builder.RegisterInstance<IActiveDisplayConfig>(new LoadedConfig());
            builder.Register(c => new CacheService(() => null)).As<ICacheService>().SingleInstance();
            builder.Register(c => new Poller(100, "Middle")).Named<IPoller>("Middle").As<IPoller>().SingleInstance();
            builder.RegisterModule(new EventModule());
            builder.RegisterModule(new DeviceModule(true, false));
            using (var container = builder.Build())
            {
                container.Resolve<IEnumerable<IStore>>().Each(s => ((Store)s).Start());
                var service = container.Resolve<IDeviceService>();
                container.Resolve<IEnumerable<IPoller>>().Each(p => p.Start());

                var devices = container.ResolveKeyed<IStore>(Stores.InMemory);
                var simulator = DeviceDiscoveryTests.WaitFor(() => devices.All(new Device()).FirstOrDefault(d => d.ConnectionType == ConnectionType.Simulator));
                var sam = new Module { Id = Guid.NewGuid(), Name = "SAM", SlotNumber = 1 };
                Assert.True(service.ActivateSimulator(DeviceDiscoveryTests.WriteRackFile(folder, sam)));
                simulator.Service = service;
                simulator.Status = CommunicationStatus.Connected;
                selector.ActiveDevice = simulator;
                DeviceSelector.Selector = selector;

                // One unacknowledged alarm was collected earlier; the cache still shows other counts.
                var events = container.ResolveKeyed<IStore>(Stores.Event);
                events.AddMany(new[] { new EventView { Id = Guid.NewGuid(), SequenceNumber = 7, EventType = Resource.AlarmEvents, Source = sam.Id } });
                var cache = container.Resolve<ICacheService>();
                cache.Set(EventCollectionService.UnacknowledgedAlarmEvents, 5);
                cache.Set(EventCollectionService.UnacknowledgedSystemEvents, 5);

                // The event poller runs every 7 s.
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while ((int)cache.Get(EventCollectionService.UnacknowledgedSystemEvents) != 0 && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(100);
                }

                Assert.Empty(simulator.Get(Resource.AlarmEvents, new List<Record> { EventCollectionService.RequestEvent(EventCollectionService.REQUEST_LATEST_SEQUENCE) }));
                Assert.Equal(1, cache.Get(EventCollectionService.UnacknowledgedAlarmEvents));
                Assert.Equal(0, cache.Get(EventCollectionService.UnacknowledgedSystemEvents));
                Assert.Equal(new uint[] { 7 }, events.All(new EventView()).Select(e => e.SequenceNumber));
            }
        }
    }
}
