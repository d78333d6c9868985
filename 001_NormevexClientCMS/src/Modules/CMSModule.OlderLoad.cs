/*
 * Registers the CMS client's stores, view models and services with an Autofac container. Most
 * registrations are lambdas that resolve their dependencies each time the component is built, so
 * the order of the Register calls does not decide construction order. Stores are registered
 * through RegisterKeyed with Stores values; later registrations pass those same values to
 * ResolveKeyed, which ties each view model to the configuration, database, reference data or AF
 * reference data store. Registrations without a lifetime call default to a new instance per
 * resolve, while SingleInstance registrations share one instance.
 */
using Autofac;
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Client.CMS.Services;
using Normevex.Client.CMS.ViewModels;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core.Client;
using Normevex.Core.Client.ViewModels;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Setpoint.CoreDisplay.Vis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ITimeService = Normevex.Core.Interfaces.ITimeService;

namespace Normevex.Client.CMS.Modules
{
    public partial class CMSModule : ApplicationModule
    {
        override protected void Load(ContainerBuilder builder)
        {
            // The configuration store is exposed only as IStore. The other four stores are also
            // exposed through their typed IStore<T> interface, and SingleInstance keeps one shared
            // store per registration.
            builder.RegisterKeyed<IStore>(Stores.Configuration)
                .As<IStore>()
                .SingleInstance();

            builder.RegisterKeyed<Store<Database>>(Stores.Database)
                .As<IStore<Database>>()
                .As<IStore>()
                .SingleInstance();


            builder.RegisterKeyed<Store<AF>>(Stores.AF)
                .As<IStore<AF>>()
                .As<IStore>()
                .SingleInstance();
            builder.RegisterKeyed<Store<ReferenceData>>(Stores.ReferenceData)
                .As<IStore<ReferenceData>>()
                .As<IStore>()
                .SingleInstance();
            builder.RegisterKeyed<Store<AFReferenceData>>(Stores.AFReferenceData)
                .As<IStore<AFReferenceData>>()
                .As<IStore>()
                .SingleInstance();
            builder.Register(c => new GeneralPreferenceViewModel(c.ResolveKeyed<IStore>(Stores.Configuration)));
            // ThemeViewModel reads both the configuration and the database stores. The initializer
            // turns on adding and editing after construction.
            builder.Register(c => new ThemeViewModel(c.ResolveKeyed<IStore>(Stores.Configuration), c.Resolve<ControlPalette>(),
                    c.ResolveKeyed<IStore>(Stores.Database))
                { EnableAdds = true, EnableEditsAndUpdates = true });
            builder.Register(c => new Vis("Color", c.ResolveKeyed<IStore>(Stores.Database)));

            // There are two registrations for the same type. Resolving ControlPreferenceViewModel
            // without a name returns the later, ControlPreferenceFilter one, while
            // IEnumerable<ControlPreferenceViewModel> yields both.
            builder.Register(c => new ControlPreferenceViewModel(c.ResolveKeyed<IStore>(Stores.Configuration),
                "ControlPreferenceMeasurement", "Measurement"));
            builder.Register(c => new ControlPreferenceViewModel(c.ResolveKeyed<IStore>(Stores.Configuration),
                "ControlPreferenceFilter", "TransientFilter"));

            // The plugin is resolved by the name EventFrameReferencesPlotView, and the view model
            // is limited to the single EventFrameReferences plot type.
            builder.Register(c => new EventFrameViewModel(c.ResolveNamed<Plugin>("EventFrameReferencesPlotView"),
                new List<PlotTypes> { PlotTypes.EventFrameReferences },
                c.ResolveKeyed<IStore>(Stores.Database), c.Resolve<IProvider>(), c.Resolve<IDataStore>(),
                "EventFrameReferences"));

            builder.Register(c => new CopyImageCommand());

            builder.Register(c => new AnalysisPlotPageViewModel(c.ResolveNamed<Plugin>("PlotPlugins"),
                c.ResolveKeyed<IStore>(Stores.Database), c.ResolveKeyed<IStore>(Stores.Configuration),
                c.Resolve<IProvider>(), c.Resolve<TreeHierarchyViewModel>(), c.Resolve<IDataStore>(), "Plots"));

            builder.Register(c => new FullScreenPlotViewModel(c.Resolve<AnalysisPlotsContextViewModel>(),
                c.ResolveNamed<Plugin>("FullScreenPlotPlugins"), c.ResolveKeyed<IStore>(Stores.Database),
                c.Resolve<IProvider>(), c.Resolve<TreeHierarchyViewModel>(), c.Resolve<IDataStore>(), "FullScreen"));

            // Each resolve of Database creates a new record already flagged IsExportData, which
            // the RecentFiles filter below requires.
            builder.Register(c => new Database(){IsExportData = true}).InstancePerDependency();

            // Only Named services are declared, so this ViewModel<Database> is reached only by the
            // name Databases and never by a plain type resolve.
            builder.Register(c => new ViewModel<Database>("Database",
                    c.ResolveKeyed<IStore>(Stores.Database)))
                .Named<ViewModel<Database>>("Databases")
                .Named<ViewModel>("Databases")
                .InstancePerDependency();

            // Both attribute view models are named singletons, so the configuration view models
            // below that resolve them by name share the same instances.
            builder.Register(c => new AssetAttributesViewModel(c.Resolve<IProvider>(),
                    c.ResolveKeyed<IStore>(Stores.ReferenceData)))
                .Named<AssetAttributesViewModel>("AssetAttributes")
                .SingleInstance();
            builder.Register(c => new BandpassAttributesViewModel(c.Resolve<IProvider>()))
                .Named<BandpassAttributesViewModel>("BandpassAttributes")
                .SingleInstance();

            builder.Register(c => new TemplateOptionsViewModel(c.ResolveKeyed<IStore>(Stores.Configuration)));
            builder.Register(c => new AssetConfigurationViewModel(c.ResolveNamed<AssetAttributesViewModel>("AssetAttributes"),
                c.Resolve<TemplateOptionsViewModel>()));
            builder.Register(c => new BandpassConfigurationViewModel(c.ResolveNamed<BandpassAttributesViewModel>("BandpassAttributes")));

            // This ConnectionViewModel lists only active records. It is the one returned by an
            // unnamed resolve, since the DatabaseConnections registration below is reachable only
            // by name.
            builder.Register(c => new ConnectionViewModel(c.ResolveKeyed<IStore>(Stores.Configuration),
                (r, s) => r.IsActive));

            // DatabaseConnections lists CMSSP3D connections, plus AnalysisAF connections only when
            // their connection string passes IsNotNullOrEmpty. A new list is built on every
            // resolve.
            builder.Register(c => new ConnectionViewModel(c.ResolveKeyed<IStore>(Stores.Configuration),
                    (r, s) => r.Type == DatabaseType.CMSSP3D ||
                              (r.Type == DatabaseType.AnalysisAF && r.ConnectionString.IsNotNullOrEmpty())))
                .Named<ConnectionViewModel>("DatabaseConnections")
                .Named<ViewModel>("DatabaseConnections")
                .InstancePerDependency();

            // OpenMenuViewModel is a singleton, so its DatabaseConnections list and
            // recent-database view model are resolved only once, when it is first built.
            builder.Register(c => new OpenMenuViewModel(c.ResolveNamed<ConnectionViewModel>("DatabaseConnections"),
                c.Resolve<RecentDatabaseViewModel>(),
                c.ResolveKeyed<IStore>(Stores.Configuration)))
                .SingleInstance();

            // Assets is a singleton over the configuration store. AssetForSearch reads the
            // reference data store and is rebuilt on each resolve. Each NameId is set to match its
            // registration name.
            builder.Register(c => new LocationViewModel(c.ResolveKeyed<IStore>(Stores.Configuration), 
                    LocationViewModel.AssetsClause) { NameId = "Assets" })
                .Named<LocationViewModel>("Assets")
                .Named<ViewModel>("Assets")
                .SingleInstance();

            builder.Register(c => new LocationViewModel(c.ResolveKeyed<IStore>(Stores.ReferenceData),
                    LocationViewModel.AssetForSearchClause) { NameId = "AssetForSearch" })
                .Named<LocationViewModel>("AssetForSearch")
                .Named<ViewModel>("AssetForSearch")
                .InstancePerDependency();

            // ResolveOptional passes null when no AllJobsViewModel is registered.
            builder.Register(c => new RecentDatabaseViewModel(c.ResolveNamed<LocationViewModel>("Assets"),
                c.ResolveOptional<AllJobsViewModel>()));

            builder.Register(c => new SelectedAssetNavigatorViewModel(c.ResolveKeyed<IStore>(Stores.ReferenceData),
                    c.Resolve<TreeHierarchyViewModel>())).SingleInstance();

            builder.Register(c => new SelectedMachinesViewModel(c.Resolve<SelectedAssetNavigatorViewModel>(),
                    c.Resolve<IProvider>(), c.Resolve<IProviderEvents>(),
                    c.ResolveKeyed<IStore>(Stores.ReferenceData)))
                .SingleInstance();

            // This is the only unnamed ViewModel<Database> registration, so it is what resolving
            // that type without a name returns. The filter keeps export databases whose name lacks
            // DISCONNECTED in any casing: Site_Disconnected_01 upper-cases to SITE_DISCONNECTED_01
            // and is dropped. The kept entries are ordered by DatabaseName.
            builder.Register(c =>
                new ViewModel<Database>("RecentFiles", c.ResolveKeyed<IStore>(Stores.Configuration),
                        false, false, null, (db, s) => db.IsExportData && !db.DatabaseName.ToUpper().Contains("DISCONNECTED"))
                    { OrderBy = r => ((Database)r).DatabaseName });

            // JobListingViewModel receives every registered IJobService and IJobServiceEvents
            // through IEnumerable, along with the time service named Overall Time.
            builder.Register(c => new JobListingViewModel(c.ResolveKeyed<IStore>(Stores.Database),
                    c.Resolve<IEnumerable<IJobService>>(), c.Resolve<IEnumerable<IJobServiceEvents>>(),
                    c.ResolveNamed<ITimeService>("Overall Time"), "Job Listing"))
                .Named<JobListingViewModel>("Job Listing")
                .Named<ViewModel>("Job Listing")
                .SingleInstance();

            builder.Register(c => new MenuViewModel(c.Resolve<IEnumerable<IMenuProvider>>(),
                c.Resolve<IEnumerable<IMenuProviderEvents>>(),
                c.ResolveKeyed<IStore>(Stores.Database), "Menu Listing"));

            // The three child view models are resolved when AnalyzeViewModel is built.
            // JobListingViewModel is a singleton, so every AnalyzeViewModel shares one job list
            // but gets its own plot page.
            builder.Register(c => new AnalyzeViewModel(new List<ViewModel>
                    {c.Resolve<AnalysisPlotPageViewModel>(), c.Resolve<JobListingViewModel>(), c.Resolve<TimeViewModel>()},
                    c.Resolve<PlotService>())
                { NameId = "AnalyzeViewModel" });

            builder.Register(c => new ExportPlotDataViewModel());

            // Each disk database gets its own singleton BenchmarkService, keyed by a Databases
            // value and also exposed as ScaleService, which gives two separate ScaleService
            // registrations.
            builder.RegisterKeyed<IBenchmarkChanged, BenchmarkService>(Databases.DiskDS)
                .As<ScaleService>()
                .SingleInstance();

            builder.RegisterKeyed<IBenchmarkChanged, BenchmarkService>(Databases.DiskAA)
                .As<ScaleService>()
                .SingleInstance();

            builder.Register(c => new SelectableTimelineViewModel(c.ResolveKeyed<IStore>(Stores.ReferenceData),
                c.Resolve<TreeHierarchyViewModel>()));
            // nameof(StartHereViewModel.NameId) is the literal text NameId. This view model is
            // therefore found under that name as a StartHereViewModel or ViewModel, and under
            // CMSConnection as a ConnectionViewModel.
            builder.Register(c => new StartHereViewModel("StartHere", App.Culture, 
                    new AlertUser(), c.Resolve<ScaleTypePreferenceViewModel>()))
                .Named<StartHereViewModel>(nameof(StartHereViewModel.NameId))
                .Named<ConnectionViewModel>("CMSConnection")
                .Named<ViewModel>(nameof(StartHereViewModel.NameId));

            builder.Register(c => new ReferenceDataViewModel(c.ResolveKeyed<IStore>(Stores.AFReferenceData),
                c.ResolveKeyed<IStore>(Stores.ReferenceData), "ReferenceDataView",
                c.Resolve<IProvider>(), c.Resolve<IDataStore>()));

            builder.Register(c => new ViewModel<SpectrumPreference>("WaveformPreference",
                c.ResolveKeyed<IStore>(Stores.Configuration)));

            builder.Register(c => new ViewModel<RecipPreference>("RecipPreferences",
                c.ResolveKeyed<IStore>(Stores.Configuration)));

            builder.Register(c => new BookmarkManagerViewModel(c.Resolve<IBookmarkManager>(),
                c.Resolve<IBookmarkManagerEvents>()));

            // Only preferences whose IsHidden is false pass the filter.
            builder.Register(c => new ScaleTypePreferenceViewModel("ScalePreference", c.ResolveKeyed<IStore>(Stores.Configuration), false,
                null, (p, s) => p.IsHidden == false));

            // The WCF ChannelFactory reads the client endpoint named CMS from configuration. The
            // wrapper also takes the poller keyed Overall and the current user name, and is shared
            // as a singleton under the name ApplicationNavigator.
            builder.Register(c => new ChannelWrapper<IApplicationNavigator>(
                    new ChannelFactory<IApplicationNavigator>("CMS"), null,
                    c.ResolveKeyed<IPoller>("Overall"), Environment.UserName))
                .Named<ChannelWrapper<IApplicationNavigator>>(nameof(ApplicationNavigator))
                .SingleInstance();

            builder.Register(c => new RemoteDataViewModel(c.Resolve<IRemoteConnector>()));
            builder.Register(c => new AdapterSettingsViewModel(c.ResolveKeyed<IStore>(Stores.ReferenceData),
                c.Resolve<IProvider>()));

            // PlaybackService gets a Poller built here rather than resolved. It is a singleton, so
            // that poller lives as long as the container.
            builder.Register(c => new PlaybackService(new Poller(100, "Playback poller"),
                c.ResolveNamed<ITimeService>("Plot Time"), c.ResolveKeyed<IStore>(Stores.Database)))
                .As<PlaybackService>()
                .SingleInstance();

            // BookmarkManager uses the Plot Time service and three stores. The AF bookmark manager
            // and its events are optional by name and arrive as null when they are not registered.
            // It is registered only under the name BookmarkManager.
            builder.Register(c => new BookmarkManager(c.Resolve<IProvider>(),
                    c.ResolveNamed<ITimeService>("Plot Time"),
                    c.ResolveKeyed<IStore>(Stores.Configuration),
                    c.ResolveKeyed<IStore>(Stores.Database),
                    c.ResolveKeyed<IStore>(Stores.ReferenceData),
                    c.ResolveOptionalNamed<IBookmarkManager>("AF"),
                    c.ResolveOptionalNamed<IBookmarkManagerEvents>("AF")))
                .Named<BookmarkManager>("BookmarkManager")
                .SingleInstance();
        }
    }
}
