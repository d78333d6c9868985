using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Normevex.Collector.Service.ViewModels;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Collector
{
    /// <summary>
    /// The setup screen's view models as CollectionClientSetupModule registers them, on the
    /// settings store: the rack list with the statuses the service reports, and the PI settings. The AF and
    /// file settings view models bind WPF routed commands when they are made, so they do not load
    /// under Mono.
    /// </summary>
    public class SetupViewModelTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-setup-" + Guid.NewGuid().ToString("N"));
        private readonly IContainer container;
        private readonly Store store;

        public SetupViewModelTests()
        {
            RepositoryService.ApplicationDataPath = folder;
            var builder = new ContainerBuilder();
            builder.RegisterModule(new RepositoryServiceModule());
            container = builder.Build();
            store = new Store(new SimpleFactory<IRepositoryService>(container.Resolve<IRepositoryService>()), new RepositoryServiceEvents(), Stores.Present, folder,
                new List<Record> { new RackCollectionConfiguration(), new RackJobConfiguration(), new AdapterDatabase(), new RackCollectionConfigurationView() });
            store.Start();
        }

        public void Dispose()
        {
            container.Dispose();
            // the view models' last save may still be writing into the folder
            for (int i = 0; ; i++)
            {
                try
                {
                    Directory.Delete(folder, true);
                    break;
                }
                catch (IOException) when (i < 20)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        private Guid AddRack(bool offline)
        {
            var rack = new RackCollectionConfiguration { Id = Guid.NewGuid(), RackName = offline ? "Upload" : "Rack", IPAddress = "127.0.0.1", IsOfflineRack = offline, DeviceType = "SETPOINT" };
            store.AddMany(new List<Record> { rack, new RackJobConfiguration { Id = Guid.NewGuid(), RackConfigurationId = rack.Id, IsCollecting = true } });
            return rack.Id;
        }

        [Fact]
        public void TheRackListShowsItsRacksAndTheStatusesTheServiceReports()
        {
            var online = AddRack(false);
            var offline = AddRack(true);
            var statusEvents = new ServiceComponentStatusEvents();
            RackConfigurationViewModel Create(Func<RackCollectionConfigurationView, bool> where) =>
                new RackConfigurationViewModel(store, null, null, statusEvents, new ServiceValidationEvents(), null, new Poller(60000, "Rack Status Poller"), where) { Active = true };

            var uploads = Create(r => r.RackConfiguration.IsOfflineRack);
            var racks = Create(null);
            WaitFor(() => racks.Items.Count == 2 && uploads.Items.Count == 1);
            Assert.Equal(new[] { offline }, uploads.Items.Select(r => r.Id));
            Assert.Equal(2, racks.Items.Count);

            // The service's status callback: every component configured is collecting, one in
            // error puts the rack in error with its message.
            RackComponentStatus Status(RackConfigurationState state, string error = "") =>
                new RackComponentStatus { Id = Guid.NewGuid(), AdapterRackRecordId = online, State = state, ErrorString = error, Type = "RACK" };
            var rack = racks.Items.OfType<RackCollectionConfigurationView>().Single(r => r.Id == online);
            statusEvents.ComponentStatusChanged(new List<RackComponentStatus> { Status(RackConfigurationState.Configured), Status(RackConfigurationState.Configured) });
            WaitFor(() => rack.Status == CollectionStatus.Collecting);
            Assert.Equal(CollectionStatus.Collecting, rack.Status);

            statusEvents.ComponentStatusChanged(new List<RackComponentStatus> { Status(RackConfigurationState.Configured), Status(RackConfigurationState.InError, "No AF server") });
            WaitFor(() => rack.Status == CollectionStatus.InError);
            Assert.Equal(CollectionStatus.InError, rack.Status);
            Assert.Contains("No AF server", rack.ErrorStatus);
        }

        [Fact]
        public void PiSettingsFillAnEmptyPiServerWithTheDefaultServerOnlyWithAf()
        {
            var destination = new AdapterDatabase { Id = Guid.NewGuid(), DatabaseType = DatabaseType.PI, ServerName = string.Empty, IsActive = true };
            store.AddMany(new List<Record> { destination });

            new PiServerDestinationViewModel("PI", "Collector", store, d => d.DatabaseType == DatabaseType.PI) { Active = true };
            Thread.Sleep(500);
            Assert.Equal(string.Empty, store.All(new AdapterDatabase()).Single().ServerName);

            new PiServerDestinationViewModel("PI", "Collector", store, d => d.DatabaseType == DatabaseType.PI) { IncludeAF = true, Active = true };
            var defaultServer = new OSIsoft.AF.PI.PIServers().DefaultPIServer.Name;
            WaitFor(() => store.All(new AdapterDatabase()).Single().ServerName == defaultServer);
            Assert.Equal(defaultServer, store.All(new AdapterDatabase()).Single().ServerName);
        }
    }
}
