using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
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
    /// Device discovery as DeviceModule wires it: the simulator is found as a device, activated
    /// with a configuration file, connected, and then answers commands through the device service.
    /// </summary>
    public class DeviceDiscoveryTests : IDisposable
    {
        private static readonly Stores[] DeviceStores = { Stores.InMemory, Stores.Online, Stores.Templates, Stores.Simulator };
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-device-" + Guid.NewGuid().ToString("N"));
        private readonly IContainer container;

        public DeviceDiscoveryTests()
        {
            container = BuildDeviceContainer(folder);
        }

        /// <summary>
        /// DeviceModule with the stores and the "Middle" poller it resolves, started as
        /// ApplicationModule starts them: stores first, then the pollers.
        /// </summary>
        internal static IContainer BuildDeviceContainer(string folder)
        {
            Directory.CreateDirectory(folder);
            var builder = new ContainerBuilder();
            RegisterStores(builder, folder, DeviceStores);
            builder.Register(c => new Poller(100, "Middle")).Named<IPoller>("Middle").As<IPoller>().SingleInstance();
            builder.RegisterModule(new DeviceModule(false, false));
            var container = builder.Build();
            container.Resolve<IEnumerable<IStore>>().Each(s => ((Store)s).Start());
            container.Resolve<IEnumerable<IPoller>>().Each(p => p.Start());
            return container;
        }

        /// <summary>
        /// The stores on an in-memory repository service, keyed by name, holding the device records
        /// and the other record types given.
        /// </summary>
        internal static void RegisterStores(ContainerBuilder builder, string folder, IEnumerable<Stores> stores, params Record[] otherTypes)
        {
            builder.Register(c => new RepositoryServiceEvents()).As<IRepositoryServiceEvents>().SingleInstance();
            builder.Register(c => new MemoryRepositoryService(() => c.Resolve<IRepositoryServiceEvents>())).As<IRepositoryService>().SingleInstance();
            foreach (var store in stores)
            {
                builder.Register(c => new Store(new SimpleFactory<IRepositoryService>(c.Resolve<IRepositoryService>(), (IClientEvents)c.Resolve<IRepositoryServiceEvents>()),
                        c.Resolve<IRepositoryServiceEvents>(), store, folder, new List<Record> { new Device(), new ModuleInformation(), new Module() }.Concat(otherTypes).ToList()))
                    .Keyed<IStore>(store).As<IStore>().SingleInstance();
            }
        }

        /// <summary>
        /// A rack configuration file (.set) holding the records.
        /// </summary>
        internal static string WriteRackFile(string folder, params Record[] records)
        {
            var file = Path.Combine(folder, "rack.set");
            using (var stream = File.Create(file))
            {
                new MetFile(MetFileType.Default).ToStream(stream, records.ToList().ToStream(), false);
            }

            return file;
        }

        public void Dispose()
        {
            container.Dispose();
            Directory.Delete(folder, true);
        }

        internal static T WaitFor<T>(Func<T> probe) where T : class
        {
            for (int i = 0; i < 100; i++)
            {
                var result = probe();
                if (result != null)
                {
                    return result;
                }

                Thread.Sleep(100);
            }

            throw new TimeoutException();
        }

        /// <summary>
        /// Connecting (SetActiveDevice) is not run: it stores the rack's configuration through
        /// All.AllStores, and All is a WPF markup extension that does not load under Mono.
        /// </summary>
        [Fact]
        public void SimulatorIsFoundAndAnswersCommandsFromItsConfigurationFile()
        {
            var service = container.Resolve<IDeviceService>();
            var devices = container.ResolveKeyed<IStore>(Stores.InMemory);
            var simulator = WaitFor(() => devices.All(new Device()).FirstOrDefault(d => d.ConnectionType == ConnectionType.Simulator));
            Assert.Contains(devices.All(new Device()), d => d.ConnectionType == ConnectionType.Viewer);

            var sam = new ModuleInformation { Id = Guid.NewGuid(), Number = 1, SerialNumber = "SN-1" };
            var monitor = new ModuleInformation { Id = Guid.NewGuid(), Number = 2, SerialNumber = "SN-2" };
            var configured = new Module { Id = Guid.NewGuid(), Name = "Monitor", SlotNumber = 2 };
            var file = WriteRackFile(folder, sam, monitor, configured);

            // Before activation the aggregate answers with nothing.
            Assert.Equal(0, service.GetStream(simulator.Id, Resource.MainConfig).Length);
            Assert.True(service.ActivateSimulator(file));

            var config = service.GetStream(simulator.Id, Resource.MainConfig).ToObjects();
            Assert.Equal(new[] { "Monitor" }, config.OfType<Module>().Select(m => m.Name));
            Assert.Equal(2, config.OfType<ModuleInformation>().Count());
            var slot2 = service.GetSlotStream(simulator.Id, Resource.ManufacturingInformation, 2).ToObjects<ModuleInformation>();
            Assert.Equal("SN-2", slot2.Single().SerialNumber);
            var time = service.GetStream(simulator.Id, Resource.Time).ToObjects<Normevex.Core.Domain.DataRecords.Data>().Single();
            Assert.True(Math.Abs((DateTime.UtcNow - time.TimeStamp).TotalMinutes) < 1);
            Assert.Throws<System.ServiceModel.FaultException<InvalidOperationException>>(() => service.GetStream(Guid.NewGuid(), Resource.Time));

            // A configuration sent to one slot updates and adds that module's records.
            var renamed = new Module { Id = configured.Id, Name = "Bearing monitor", SlotNumber = 2 };
            var added = new Module { Id = Guid.NewGuid(), Name = "Speed", SlotNumber = 3 };
            service.SetStream(new Set { DeviceId = simulator.Id, MessageId = Guid.NewGuid(), Resource = Resource.MainConfig, Slot = 2, Body = new List<Record> { renamed, added }.ToStream() });
            config = service.GetStream(simulator.Id, Resource.MainConfig).ToObjects();
            Assert.Equal(new[] { "Bearing monitor", "Speed" }, config.OfType<Module>().Select(m => m.Name).OrderBy(n => n));
            Assert.Equal(2, config.OfType<ModuleInformation>().Count());
        }

        [Fact]
        public void OnlyConfigurationFilesActivateTheSimulatorAndDeactivatingSilencesIt()
        {
            var service = container.Resolve<IDeviceService>();
            var devices = container.ResolveKeyed<IStore>(Stores.InMemory);
            var simulator = WaitFor(() => devices.All(new Device()).FirstOrDefault(d => d.ConnectionType == ConnectionType.Simulator));
            var file = WriteRackFile(folder, new ModuleInformation { Id = Guid.NewGuid(), Number = 1, SerialNumber = "SN-1" });

            // A recording (.cms) needs playback, which this module was built without.
            Assert.Throws<InvalidOperationException>(() => service.ActivateSimulator(Path.Combine(folder, "site.cms")));
            Assert.Throws<NotSupportedException>(() => service.ActivateSimulator(Path.Combine(folder, "rack.txt")));

            Assert.True(service.ActivateSimulator(file));
            Assert.Single(service.GetStream(simulator.Id, Resource.ManufacturingInformation).ToObjects<ModuleInformation>());
            service.DeactivateSimulator();
            Assert.Equal(0, service.GetStream(simulator.Id, Resource.ManufacturingInformation).Length);
        }
    }
}
