using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Autofac;
using Normevex.Client.Modules;
using Normevex.Collector.Service.ViewModels;
using Normevex.Core.Collection;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Modules;
using Normevex.Core.Repository;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using Normevex.Tests.Core;
using Xunit;
using Module = Autofac.Module;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Collector
{
    /// <summary>
    /// The setup screen, built from its own registrations, against the collector's running
    /// repository service: the setup's store is the service's collection metadata (the collection
    /// module's store for a client), so its rack list holds the racks the service keeps there, and
    /// a rack saved or deleted in the list is saved or deleted there; the merge the service runs
    /// when it stops and starts (its revision migrator) turns the setup's racks into the devices it
    /// collects.
    /// </summary>
    public class CollectionSetupTests
    {
        /// <summary>
        /// The repository channel and its events as the collection modules register them, given
        /// their binding and address (Mono cannot look a configured endpoint up here).
        /// </summary>
        private static void RegisterRepositoryChannel(ContainerBuilder builder)
        {
            builder.Register(c => new RepositoryServiceEvents()).Named<IRepositoryServiceEvents>("RepositoryEvents").SingleInstance();
            builder.Register(c => new ChannelWrapper<IRepositoryService>(new DuplexChannelFactory<IRepositoryService>(new InstanceContext(c.ResolveNamed<IRepositoryServiceEvents>("RepositoryEvents")),
                    new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue }, WcfDomain.RepositoryAddress), (IClientEvents)c.ResolveNamed<IRepositoryServiceEvents>("RepositoryEvents"), new Poller(60000, "Slow")))
                .Named<ChannelWrapper<IRepositoryService>>("RepositoryChannelWrapper").SingleInstance();
        }

        /// <summary>
        /// The setup screen's start (ServiceConfigModule without UseServices); its windows do not
        /// load under Mono, so in place of its setup module it registers the repository channel
        /// that module registers.
        /// </summary>
        private sealed class SetupScreen : ServiceConfigModule
        {
            public SetupScreen() : base("Collector")
            {
            }

            protected override Module LoadSetupScreen()
            {
                return new RepositoryChannel();
            }
        }

        private sealed class RepositoryChannel : Module
        {
            protected override void Load(ContainerBuilder builder)
            {
                RegisterRepositoryChannel(builder);
            }
        }

        private static RackCollectionConfigurationView Rack(string name)
        {
            var id = Guid.NewGuid();
            return new RackCollectionConfigurationView
            {
                Id = id,
                RackConfiguration = new RackCollectionConfiguration { Id = id, RackName = name, IPAddress = "127.0.0.1", Port = 8010, DeviceType = "SETPOINT" },
                RackJobConfiguration = new RackJobConfiguration { Id = Guid.NewGuid(), RackConfigurationId = id, IsCollecting = true }
            };
        }

        private static void SetUpAgainstTheRunningService()
        {
            var folder = (string)AppDomain.CurrentDomain.GetData("folder");
            var common = RepositoryService.CommonApplicationDataPath;
            RepositoryService.ApplicationDataPath = folder;
            RepositoryService.CommonApplicationDataPath = folder + Path.DirectorySeparatorChar;
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adapter.set"), Path.Combine(folder, "adapter.set"));
            var results = new List<string>();

            // The service: its repository host, its collection metadata (from adapter.set) and the
            // collection client module's migrator, as ServiceConfigModule registers them.
            var service = new ContainerBuilder();
            service.RegisterModule(new RepositoryServiceModule());
            service.RegisterModule(new RackCollectionModule(RepositoryService.CommonApplicationDataPath, "Collector", true));
            service.RegisterModule(new CollectionClientModule(true));
            RegisterRepositoryChannel(service);
            service.Register(c => c.ResolveKeyed<IStore>(Stores.CollectionMetadata)).Keyed<IStore>(Stores.Present);

            var setup = new ContainerBuilder();
            setup.RegisterModule(new SetupScreen { UseServices = false });

            try
            {
                // The service's container goes last, so its migrator's last merge still reaches the
                // repository it hosts.
                using (var serviceContainer = service.Build())
                {
                    SelfHostingWcfService.Container = serviceContainer;
                    serviceContainer.Resolve<IHostedService>();
                    using (var setupContainer = setup.Build())
                    {
                        var serviceStore = (Store)serviceContainer.ResolveKeyed<IStore>(Stores.CollectionMetadata);
                        serviceStore.Start();
                        var migrator = serviceContainer.Resolve<RevisionMigrator>();
                        migrator.Start();
                        var setupStore = (Store)setupContainer.ResolveKeyed<IStore>(Stores.Present);
                        setupStore.Start();

                        // A rack the service keeps in its collection metadata shows in the setup's
                        // list.
                        var kept = Rack("Kept");
                        serviceStore.AddMany(new List<Record> { kept.RackConfiguration, kept.RackJobConfiguration });
                        var statusEvents = new ServiceComponentStatusEvents();
                        var racks = new RackConfigurationViewModel(setupStore, null, null, statusEvents, new ServiceValidationEvents(), null, new Poller(60000, "Rack Status Poller"), null) { Active = true };
                        SpinWait.SpinUntil(() => racks.Items.Any(r => r.Id == kept.Id), TimeSpan.FromSeconds(10));
                        results.Add(string.Join(",", racks.Items.OfType<RackCollectionConfigurationView>().Select(r => r.RackConfiguration.RackName)));

                        // A status refresh leaves the rack as renamed in the store; an edit made
                        // through the list (after it, on the same queue) is saved.
                        serviceStore.UpdateMany(new List<Record> { new RackCollectionConfiguration { Id = kept.Id, RackName = "Renamed", IPAddress = "127.0.0.1", Port = 8010, DeviceType = "SETPOINT" } });
                        statusEvents.ComponentStatusChanged(new List<RackComponentStatus> { new RackComponentStatus { Id = Guid.NewGuid(), AdapterRackRecordId = kept.Id, State = RackConfigurationState.Configured, Type = "RACK" } });
                        ((RackCollectionConfigurationView)racks.Items.Single(r => r.Id == kept.Id)).RackJobConfiguration.IsAdaptiveCompression = true;
                        SpinWait.SpinUntil(() => serviceStore.All(new RackJobConfiguration()).Any(j => j.IsAdaptiveCompression), TimeSpan.FromSeconds(10));
                        results.Add(string.Join(",", serviceStore.All(new RackCollectionConfiguration()).Select(r => r.RackName)) + " " + serviceStore.All(new RackJobConfiguration()).Single().IsAdaptiveCompression);

                        // A rack saved in the list reaches the service's collection metadata; the
                        // rack deleted from the list leaves it.
                        var added = Rack("Added");
                        racks.Save(added, true);
                        Func<IEnumerable<string>> serviceRacks = () => serviceStore.All(new RackCollectionConfiguration()).Select(r => r.RackName).OrderBy(n => n);
                        SpinWait.SpinUntil(() => serviceRacks().Contains("Added") && racks.Items.Count(r => r.Id == added.Id || r.Id == kept.Id) == 2, TimeSpan.FromSeconds(10));
                        results.Add(string.Join(",", serviceRacks()));
                        racks.DeleteItem.Execute(racks.Items.Single(r => r.Id == kept.Id));
                        SpinWait.SpinUntil(() => !serviceRacks().Contains("Renamed"), TimeSpan.FromSeconds(10));
                        results.Add(string.Join(",", serviceRacks()));

                        // The service's merge (on stop and start) turns the setup's rack into a
                        // device it collects.
                        migrator.MergeBackupAndStore();
                        Func<IEnumerable<string>> devices = () => serviceStore.All(new AdapterDeviceRecordView())
                            .Select(d => d["DeviceName"] + "@" + d["DeviceIPAddress"] + ":" + d["DevicePort"] + " " + d.Device.DeviceTypeEnum + " collecting " + d["CollectionEnabled"]).OrderBy(n => n);
                        SpinWait.SpinUntil(() => devices().Count() == 2 && !serviceRacks().Any(), TimeSpan.FromSeconds(10));
                        results.Add(string.Join(",", devices()));
                        results.Add(string.Join(",", serviceRacks()));
                        racks.Active = false;
                    }
                }
            }
            finally
            {
                RepositoryService.CommonApplicationDataPath = common;
            }
            AppDomain.CurrentDomain.SetData("result", results.ToArray());
        }

        [Fact]
        public void TheSetupsRackListActsOnTheServicesCollectionMetadata()
        {
            var folder = Path.Combine(Path.GetTempPath(), "nvx-setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var result = (string[])WcfDomain.Run(SetUpAgainstTheRunningService, ("folder", folder));

                Assert.Equal(new[]
                {
                    "Kept",
                    "Renamed True",
                    "Added,Renamed",
                    "Added",
                    "Added@127.0.0.1:8010 Vc8000 collecting True,Simulator@127.0.0.1:8010 Vc8000 collecting True",
                    string.Empty
                }, result);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
