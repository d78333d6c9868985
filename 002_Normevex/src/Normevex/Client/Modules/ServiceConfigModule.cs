using System;
using System.Collections.Generic;
using System.ServiceModel;
using Autofac;
using Module = Autofac.Module;
using Normevex.Collector.Service.Modules;
using Normevex.Collector.Service.ViewModels;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Modules;
using Normevex.Core.Repository;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Services;
using Setpoint.Core;

namespace Normevex.Client.Modules
{
    /// <summary>
    /// Startup module of the collector. With UseServices the service itself is built: the
    /// repository, status and validation hosts and the collection modules. Without it the setup
    /// screen is built, which reaches the running service through the WCF clients.
    /// </summary>
    public class ServiceConfigModule : ApplicationModule
    {
        private readonly string serviceName;

        /// <summary>
        /// True in the service, false in the setup screen.
        /// </summary>
        public bool UseServices { get; set; }

        public bool UseExceptionDeviation { get; set; }

        public bool IncludeAF { get; set; }

        public bool IncludeBackfill { get; set; }

        public bool IsAdministrator { get; set; }

        public string ApplicationType { get; set; }

        public int FastPollRate { get; set; }

        public int SlowPollRate { get; set; }

        public ServiceConfigModule(string serviceName) : base("Setpoint.Core.Strings", typeof(Strings))
        {
            this.serviceName = serviceName;
            Application = "Setpoint.Collector.Service";
            UseWCF = true;
            SetupViewModels = true;
            UseExceptionDeviation = true;
            IncludeAF = true;
            IncludeBackfill = false;
            IsAdministrator = false;
            ApplicationType = string.Empty;
            FastPollRate = 1000;
            SlowPollRate = 10000;
        }

        protected override void Load(ContainerBuilder builder)
        {
            // Settings of this module are read first, so the flags below are final before the
            // project's modules are built from them.
            ConfigureModules(new List<Module> { this }, builder);

            builder.Register(c => new Poller(FastPollRate, "Fast")).Named<IPoller>("Fast").As<IPoller>().SingleInstance();
            builder.Register(c => new Poller(SlowPollRate, "Slow")).Named<IPoller>("Slow").As<IPoller>().SingleInstance();
            builder.RegisterType<Notifier>().SingleInstance();

            var modules = UseServices ? LoadCollectionModules(builder) : LoadSetupModules(builder);

            ConfigureModules(modules, builder);
            foreach (Module module in modules)
            {
                builder.RegisterModule(module);
            }
        }

        /// <summary>
        /// The setup screen hands its start arguments (key=value after the service name) to the
        /// startup handler, as the CMS client hands its own to its navigator, before the window
        /// runs.
        /// </summary>
        protected override void BeforeRun(IContainer container)
        {
            container.Resolve<AdapterStartupHandler>().ProcessArgs(Args);
        }

        /// <summary>
        /// The service: hosts the repository, the component status and the validation services,
        /// and collects the racks into the configured destinations.
        /// </summary>
        private List<Module> LoadCollectionModules(ContainerBuilder builder)
        {
            string databasePath = RepositoryService.CommonApplicationDataPath;
            // The service's repository keeps its databases with the collection settings.
            RepositoryService.ApplicationDataPath = databasePath;

            builder.Register(c => new ServiceComponentStatusEvents()).As<IServiceComponentStatusEvents>().SingleInstance();
            builder.Register(c => new SetpointComponentStatusService(() => OperationContext.Current.GetCallbackChannel<IServiceComponentStatusEvents>()))
                .As<IServiceComponentStatusService>().SingleInstance();
            builder.Register(c => new SelfHostingWcfService<IServiceComponentStatusService, SetpointComponentStatusService>())
                .As<IHostedService>().SingleInstance();

            builder.Register(c => new ServiceValidationService(() => OperationContext.Current.GetCallbackChannel<IServiceValidationEvents>(), c.Resolve<IEnumerable<IValidate>>(), c.ResolveKeyed<IStore>(Stores.CollectionMetadata)))
                .As<IServiceValidationService>();
            builder.Register(c => new SelfHostingWcfService<IServiceValidationService, ServiceValidationService>())
                .As<IHostedService>().SingleInstance();

            RegisterTemplateStore(builder, databasePath);
            // Raised by Stop before the container goes, so the adapter service ends its collectors.
            builder.RegisterType<ServiceEvents>().As<IServiceEvents>().AsSelf().SingleInstance();

            // The collection settings live in the collection metadata store, which the modules
            // below also know as the present store; the domain records live in the templates.
            builder.Register(c => c.ResolveKeyed<IStore>(Stores.CollectionMetadata)).Keyed<IStore>(Stores.Present);
            builder.Register(c => c.ResolveKeyed<IStore>(Stores.CollectionMetadata)).Keyed<IStore>(Stores.ProcessData);
            builder.Register(c => c.ResolveKeyed<IStore>(Stores.Templates)).Keyed<IStore>(Stores.Normevex);

            var modules = new List<Module>
            {
                new RepositoryServiceModule(),
                new RackCollectionModule(databasePath, serviceName, true),
                new RemoteDataServerModule(Environment.MachineName),
                new CollectorFileModule(UseExceptionDeviation) { UseDebug = UseDebug },
                new CollectorInessModule(),
                new CollectionClientModule(UseExceptionDeviation)
            };

            if (IncludeAF)
            {
                modules.Add(new CollectorAFModule
                {
                    IsAdministrator = IsAdministrator,
                    IsBackfillSupported = IncludeBackfill
                });
            }

            return modules;
        }

        /// <summary>
        /// The setup screen: WCF clients of the running service, its collection metadata and the
        /// setup module with its windows.
        /// </summary>
        private List<Module> LoadSetupModules(ContainerBuilder builder)
        {
            string databasePath = RepositoryService.CommonApplicationDataPath;

            builder.Register(c => new ServiceComponentStatusEvents()).As<IServiceComponentStatusEvents>().SingleInstance();
            builder.Register(c => new ChannelWrapper<IServiceComponentStatusService>(
                    new DuplexChannelFactory<IServiceComponentStatusService>(new InstanceContext(c.Resolve<IServiceComponentStatusEvents>()), "ServiceComponentStatus"),
                    c.Resolve<IServiceComponentStatusEvents>(), c.ResolveNamed<IPoller>("Slow")))
                .As<ChannelWrapper<IServiceComponentStatusService>>().As<IChannelWrapper>().SingleInstance();

            builder.Register(c => new ServiceValidationEvents()).As<IServiceValidationEvents>().SingleInstance();
            builder.Register(c => new ChannelWrapper<IServiceValidationService>(
                    new DuplexChannelFactory<IServiceValidationService>(new InstanceContext(c.Resolve<IServiceValidationEvents>()), "ServiceValidation"),
                    c.Resolve<IServiceValidationEvents>(), c.ResolveNamed<IPoller>("Slow")))
                .As<ChannelWrapper<IServiceValidationService>>().As<IChannelWrapper>().SingleInstance();

            RegisterTemplateStore(builder, databasePath);

            // The setup edits the service's collection metadata (the store the collection module
            // registers for a client), which its view models know as the present store.
            builder.Register(c => c.ResolveKeyed<IStore>(Stores.CollectionMetadata)).Keyed<IStore>(Stores.Present);

            return new List<Module>
            {
                new RackCollectionModule(databasePath, serviceName),
                LoadSetupScreen()
            };
        }

        /// <summary>
        /// The setup module with its windows.
        /// </summary>
        protected virtual Module LoadSetupScreen()
        {
            return new CollectionClientSetupModule(serviceName)
            {
                ApplicationType = ApplicationType,
                IsAdministrator = IsAdministrator,
                IncludeAF = IncludeAF,
                IncludeBackfill = IncludeBackfill
            };
        }

        /// <summary>
        /// The templates store is started first by ApplicationModule and holds the record types
        /// that configuration files carry.
        /// </summary>
        private static void RegisterTemplateStore(ContainerBuilder builder, string databasePath)
        {
            builder.Register(c => new Store(
                    c.ResolveNamed<ChannelWrapper<IRepositoryService>>("RepositoryChannelWrapper"),
                    c.ResolveNamed<IRepositoryServiceEvents>("RepositoryEvents"),
                    Stores.Templates,
                    databasePath,
                    CollectionClientSetupModule.SupportedConfigFileTypes)
                { UseWorkQueueTransactions = true })
                .Keyed<IStore>(Stores.Templates).As<IStore>().SingleInstance();
        }
    }
}
