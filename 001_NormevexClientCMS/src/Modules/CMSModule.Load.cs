/*
 * Builds the CMS client's Autofac container: services, stores, revision migrators and view models
 * are registered, and the optional data modules that join them are chosen. Load first reads the
 * software version and string-table culture and calls helper loaders. It then collects extra
 * modules in a local list whose contents depend on the AF check and the import and export flags.
 * Most components are SingleInstance lambdas that resolve their dependencies by type, name or
 * store key, so the container decides the order in which they are built. The collected modules are
 * configured and registered last.
 */
using Autofac;
using Autofac.Core;
using Normevex.Client.CMS.Migration;
using Normevex.Client.CMS.PlotFactory;
using Normevex.CoreDisplay.Plots;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Client.CMS.Services;
using Normevex.Client.CMS.ViewModels;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Client.CMS.ViewModels.Connectors;
using Normevex.Client.CMS.ViewModels.Export;
using Normevex.Client.CMS.Windows;
using Normevex.Client.ViewModels;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.ViewModels;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Modules;
using Normevex.Core.Repository;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.DataSources;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.Core.Service;
using Setpoint.Core.Model;
using Setpoint.Core.Model.MigrationRules;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Windows;
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.Controls.Cursors;
using Normevex.Core.Client;
using Normevex.CoreDisplay.Modules;
using Normevex.Core.Domain.Reports;
using EventFrameViewModel = Normevex.Client.CMS.ViewModels.EventFrameViewModel;

namespace Normevex.Client.CMS.Modules
{
    public partial class CMSModule : ApplicationModule
    {
        /// <summary>
        /// Load AF and CMS modules during the start of a CMS application
        /// </summary>
        /// <param name="builder">container builder</param>
        protected override void Load(ContainerBuilder builder)
        {
            // Obtains the softwareVersion of the current EXE, sets the majorRevision and minorRevision variables
            GetSoftwareVersion();
            // Builds the modules that are needed during a CMS start
            List<Module> modules = new List<Module>
                {
                    new RepositoryServiceModule {Appender = "CMS" + Environment.UserName}
                };

            // This module is passed on its own here, before anything else is registered; the
            // modules collected below go through the same call at the end of Load.
            ConfigureModules(new List<Module> { this }, builder);

            UpdateStringTableCulture();

            LoadPollers(builder);
            RegisterRepositoryWrapper(builder);
            RegisterServices(builder);

            // The revision numbers are read now, when the module is constructed, so
            // GetSoftwareVersion must already have run; the migrator lambdas further down read
            // softwareVersion later, at resolve time.
            builder.RegisterModule(new PreferenceModule(softwareVersion.MajorRevision, softwareVersion.MinorRevision));

            //Checks to ensure you have the right version of AF installed and if true will load it
            CanUseAF = CanUseAF && IsAFInstalled("2.5.0.5038");
            // CanUseAF is written back above, and && skips the installed-version check when the
            // flag is already false. Every later read, including ShowOpenDatabaseButtons and
            // AuditModule.CanUseAF, therefore sees the combined value.
            if (CanUseAF)
                modules.Add(new AFDataModule
                {
                    IsAdministrator = UseDebug,
                    IgnoreCollectionRanges = IgnoreCollectionRanges,
                    AFSDKVersion = GetAfSdkVersion(),
                    MaximumEvents = MaximumEvents,
                    EventServiceCacheCapacity = EventServiceCacheCapacity,
                    UseEvents = UseEvents
                });
            //Loads the proper export module depending on user permissions
            if (CanUseAF && CanExportData)
                modules.Add(new ExporterModule("Export")
                {
                    IsAdministrator = UseDebug,
                    CanValidate = CanImportData
                });

            // CrashModule is added in every case; its SupportedCrashFileTypes list is also given
            // to the Processed store registered below.
            modules.Add(new CrashModule(false, "CMSReader"));

            //Loads the Media data into the CMS builder
            modules.Add(new MediaDataModule(false, "CMSReader"));

            //Loads up the CommonModules if the user can Export or Import data
            if (CanImportData || CanExportData)
            {
                // Export or import alone is enough to add this block, while ExporterModule above
                // also needs AF. A second MediaDataModule is added under the "Export" name besides
                // the "CMSReader" one.
                modules.Add(new CommonDataModule("Export") { IsAdministrator = UseDebug });
                // Media data for the export builder
                modules.Add(new MediaDataModule(false, "Export"));
                modules.Add(new AuditModule { IsAdministrator = UseDebug, CanUseAF = CanUseAF });
            }

            if (CanImportData)
            {
                // With import allowed, modules are added for crash files and remote clients, both
                // honouring IgnoreCollectionRanges.
                modules.Add(new CrashDataModule("CMSReader") { IsAdministrator = UseDebug, IgnoreCollectionRanges = IgnoreCollectionRanges });
                modules.Add(new RemoteDataClientModule { IgnoreCollectionRanges = IgnoreCollectionRanges });
            }

            // DebugCompareData decides what the debug helper registers; the call has no effect on
            // the modules list.
            RegisterDebugServices(builder, DebugCompareData);

            // SingleInstance makes the one connection service the shared object behind all four
            // interfaces. It merges every registered IEventDataServiceType, audit type and events
            // type; resolving IEnumerable of these returns an empty sequence, not an error, when
            // none are registered.
            builder.Register(c => new EventDataConnectionService(c.Resolve<IEnumerable<IEventDataServiceType>>(), c.Resolve<IEnumerable<IEventDataAuditServiceType>>(), c.Resolve<IEnumerable<IEventDataServiceEventsType>>()))
                .As<IEventDataService>()
                .As<IEventDataServiceEvents>()
                .As<IEventDataAuditService>()
                .As<IClientService>()
                .SingleInstance();

            // This is registered both under the name "Event" and as the default IDataSource, so
            // callers that resolve without a name get it too, unless a later registration
            // overrides it.
            builder.Register(c => new EventDataSource(c.Resolve<IProvider>(), c.Resolve<IEventDataService>(), c.Resolve<IEventDataServiceEvents>(), c.ResolveNamed<ITimeService>("Overall Time"), "Event Data Source"))
                .Named<IDataSource>("Event")
                .As<IDataSource>()
                .As<IClientService>()
                .SingleInstance();

            // The buffered retrieval shares the singleton IProvider and IEventDataService with the
            // event data source above.
            builder.Register(c => new EventBufferedDataRetrieval(c.Resolve<IProvider>(), c.Resolve<IEventDataService>()))
                .Named<IBufferedDataRetrieval>("Event")
                .As<IBufferedDataRetrieval>()
                .SingleInstance();

            // ConnectionService is the single IProvider and IProviderEvents that nearly every
            // registration below resolves; it aggregates all provider, provider-events and AF
            // provider types.
            builder.Register(c => new ConnectionService(c.Resolve<IEnumerable<IProviderType>>(), c.Resolve<IEnumerable<IProviderEventsType>>(), c.Resolve<IEnumerable<IAFProviderType>>()))
                .As<IProvider>()
                .As<IProviderEvents>()
                .As<IClientService>()
                .As<IAFProvider>()
                .SingleInstance();

            // The reference data provider is built on the shared IProvider and every registered
            // reference data provider type and its events.
            builder.Register(c => new ReferenceDataProvider(c.Resolve<IProvider>(), c.Resolve<IEnumerable<IReferenceDataProviderType>>(), c.Resolve<IEnumerable<IReferenceDataProviderTypeEvents>>()))
                .As<IActiveReferenceData>()
                .As<IReferenceDataProvider>()
                .As<IReferenceDataProviderEvents>()
                .SingleInstance();

            // Five named time services are passed as one list, in this order, with "Plot Time"
            // passed separately as both the time service and its events; every name must be
            // registered or the resolve throws.
            builder.Register(c => new ReferenceDataService(c.Resolve<IProvider>(), new List<ITimeService>
            {
                c.ResolveNamed<ITimeService>("Reference Data Time"),
                c.ResolveNamed<ITimeService>("Slow Roll Data Time"),
                c.ResolveNamed<ITimeService>("Gap Reference Data Time"),
                c.ResolveNamed<ITimeService>("Reference Data Edit Time"),
                c.ResolveNamed<ITimeService>("InstantaneousOverlay")
            }, c.ResolveNamed<ITimeService>("Plot Time"), c.ResolveNamed<ITimeServiceEvents>("Plot Time"), c.Resolve<IReferenceDataProvider>(), c.Resolve<IReferenceDataProviderEvents>(), c.ResolveKeyed<IStore>(Stores.Transient)))
                .As<IEditReferenceData>()
                .As<IReferenceDataService>()
                .As<IReferenceDataServiceEvents>()
                .As<IClientService>()
                .SingleInstance();

            // The commit list always holds three entries. ResolveOptionalNamed returns null when
            // no "RemoteClient" commit is registered, so the third entry can be null.
            // IsAdministrator is set from UseDebug when the factory runs.
            builder.Register(c =>
            {
                var service = new FileConnectorType(new List<IProviderCommit>
                    {
                        c.ResolveNamed<IProviderCommit>("File"),
                        c.ResolveNamed<IProviderCommit>("Folder"),
                        c.ResolveOptionalNamed<IProviderCommit>("RemoteClient")
                    }) { IsAdministrator = UseDebug };

                return service;
            })
                .As<IConnectorType>()
                .SingleInstance();

            // DatabaseConnector receives every IConnectorType, including the file connector type
            // registered just above.
            builder.Register(c => new DatabaseConnector(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Configuration), c.Resolve<IEnumerable<IConnectorType>>()))
                .As<IConnector>()
                .SingleInstance();

            // The same single Store object is returned for both the Processed and Snapshot keys
            // and as an unkeyed IStore. It is backed by the "Memory" repository service, with
            // config migration off and work-queue transactions on.
            builder.Register(c => new Store(new SimpleFactory<IRepositoryService>(c.ResolveNamed<IRepositoryService>("Memory"), (IClientEvents)c.Resolve<IRepositoryServiceEvents>()), c.Resolve<IRepositoryServiceEvents>(), Stores.Processed, RepositoryService.ApplicationDataPath, CrashModule.SupportedCrashFileTypes) { MigrateConfig = false, UseWorkQueueTransactions = true })
                .Keyed<IStore>(Stores.Processed)
                .Keyed<IStore>(Stores.Snapshot)
                .SingleInstance()
                .As<IStore>();

            // Autofac resolves lazily, so these loaders may register services that earlier lambdas
            // depend on. Their order only matters where two registrations expose the same service,
            // since the last one registered becomes the default.
            LoadPlugins(builder, UseDebug);

            LoadFactories(builder);

            LoadTimeServices(builder);

            LoadDataStores(builder);

            LoadReports(builder);

            LoadControlPreferences(builder);

            // Without SingleInstance, each resolve builds a fresh ResetTaskFactory.
            builder.Register(c => new ResetTaskFactory())
                .As<IResetTaskFactory>();

            // PlotService is not SingleInstance, so each resolve, including any enumeration of
            // IClientService, builds a new PlotService with its own AggregateFactory. That factory
            // takes a list copy of all IPlotFactory registrations made at that moment.
            builder.Register(c => new PlotService(new AggregateFactory(c.ResolveKeyed<IStore>(Stores.Application), c.ResolveKeyed<IStore>(Stores.Intermediate), c.Resolve<IProvider>(), c.Resolve<IEnumerable<IPlotFactory>>().ToList()), c.ResolveKeyed<IStore>(Stores.Application), c.ResolveKeyed<IStore>(Stores.Configuration), c.ResolveKeyed<IStore>(Stores.Intermediate), c.Resolve<IProviderEvents>(), c.Resolve<IResetTaskFactory>()))
                .As<PlotService>()
                .As<IClientService>();

            // RegisterType lets Autofac pick the Notifier constructor from whichever services the
            // container can supply.
            builder.RegisterType<Notifier>().SingleInstance();

            // Diagnostics is always registered; its LogDiagnostics flag follows UseDebug.
            builder.Register(c => new Diagnostics(MemoryUsageLogRate) { LogDiagnostics = UseDebug })
                .As<IClientService>()
                .SingleInstance();

            // The memory-usage service is only added when the MemoryUsage flag is set, and it
            // shares the log rate with Diagnostics.
            if (MemoryUsage)
                builder.Register(c => new MemoryUsage(MemoryUsageLogRate))
                    .As<IClientService>()
                    .SingleInstance();

            // LocationService reads four keyed stores plus the provider and the "Plot Time"
            // service; UseDebug is copied when the singleton is first built.
            builder.Register(c => new LocationService(c.ResolveKeyed<IStore>(Stores.Application), c.ResolveKeyed<IStore>(Stores.Intermediate), c.ResolveKeyed<IStore>(Stores.Configuration), c.ResolveKeyed<IStore>(Stores.Processed), c.Resolve<IProvider>(), c.Resolve<IProviderEvents>(), c.ResolveNamed<ITimeService>("Plot Time")) { UseDebug = UseDebug })
                .As<IClientService>()
                .SingleInstance();

            // RegisterInstance shares this one rule object, so both revision migrators below get
            // the same MergeLocalCms in their rule enumeration.
            builder.RegisterInstance(new MergeLocalCms()).As<MigrationRule>();

            // Migrates the Intermediate store and keeps a backup of it in locationBackup.met. The
            // current version is passed as the software revision, and the idle write time is 3000.
            builder.Register(
                c =>
                new RevisionMigratorCMS(
                    c.ResolveKeyed<IStore>(Stores.Intermediate),
                    Path.Combine(RepositoryService.ApplicationDataPath, "locationBackup.met"),
                    string.Empty,
                    migrationRules: c.Resolve<IEnumerable<MigrationRule>>(),
                    softwareMajor: softwareVersion.MajorRevision,
                    softwareMinor: softwareVersion.MinorRevision,
                    idleWriteTime: 3000))
                .As<RevisionMigrator>()
                .SingleInstance();

            // The second migrator covers the Application store with plotsBackup.met. Both are
            // registered as RevisionMigrator, so a single Resolve returns this later one, while
            // IEnumerable<RevisionMigrator> returns both.
            builder.Register(
                c =>
                new RevisionMigratorCMS(
                    c.ResolveKeyed<IStore>(Stores.Application),
                    Path.Combine(RepositoryService.ApplicationDataPath, "plotsBackup.met"),
                    string.Empty,
                    migrationRules: c.Resolve<IEnumerable<MigrationRule>>(),
                    softwareMajor: softwareVersion.MajorRevision,
                    softwareMinor: softwareVersion.MinorRevision,
                    idleWriteTime: 3000))
                .As<RevisionMigrator>()
                .SingleInstance();

            // Without SingleInstance, Setup runs again each time this registration is resolved,
            // for example on every enumeration of ViewModel. ResolveKeyed with a string key finds
            // the same registration as ResolveNamed("Plot Time").
            builder.Register(c =>
            {
                // Setup must come before reading Instance, because the static instance is returned
                // as built from the time service passed here.
                CursorSyncTimeViewModel.Setup(c.ResolveKeyed<ITimeService>("Plot Time"));
                return CursorSyncTimeViewModel.Instance;
            })
                .As<ViewModel>();

            // TimeViewModel draws on the "Overall" data store, while the magnifier below resolves
            // the default IDataStore.
            builder.Register(c => new TimeViewModel(c.ResolveNamed<Plugin>("TimelinePlotView"), c.ResolveKeyed<IStore>(Stores.Application), c.ResolveNamed<ITimeService>("Overall Time"), c.ResolveNamed<ITimeService>("Plot Time"), c.ResolveNamed<ITimeServiceEvents>("Plot Time"), c.Resolve<IPlaybackService>(), c.Resolve<IProvider>(), c.Resolve<IProviderEvents>(), c.Resolve<TreeHierarchyViewModel>(), c.ResolveNamed<IDataStore>("Overall"), "Time"))
                .As<ViewModel>()
                .As<TimeViewModel>()
                .SingleInstance();

            // The magnifier starts at a fixed 100 by 100 size.
            builder.Register(c => new ZoomTimelinePageViewModel(c.ResolveNamed<Plugin>("MagnifiedPlotView"), c.ResolveKeyed<IStore>(Stores.Application), c.Resolve<IProvider>(), c.Resolve<TreeHierarchyViewModel>(), c.Resolve<IDataStore>(), "Magnify")
            {
                Width = 100,
                Height = 100
            })
                .As<ViewModel>()
                .As<ZoomTimelinePageViewModel>()
                .SingleInstance();

            // Each resolve builds a new configurator over every ViewModel registration, so it sees
            // the view models that are registered when it runs.
            builder.Register(c => new ViewModelConfigurator(c.Resolve<IEnumerable<ViewModel>>()));

            // Two EventFrameViewModel registrations exist; the names "EventFrame" and
            // "EventFrameReferences" tell them apart. An unnamed Resolve<EventFrameViewModel>
            // returns the later, references one. This one covers overlay and waterfall plots over
            // the "Overall" store.
            builder.Register(c => new EventFrameViewModel(c.ResolveNamed<Plugin>("EventFramePlotView"), new List<PlotTypes>
                {
                    PlotTypes.Overlay,
                    PlotTypes.Waterfall
                }, c.ResolveKeyed<IStore>(Stores.Application), c.Resolve<IProvider>(), c.ResolveNamed<IDataStore>("Overall"), "EventFrame"))
                .As<EventFrameViewModel>()
                .As<ViewModel>()
                .Named<ViewModel>("EventFrame")
                .SingleInstance();

            // The references view model shows only reference spectrums and uses the default
            // IDataStore.
            builder.Register(c => new EventFrameViewModel(c.ResolveNamed<Plugin>("EventFrameReferencesPlotView"), new List<PlotTypes> { PlotTypes.ReferenceSpectrums }, c.ResolveKeyed<IStore>(Stores.Application), c.Resolve<IProvider>(), c.Resolve<IDataStore>(), "EventFrameReferences"))
                .As<EventFrameViewModel>()
                .As<ViewModel>()
                .Named<ViewModel>("EventFrameReferences")
                .SingleInstance();

            // Of the two ControlPreferenceViewModel registrations here, the later filter one is
            // returned by an unnamed Resolve. DisplayApplication resolves the name "Plots"
            // instead.
            builder.Register(c => new ControlPreferenceViewModel(c.ResolveKeyed<IStore>(Stores.Configuration), "ControlPreferenceMeasurement", "Measurement"))
                .As<ControlPreferenceViewModel>()
                .As<ViewModel>()
                .SingleInstance();

            builder.Register(c => new ControlPreferenceViewModel(c.ResolveKeyed<IStore>(Stores.Configuration), "ControlPreferenceFilter", "TransientFilter"))
                .As<ControlPreferenceViewModel>()
                .As<ViewModel>()
                .SingleInstance();

            // The palette takes both preference stores plus four page view models. Its adds and
            // edits are enabled after construction through the initializer.
            builder.Register(c => new ControlPalette(c.ResolveKeyed<IStore>(Stores.Configuration), c.ResolveKeyed<IStore>(Stores.Application), "Palette", "LightPalette", ThemeType,
                c.Resolve<AnalysisPlotPageViewModel>(),
                c.Resolve<ZoomTimelinePageViewModel>(),
                c.Resolve<TimeViewModel>(),
                c.Resolve<FullScreenPlotViewModel>())
            {
                EnableAdds = true,
                EnableEditsAndUpdates = true
            })
                .As<ControlPalette>()
                .As<ViewModel>()
                .SingleInstance();

            // ThemeViewModel depends on the singleton ControlPalette, so both work with the same
            // palette object.
            builder.Register(c => new ThemeViewModel(c.ResolveKeyed<IStore>(Stores.Configuration), c.Resolve<ControlPalette>(), c.ResolveKeyed<IStore>(Stores.Application))
            {
                EnableAdds = true,
                EnableEditsAndUpdates = true
            })
                .As<ViewModel>()
                .SingleInstance();

            // Commands are exposed as IClientService, so they appear wherever all client services
            // are enumerated.
            builder.Register(c => new CopyImageCommand())
                .As<IClientService>()
                .SingleInstance();

            builder.Register(c => new HelpEditorCommand())
                .As<IClientService>()
                .SingleInstance();

            builder.Register(c => new AnalysisPlotPageViewModel(c.ResolveNamed<Plugin>("PlotPlugins"), c.ResolveKeyed<IStore>(Stores.Application), c.ResolveKeyed<IStore>(Stores.Configuration), c.Resolve<IProvider>(), c.Resolve<TreeHierarchyViewModel>(), c.Resolve<IDataStore>(), "Plots"))
                .As<ViewModel>()
                .As<AnalysisPlotPageViewModel>()
                .SingleInstance();

            // The full-screen view model takes an AnalysisPlotsContextViewModel plus the
            // "FullScreenPlotPlugins" plugin; the resolve throws if either is unregistered.
            builder.Register(c => new FullScreenPlotViewModel(c.Resolve<AnalysisPlotsContextViewModel>(), c.ResolveNamed<Plugin>("FullScreenPlotPlugins"), c.ResolveKeyed<IStore>(Stores.Application), c.Resolve<IProvider>(), c.Resolve<TreeHierarchyViewModel>(), c.Resolve<IDataStore>(), "FullScreen"))
                .As<FullScreenPlotViewModel>()
                .As<ViewModel>()
                .SingleInstance();

            // The predicate drops hidden preferences, so only those with IsHidden false are
            // listed. This same singleton is handed to StartHereViewModel below.
            builder.Register(c => new ScaleTypePreferenceViewModel("ScalePreference", c.ResolveKeyed<IStore>(Stores.Configuration), false, where: (p, s) => !p.IsHidden))
                .As<ViewModel>()
                .As<ScaleTypePreferenceViewModel>()
                .SingleInstance();

            // A new AlertUser is created for the start page rather than resolved from the
            // container.
            builder.Register(c => new StartHereViewModel("StartHere", App.Culture, new AlertUser(), c.Resolve<ScaleTypePreferenceViewModel>()))
                .As<ViewModel>()
                .As<StartHereViewModel>()
                .SingleInstance();

            // Reference data is read from the Transient store and the Intermediate store.
            builder.Register(c => new ReferenceDataViewModel(c.ResolveKeyed<IStore>(Stores.Transient), c.ResolveKeyed<IStore>(Stores.Intermediate), "ReferenceDataView", c.Resolve<IProvider>(), c.Resolve<IDataStore>()))
                .As<ViewModel>()
                .SingleInstance();

            builder.Register(c => new ViewModel<SpectrumPreference>("WaveformPreference", c.ResolveKeyed<IStore>(Stores.Configuration)))
                .As<ViewModel>()
                .SingleInstance();

            // Registered under the interface so DisplayApplication can set GeneralPreferences from
            // it.
            builder.Register(c => new GeneralPreferenceViewModel(c.ResolveKeyed<IStore>(Stores.Configuration)))
                .As<IGeneralPreferenceViewModel>()
                .As<ViewModel>()
                .SingleInstance();

            builder.Register(c => new ViewModel<RecipPreference>("RecipPreferences", c.ResolveKeyed<IStore>(Stores.Configuration)))
                .As<ViewModel>()
                .SingleInstance();

            // The view model pairs the bookmark manager singleton with its events interface, which
            // SingleInstance makes the same object.
            builder.Register(c => new BookmarkManagerViewModel(c.Resolve<IBookmarkManager>(), c.Resolve<IBookmarkManagerEvents>()))
                .As<ViewModel>()
                .As<BookmarkManagerViewModel>()
                .SingleInstance();

            // Bookmarks made from the plots on screen go to the configuration store, where the
            // bookmark manager keeps and lists them.
            builder.Register(c => new BookmarkViewModel(c.Resolve<TimeViewModel>(), c.Resolve<AnalysisPlotPageViewModel>(), c.ResolveKeyed<IStore>(Stores.Edit), c.ResolveKeyed<IStore>(Stores.Configuration)))
                .As<BookmarkViewModel>()
                .SingleInstance();

            // Only this LocationViewModel is named "Assets", which RecentDatabaseViewModel
            // resolves; the AssetForSearch one below reads the Intermediate store and is reachable
            // only through the ViewModel list.
            builder.Register(c => new LocationViewModel(c.ResolveKeyed<IStore>(Stores.Configuration), LocationViewModel.AssetsClause)
            {
                NameId = "Assets"
            })
                .As<ViewModel>()
                .Named<LocationViewModel>("Assets")
                .SingleInstance();

            builder.Register(c => new LocationViewModel(c.ResolveKeyed<IStore>(Stores.Intermediate), LocationViewModel.AssetForSearchClause)
            {
                NameId = "AssetForSearch"
            })
                .As<ViewModel>()
                .SingleInstance();

            // ResolveOptional yields null when no AllJobsViewModel is registered, so the
            // recent-database view model gets null for that argument.
            builder.Register(c => new RecentDatabaseViewModel(c.ResolveNamed<LocationViewModel>("Assets"), c.ResolveOptional<AllJobsViewModel>()))
                .As<RecentDatabaseViewModel>()
                .As<ViewModel>()
                .SingleInstance();

            // A database is listed only when it is export data and its upper-cased name lacks
            // "DISCONNECTED". For example, "Line2_Disconnected" becomes "LINE2_DISCONNECTED" and
            // is excluded. Results are sorted by DatabaseName.
            builder.Register(c => new ViewModel<Database>("RecentFiles", c.ResolveKeyed<IStore>(Stores.Configuration), where: (db, s) => db.IsExportData && !db.DatabaseName.ToUpper().Contains("DISCONNECTED")) { OrderBy = r => ((Database)r).DatabaseName })
                .As<ViewModel>()
                .SingleInstance();

            // The asset attributes singleton is shared by the asset configuration view model and
            // the tree hierarchy below.
            builder.Register(c => new AssetAttributesViewModel(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Intermediate)))
                .As<ViewModel>()
                .Named<AssetAttributesViewModel>("AssetAttributes")
                .SingleInstance();

            builder.Register(c => new BandpassAttributesViewModel(c.Resolve<IProvider>()))
                .As<ViewModel>()
                .Named<BandpassAttributesViewModel>("BandpassAttributes")
                .SingleInstance();

            builder.Register(c => new TemplateOptionsViewModel(c.ResolveKeyed<IStore>(Stores.Configuration), null))
                .As<TemplateOptionsViewModel>()
                .As<ViewModel>()
                .SingleInstance();

            // Configuration view models resolve their attribute view models by name, so the names
            // used in these registrations must match.
            builder.Register(c => new AssetConfigurationViewModel(c.ResolveNamed<AssetAttributesViewModel>("AssetAttributes"), c.Resolve<TemplateOptionsViewModel>()))
                .Named<AssetConfigurationViewModel>("AssetConfiguration")
                .As<ViewModel>()
                .SingleInstance();

            builder.Register(c => new BandpassConfigurationViewModel(c.ResolveNamed<BandpassAttributesViewModel>("BandpassAttributes")))
                .Named<BandpassConfigurationViewModel>("BandpassConfiguration")
                .As<ViewModel>()
                .SingleInstance();

            // The tree hierarchy singleton is the hub that the time, magnify, plot and navigator
            // view models all resolve. It reads three keyed stores plus the provider and bookmark
            // manager.
            builder.Register(c => new TreeHierarchyViewModel(c.ResolveKeyed<IStore>(Stores.Application), c.ResolveKeyed<IStore>(Stores.Intermediate), c.ResolveKeyed<IStore>(Stores.Configuration), c.ResolveNamed<AssetAttributesViewModel>("AssetAttributes"), "TreeHierarchy", c.Resolve<IProvider>(), c.Resolve<IProviderEvents>(), c.Resolve<IBookmarkManager>(), c.Resolve<IBookmarkManagerEvents>()) { UseDebug = UseDebug })
                .As<TreeHierarchyViewModel>()
                .As<ViewModel>()
                .SingleInstance();

            builder.Register(c => new SelectedAssetNavigatorViewModel(c.ResolveKeyed<IStore>(Stores.Intermediate), c.Resolve<TreeHierarchyViewModel>()))
                .As<SelectedAssetNavigatorViewModel>()
                .As<ViewModel>()
                .SingleInstance();

            builder.Register(c => new SelectedMachinesViewModel(c.Resolve<SelectedAssetNavigatorViewModel>(), c.Resolve<IProvider>(), c.Resolve<IProviderEvents>(), c.ResolveKeyed<IStore>(Stores.Intermediate)))
                .As<SelectedMachinesViewModel>()
                .As<ViewModel>()
                .SingleInstance();

            builder.Register(c => new SelectableTimelineViewModel(c.ResolveKeyed<IStore>(Stores.Intermediate), c.Resolve<TreeHierarchyViewModel>()))
                .As<SelectableTimelineViewModel>()
                .As<ViewModel>()
                .SingleInstance();

            // The menu gathers every IMenuProvider, which includes JobListingViewModel registered
            // below.
            builder.Register(c => new MenuViewModel(c.Resolve<IEnumerable<IMenuProvider>>(), c.Resolve<IEnumerable<IMenuProviderEvents>>(), c.ResolveKeyed<IStore>(Stores.Application), "Menu Listing"))
                .As<ViewModel>()
                .As<MenuViewModel>()
                .SingleInstance();

            // The named "AF" manager and events are optional and arrive as null when not
            // registered. This manager is itself the unnamed default IBookmarkManager, since named
            // registrations do not supply the default service.
            builder.Register(c => new BookmarkManager(c.Resolve<IProvider>(), c.ResolveNamed<ITimeService>("Plot Time"), c.ResolveKeyed<IStore>(Stores.Configuration), c.ResolveKeyed<IStore>(Stores.Application), c.ResolveKeyed<IStore>(Stores.Intermediate), c.ResolveOptionalNamed<IBookmarkManager>("AF"), c.ResolveOptionalNamed<IBookmarkManagerEvents>("AF")))
                .As<BookmarkManager>()
                .As<IBookmarkManager>()
                .As<IBookmarkManagerEvents>()
                .As<IClientService>()
                .SingleInstance();

            // JobListingViewModel is not registered as ViewModel, so it reaches the UI only
            // through the menu providers, AnalyzeViewModel and DisplayApplication.Jobs.
            builder.Register(c => new JobListingViewModel(c.ResolveKeyed<IStore>(Stores.Application), c.Resolve<IEnumerable<IJobService>>(), c.Resolve<IEnumerable<IJobServiceEvents>>(), c.ResolveNamed<ITimeService>("Overall Time"), "Job Listing"))
                .As<IMenuProvider>()
                .As<IMenuProviderEvents>()
                .As<JobListingViewModel>()
                .SingleInstance();

            // AnalyzeViewModel is registered only as its own type and receives the plot page, job
            // listing and time view models in that order, plus a PlotService that is newly built
            // for it.
            builder.Register(c => new AnalyzeViewModel(new List<ViewModel>
                {
                    c.Resolve<AnalysisPlotPageViewModel>(),
                    c.Resolve<JobListingViewModel>(),
                    c.Resolve<TimeViewModel>()
                }, c.Resolve<PlotService>())
            { NameId = "AnalyzeViewModel" })
                .SingleInstance();

            // The export view model wraps the CSV exporter view model, which must be registered
            // for this resolve to succeed.
            builder.Register(c => new ExportPlotDataViewModel(c.Resolve<CSVFileExporterViewModel>()))
                .As<ExportPlotDataViewModel>()
                .As<ViewModel>()
                .SingleInstance();

            // ChannelFactory takes "CMS" as a WCF endpoint configuration name, so the endpoint
            // comes from the application's configuration. The wrapper uses the poller keyed
            // "Overall" and the current Windows user name.
            builder.Register(c =>
                    new ChannelWrapper<IApplicationNavigator>(new ChannelFactory<IApplicationNavigator>("CMS"), null, c.ResolveKeyed<IPoller>("Overall"), Environment.UserName))
                .As<IChannelWrapper>()
                .As<ChannelWrapper<IApplicationNavigator>>()
                .As<IFactory<IApplicationNavigator>>()
                .SingleInstance();

            // DisplayApplication receives the Root.xaml theme dictionary and every ViewModel. A
            // RecordQueryModel built over all IStore registrations is also passed, including the
            // one shared Processed/Snapshot store.
            builder.Register(c => new DisplayApplication(new[] { "/Normevex.Client.CMS;component/Themes/Root.xaml" }, c.Resolve<IEnumerable<ViewModel>>(), c.Resolve<AnalyzeViewModel>(), c.Resolve<TreeHierarchyViewModel>(), new RecordQueryModel("Records", c.Resolve<IEnumerable<IStore>>()), c.Resolve<IConnector>())
            {
                // These initializers run when the application is first resolved, after Load, so
                // the flags hold their final values, such as CanUseAF after the AF version check.
                UseDebug = UseDebug,
                CultureName = Culture,
                IsPublicRelease = IsPublicRelease,
                ShowOpenFileButtons = CanImportData,
                ShowOpenDatabaseButtons = CanUseAF,
                EventFrames = c.ResolveNamed<ViewModel>("EventFrame"),
                Plots = c.Resolve<AnalysisPlotPageViewModel>(),
                FullScreenPlots = c.Resolve<FullScreenPlotViewModel>(),
                Time = c.Resolve<TimeViewModel>(),
                Magnify = c.Resolve<ZoomTimelinePageViewModel>(),
                Menu = c.Resolve<MenuViewModel>(),
                Connection = c.ResolveNamed<ConnectionViewModel>("AllConnections"),
                StartHere = c.Resolve<StartHereViewModel>(),
                PlotPreferences = c.ResolveNamed<ControlPreferenceViewModel>("Plots"),
                StateFilter = c.Resolve<StateFilterViewModel>(),
                GeneralPreferences = c.Resolve<IGeneralPreferenceViewModel>(),
                Jobs = c.Resolve<JobListingViewModel>(),
                BookmarkManagerViewModel = c.Resolve<BookmarkManagerViewModel>()
            })
                .As<DisplayApplication>()
                .As<Application>()
                .SingleInstance();

            // "AllConnections" keeps configuration records whose IsActive is true and is not in
            // the ViewModel list; DisplayApplication reaches it by name.
            builder.Register(c => new ConnectionViewModel(c.ResolveKeyed<IStore>(Stores.Configuration), (r, s) => r.IsActive))
                .Named<ConnectionViewModel>("AllConnections")
                .SingleInstance();

            // && binds tighter than ||, so any AF record passes, while a SQL record needs a
            // non-empty connection string. For example, an SQL record with an empty string is
            // excluded, but an AF record with an empty string is kept.
            builder.Register(
                    c =>
                    new ConnectionViewModel(
                        c.ResolveKeyed<IStore>(Stores.Configuration),
                        (r, s) => r.Type == DatabaseType.AF || r.Type == DatabaseType.SQL && r.ConnectionString.IsNotNullOrEmpty()))
                .As<ViewModel>()
                .Named<ConnectionViewModel>("DatabaseConnections")
                .SingleInstance();

            // The open menu combines the filtered database connections with the recent-database
            // list.
            builder.Register(c => new OpenMenuViewModel(c.ResolveNamed<ConnectionViewModel>("DatabaseConnections"), c.Resolve<RecentDatabaseViewModel>(), c.ResolveKeyed<IStore>(Stores.Configuration)))
                .As<ViewModel>()
                .SingleInstance();

            // The remote data view model needs an IRemoteConnector registration for this resolve
            // to succeed.
            builder.Register(c => new ViewModels.RemoteDataViewModel(c.Resolve<IRemoteConnector>()))
                .As<ViewModel>()
                .SingleInstance();

            builder.Register(
                    c =>
                    new AdapterSettingsViewModel(c.ResolveKeyed<IStore>(Stores.Intermediate), c.Resolve<IProvider>()))
                .As<ViewModel>()
                .As<AdapterSettingsViewModel>()
                .SingleInstance();

            // Playback runs on its own new Poller with the value 100, separate from the "Overall"
            // poller, and drives the shared "Plot Time" service.
            builder.Register(c => new PlaybackService(new Poller(100, "Playback poller"), c.ResolveNamed<ITimeService>("Plot Time"), c.ResolveKeyed<IStore>(Stores.Application)))
                .As<IPlaybackService>()
                .As<IClientService>()
                .SingleInstance();

            // CMSWindow is not SingleInstance, so each resolve creates a new window with the
            // UseDebug value it reads at that time.
            builder.Register(c => new CMSWindow(UseDebug))
                .As<Window>();

            // The collected modules are configured before registration, with the same call that
            // was applied to this module at the start of Load.
            ConfigureModules(modules, builder);
            foreach (Module module in modules)
            {
                // Each collected module is handed to the builder, which adds its registrations
                // alongside the ones made above.
                builder.RegisterModule(module);
            }
        }
    }
}
