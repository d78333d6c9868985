/*
 * Configures the container for the collection setup client: validation, destination-database and
 * rack configuration view models, small client services, and the WPF AdapterApplication that
 * receives every ViewModel registration. Creating the module already registers four dialog types
 * with UI, before any Load call. Load first adds the client services, then the repository channel
 * and events pair, then the view models and the application. It ends by showing a splash window
 * that closes itself after eight seconds. Most properties are read inside registration lambdas
 * when the singletons are first resolved, but ApplicationType is also read directly by LoadSplash
 * during Load.
 */
namespace Normevex.Core.Collection
{
    using Autofac;
    using Normevex.Client.ViewModels;
    using Normevex.Client.Windows;
    using Normevex.Collector.Service;
    using Normevex.Collector.Service.Helpers;
    using Normevex.Collector.Service.ViewModels;
    using Normevex.Collector.Service.Windows;
    using Normevex.Core;
    using Normevex.Core.Client;
    using Normevex.Core.DataTranslator;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Domain.Service;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.Core.Repository;
    using Normevex.Core.Threading;
    using Normevex.Core.Wcf;
    using Normevex.CoreDisplay.ViewModels;
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using System.Windows;

    public class CollectionClientSetupModule : Autofac.Module
    {
        /// <summary>
        /// Pack URIs of resource dictionaries, converted to an array when the application is
        /// constructed. The list is static, so any additions must happen before AdapterApplication
        /// is first resolved.
        /// </summary>
        public static List<string> CommonResources = new List<string> { @"/Normevex.Collector.Service;component/Windows/Original.xaml" };
        private string serviceName;
        /// <summary>
        /// Holds one instance of each supported record type, created once when the class is
        /// initialized and shared by all modules.
        /// </summary>
        public static List<Record> SupportedConfigFileTypes = new List<Record> {
            new Relationship(), new AssetAttribute(), new EventView(), new FileRevision(), new Template(), new Channel(), new Transducer(), new Measurement(), new SetPoint(), new MeasurementType(), new TransducerType(),
            new ChannelType(), new ModuleType(), new RelationshipType(), new Normevex.Core.Domain.Module(), new InputBlock(), new OperatorBlock(), new Relay(), new Tag(), new TagOrder(), new AnalogOutput(), new Unit(),
            new UnitSet(), new PhaseTrigger(), new BandPass(), new Speed(), new UnitLookup(), new ProcessVariable(), new PlaceHolder(), new NX(), new ModbusGroup(), new MeasurementGroup(),
            new SystemRecord(), new WindowSpan(), new RecipThrow(), new RecipCylinder(), new Position(), new TrackingFilter(), new Normevex.Core.Domain.DataRecords.Waveform(), new ReferenceData(), new TimeAndModeSetting()
        };

        /// <summary>
        /// Defaults: not administrator, no AF, no backfill, and a 5000 ms rack status poll. The
        /// dialog registrations run here, so they take effect even if Load is never called.
        /// </summary>
        public CollectionClientSetupModule(string serviceName)
        {
            this.IsAdministrator = false;
            this.IncludeAF = false;
            this.IncludeBackfill = false;
            this.serviceName = serviceName;
            this.RackStatusPollRateMs = 5000;
            UI.RegisterDialog<IRackEditor, RackEditor>();
            UI.RegisterDialog<IPiSettingsEditor, PiSettingsEditor>();
            UI.RegisterDialog<IFileSettingsEditor, FileSettingsEditor>();
            UI.RegisterDialog<IValidationWindow, ValidationWindow>();
        }

        protected override void Load(ContainerBuilder builder)
        {
            // Runs first, so its services come before ValidationService when Autofac builds
            // IEnumerable<IClientService>, which follows registration order.
            this.LoadClientServices(builder);
            builder.Register<ChannelWrapper<IRepositoryService>>(delegate (IComponentContext c)
            {
                // Same duplex repository channel as the collection module: one events singleton
                // serves as both the callback context and the IClientEvents, and the "Slow" poller
                // drives the wrapper.
                return new ChannelWrapper<IRepositoryService>(new DuplexChannelFactory<IRepositoryService>(new InstanceContext(c.ResolveNamed<IRepositoryServiceEvents>("RepositoryEvents")), "Repository"), (IClientEvents)c.ResolveNamed<IRepositoryServiceEvents>("RepositoryEvents"), c.ResolveNamed<IPoller>("Slow"), "");
            }).Named<ChannelWrapper<IRepositoryService>>("RepositoryChannelWrapper").As<IChannelWrapper>().SingleInstance();
            builder.Register<RepositoryServiceEvents>(context => new RepositoryServiceEvents()).Named<IRepositoryServiceEvents>("RepositoryEvents").SingleInstance();
            // One singleton serves both as a client service and as the IValidationEngine that the
            // two rack configuration view models receive.
            builder.Register<ValidationService>(context => new ValidationService(context.ResolveKeyed<IStore>(Stores.Present), ValidationIn.RootDomain)).As<IClientService>().As<IValidationEngine>().SingleInstance();
            // The last constructor argument filters AdapterDatabase records down to AF ones.
            // IncludeAF is read when the view model is first resolved. Registering it both named
            // and As<ViewModel> puts it in the application's view model collection.
            builder.Register<AFDestinationViewModel>(context => new AFDestinationViewModel("AF", this.serviceName, context.ResolveKeyed<IStore>(Stores.Present), context.Resolve<ChannelWrapper<IServiceValidationService>>(), context.Resolve<IServiceValidationEvents>(), d => d.DatabaseType == DatabaseType.AF) {
                EnableEditsAndUpdates = true,
                IncludeAF = this.IncludeAF
            }).SingleInstance().Named<AFDestinationViewModel>("AF").As<ViewModel>();
            // Uses the same pattern, but selects PI databases.
            builder.Register<PiServerDestinationViewModel>(context => new PiServerDestinationViewModel("PI", this.serviceName, context.ResolveKeyed<IStore>(Stores.Present), d => d.DatabaseType == DatabaseType.PI)
            {
                IncludeAF = this.IncludeAF
            }).SingleInstance().Named<PiServerDestinationViewModel>("PI").As<ViewModel>();
            // The backup file view, and the first destination here with EnableAdds set.
            builder.Register<FileDestinationViewModel>(context => new FileDestinationViewModel("Backup", context.ResolveKeyed<IStore>(Stores.Present), d => d.DatabaseType == DatabaseType.File)
            {
                EnableAdds = true,
                EnableEditsAndUpdates = true
            }).SingleInstance().As<ViewModel>();
            
            // A plain generic view model over Remote databases, with adds and edits enabled.
            builder.Register<ViewModel<AdapterDatabase>>(context => new ViewModel<AdapterDatabase>("Remote", context.ResolveKeyed<IStore>(Stores.Present), false, null, d => d.DatabaseType == DatabaseType.Remote)
            {
                EnableAdds = true,
                EnableEditsAndUpdates = true
            }).SingleInstance().As<ViewModel>();
            // RackStatusPollRateMs is read when the poller is first resolved. The name lets both
            // rack view models share this single poller.
            builder.Register<Poller>(context => new Poller(this.RackStatusPollRateMs, "Rack Status Poller")).Named<IPoller>("Rack Status Poller").As<IPoller>().SingleInstance();
            // Both RackConfigurationViewModel registrations are exposed only as ViewModel. This
            // one keeps offline racks only and is labelled "Uploads"; the next one is given a null
            // filter.
            builder.Register<RackConfigurationViewModel>(context => new RackConfigurationViewModel(context.ResolveKeyed<IStore>(Stores.Present), context.Resolve<ChannelWrapper<IServiceComponentStatusService>>(), context.Resolve<ChannelWrapper<IServiceValidationService>>(), context.Resolve<IServiceComponentStatusEvents>(), context.Resolve<IServiceValidationEvents>(), context.Resolve<IValidationEngine>(), context.ResolveNamed<IPoller>("Rack Status Poller"), r => r.RackConfiguration.IsOfflineRack) {
                NameId = "Uploads",
                IsBackfillSupported = this.IncludeBackfill
            }).SingleInstance().As<ViewModel>();
            builder.Register<RackConfigurationViewModel>(context => new RackConfigurationViewModel(context.ResolveKeyed<IStore>(Stores.Present), context.Resolve<ChannelWrapper<IServiceComponentStatusService>>(), context.Resolve<ChannelWrapper<IServiceValidationService>>(), context.Resolve<IServiceComponentStatusEvents>(), context.Resolve<IServiceValidationEvents>(), context.Resolve<IValidationEngine>(), context.ResolveNamed<IPoller>("Rack Status Poller"), null) {
                IsBackfillSupported = this.IncludeBackfill
            }).SingleInstance().As<ViewModel>();
            // "Utility" named singletons, injected into the application a few lines below.
            builder.Register<ExceptionDeviationHelper>(context => new ExceptionDeviationHelper()).Named<IExceptionDeviationHelper>("Utility").SingleInstance();
            builder.Register<InstrumentResolver>(context => new InstrumentResolver()).Named<InstrumentResolver>("Utility").SingleInstance();
            builder.Register<AdapterApplication>(delegate (IComponentContext context) {
                // The collection holds every ViewModel registration in order, starting with the
                // six registered here: AF, PI, Backup, Remote and the two rack views. The same
                // singleton is also resolvable as Application.
                return new AdapterApplication(CommonResources.ToArray(), this.IsAdministrator, context.Resolve<IEnumerable<ViewModel>>()) {
                    ApplicationType = this.ApplicationType,
                    ExceptionDeviationHelper = context.ResolveNamed<IExceptionDeviationHelper>("Utility"),
                    TagResolver = context.ResolveNamed<InstrumentResolver>("Utility")
                };
            }).As<AdapterApplication>().As<Application>().SingleInstance();
            // Carries no SingleInstance, so each resolve creates a new window.
            builder.RegisterType<CollectionClientSetupWindow>().Named<Window>("CollectionClientSetup").As<Window>();
            builder.Register<AdapterStartupHandler>(context => new AdapterStartupHandler(context.ResolveKeyed<IStore>(Stores.Present))).As<AdapterStartupHandler>().SingleInstance();
            // Runs while the builder is being configured, so ApplicationType must already be set.
            // Because it creates a WPF window, the calling thread must be able to host one (an STA
            // thread).
            LoadSplash(this.ApplicationType);
            Log.AtInfo("CollectionClientSetupModule::Load.  End");
        }


        public string ApplicationType { get; set; }

        public bool IsAdministrator { get; set; }

        public bool IncludeAF { get; set; }

        public bool IncludeBackfill { get; set; }

        public int RackStatusPollRateMs { get; set; }

        public void LoadClientServices(ContainerBuilder builder)
        {
            // The parameter must be an AdapterDatabase; for any other type the as-cast yields null
            // and the assignment throws.
            builder.Register<BrowseFolderCommand>(c => new BrowseFolderCommand(delegate (object parameter, string folder)
            {
                (parameter as AdapterDatabase).DatabaseName = folder;
            })).As<IClientService>();
            // Created per resolve with the service name and the shared "Fast" poller.
            builder.Register<AdapterClientWatchDog>(c => new AdapterClientWatchDog(this.serviceName, c.ResolveNamed<IPoller>("Fast"))).As<IClientService>();
            builder.Register<DataGridSimpleDeleter>(a => new DataGridSimpleDeleter()).As<IClientService>().SingleInstance();
        }

        public static void LoadSplash(string applicationType)
        {
            // The splash is created on the calling thread, which therefore owns the window.
            Window splash = new Splash
            {
                ApplicationType = applicationType,
                ImageName = "PCSplash.png"
            };
            splash.Show();
            // The eight-second wait runs on a pool thread so the caller is not blocked.
            Task.Factory.StartNew(delegate {
                System.Threading.Thread.Sleep(8000);
                // Closing has to be marshalled back through the window's Dispatcher, because a WPF
                // window can only be touched on its owning thread. The callback ignores its
                // argument and closes the captured splash.
                splash.Dispatcher.BeginInvoke(new System.Windows.Threading.DispatcherOperationCallback(splashWindow => {
                    splash.Close();
                    return null;
                }), new object[] { splash });
            });
        }

    }
}
