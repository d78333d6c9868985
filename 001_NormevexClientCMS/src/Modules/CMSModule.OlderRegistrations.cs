/*
 * Builds the CMS client's application object, window, data services, stores and view models, each
 * in its own factory method that takes an Autofac component context and resolves that object's
 * dependencies from it. Services are told apart by name or key: time services by strings such as
 * "Plot Time" and "Overall Time", stores by Stores keys such as Configuration, Database and
 * Bookmarks. Collection resolutions gather every registered implementation of a type. One ordering
 * rule holds: the shared cursor-sync view model must be set up before its instance is read.
 */
using Autofac;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Modules;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.Core.Service;
using Normevex.CoreDisplay.DataSources;
using Normevex.Client.CMS.Controls.Cursors;
using Normevex.Client.CMS.PlotFactory;
using Normevex.CoreDisplay.Plots;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Client.CMS.Services;
using Normevex.Client.CMS.ViewModels;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Client.CMS.ViewModels.Connectors;
using Normevex.Client.CMS.Windows;
using Normevex.Client.ViewModels;
using Normevex.Core.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Client.CMS.Modules
{
    public partial class CMSModule:ApplicationModule
    {
        /// <summary>
        /// Creates the top-level display application from the theme dictionary, every registered
        /// ViewModel, the analysis and tree view models, a record query model over all registered
        /// stores, and the connector.
        /// </summary>
        private DisplayApplication application(IComponentContext c)
        {
            return new DisplayApplication(new[] { "/Normevex.Client.CMS;component/Themes/Root.xaml" }, 
                c.Resolve<IEnumerable<ViewModel>>(), c.Resolve<AnalyzeViewModel>(), c.Resolve<TreeHierarchyViewModel>(), new RecordQueryModel("Records", c.Resolve<IEnumerable<IStore>>()), c.Resolve<IConnector>())
            {
                // These flags come from the module's own settings and permissions rather than from
                // the container, so two modules with different settings yield differently
                // configured applications from the same registrations.
                UseDebug = base.UseDebug,
                CultureName = base.Culture,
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
                Jobs = c.Resolve<JobListingViewModel>()
            };
        }

        /// <summary>
        /// The window only needs the debug flag and resolves nothing from the context.
        /// </summary>
        private CMSWindow window(IComponentContext c) { return new CMSWindow(base.UseDebug); }

        /// <summary>
        /// Each argument is the full set of registered implementations of one type; with Autofac, a
        /// type with no registrations resolves to an empty sequence rather than an error.
        /// </summary>
        private static EventDataConnectionService eventDataConnectionService(IComponentContext c)
        {
            return new EventDataConnectionService(c.Resolve<IEnumerable<IEventDataServiceType>>(),
                c.Resolve<IEnumerable<IEventDataAuditServiceType>>(),
                c.Resolve<IEnumerable<IEventDataServiceEventsType>>());
        }

        /// <summary>
        /// Event data is bound to the "Overall Time" service, not the plot time used by the plot
        /// views.
        /// </summary>
        private static EventDataSource eventDataSource(IComponentContext c)
        {
            return new EventDataSource(c.Resolve<IProvider>(), c.Resolve<IEventDataService>(), c.Resolve<IEventDataServiceEvents>(),
                c.ResolveNamed<ITimeService>("Overall Time"), "Event Data Source");
        }

        private static EventBufferedDataRetrieval eventBufferedDataRetrieval(IComponentContext c)
        {
            return new EventBufferedDataRetrieval(c.Resolve<IProvider>(), c.Resolve<IEventDataService>());
        }

        /// <summary>
        /// Collects the registered provider, provider-events and AF provider types into one
        /// connection service.
        /// </summary>
        private static ConnectionService connectionService(IComponentContext c)
        {
            return new ConnectionService(c.Resolve<IEnumerable<IProviderType>>(), c.Resolve<IEnumerable<IProviderEventsType>>(),
                c.Resolve<IEnumerable<IAFProviderType>>());
        }

        private static ReferenceDataProvider referenceDataProvider(IComponentContext c)
        {
            return new ReferenceDataProvider(c.Resolve<IProvider>(), c.Resolve<IEnumerable<IReferenceDataProviderType>>(),
                c.Resolve<IEnumerable<IReferenceDataProviderTypeEvents>>());
        }

        /// <summary>
        /// Reference data follows five separately named time services at once, and additionally
        /// takes "Plot Time" both as a time service and as its events interface.
        /// </summary>
        private static ReferenceDataService referenceDataService(IComponentContext c)
        {
            return new ReferenceDataService(c.Resolve<IProvider>(),
                new List<ITimeService>
                {
                    c.ResolveNamed<ITimeService>("Reference Data Time"),
                    c.ResolveNamed<ITimeService>("Slow Roll Data Time"),
                    c.ResolveNamed<ITimeService>("Gap Reference Data Time"),
                    c.ResolveNamed<ITimeService>("Reference Data Edit Time"),
                    c.ResolveNamed<ITimeService>("InstantaneousOverlay")
                },
                c.ResolveNamed<ITimeService>("Plot Time"), c.ResolveNamed<ITimeServiceEvents>("Plot Time"),
                c.Resolve<IReferenceDataProvider>(), c.Resolve<IReferenceDataProviderEvents>(),
                c.ResolveKeyed<IStore>(Stores.ReferenceData));
        }

        /// <summary>
        /// Uses the store keyed Stores.Database together with every registered connector type.
        /// </summary>
        private static DatabaseConnector databaseConnector(IComponentContext c)
        {
            return new DatabaseConnector(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Database), c.Resolve<IEnumerable<IConnectorType>>());
        }

        /// <summary>
        /// Builds the in-memory store: its repository factory always hands back the repository
        /// service registered under the name "Memory".
        /// </summary>
        private static Store memoryStore(IComponentContext c)
        {
            return new Store(new SimpleFactory<IRepositoryService>(c.ResolveNamed<IRepositoryService>("Memory"), c.Resolve<IRepositoryServiceEvents>()),
                c.Resolve<IRepositoryServiceEvents>(), Stores.Memory, RepositoryService.ApplicationDataPath,
                CrashModule.SupportedCrashFileTypes, "", false, null, false)
            {
                // These flags are assigned after the constructor has run, so the constructor sees
                // their default values.
                MigrateConfig = false,
                UseWorkQueueTransactions = true
            };
        }

        /// <summary>
        /// The reset task factory has no dependencies.
        /// </summary>
        private static ResetTaskFactory resetTaskFactory(IComponentContext c) { return new ResetTaskFactory(); }

        /// <summary>
        /// The configuration and bookmark stores and the provider are passed twice, once to the
        /// aggregate plot factory and once to the plot service itself.
        /// </summary>
        private static PlotService plotService(IComponentContext c)
        {
            return new PlotService(
                new AggregateFactory(c.ResolveKeyed<IStore>(Stores.Configuration), c.ResolveKeyed<IStore>(Stores.Bookmarks), c.Resolve<IProvider>(),
                    c.Resolve<IEnumerable<IPlotFactory>>().ToList()),
                c.ResolveKeyed<IStore>(Stores.Configuration), c.ResolveKeyed<IStore>(Stores.Database), c.ResolveKeyed<IStore>(Stores.Bookmarks),
                c.Resolve<IProviderEvents>(), c.Resolve<IResetTaskFactory>(), c.Resolve<IBookmarkManager>());
        }

        /// <summary>
        /// Returns a shared singleton rather than a new object.
        /// </summary>
        private static CursorSyncTimeViewModel cursorSyncTime(IComponentContext c)
        {
            // Setup must run before Instance is read. In Autofac a named service is a service
            // keyed by its name string, so this resolves the same "Plot Time" registration that
            // the other methods obtain through ResolveNamed.
            CursorSyncTimeViewModel.Setup(c.ResolveKeyed<ITimeService>("Plot Time"));
            return CursorSyncTimeViewModel.Instance;
        }

        /// <summary>
        /// The timeline view model takes both the overall and the plot time services and reads the
        /// data store named "Overall".
        /// </summary>
        private static TimeViewModel timeViewModel(IComponentContext c)
        {
            return new TimeViewModel(c.ResolveNamed<Plugin>("TimelinePlotView"), c.ResolveKeyed<IStore>(Stores.Configuration),
                c.ResolveNamed<ITimeService>("Overall Time"), c.ResolveNamed<ITimeService>("Plot Time"), c.ResolveNamed<ITimeServiceEvents>("Plot Time"),
                c.Resolve<IPlaybackService>(), c.Resolve<IProvider>(), c.Resolve<IProviderEvents>(), c.Resolve<TreeHierarchyViewModel>(),
                c.ResolveNamed<IDataStore>("Overall"), "Time");
        }

        /// <summary>
        /// Unlike the time and event-frame view models, the magnify page resolves the unnamed
        /// IDataStore, not the one named "Overall".
        /// </summary>
        private static ZoomTimelinePageViewModel zoomTimeline(IComponentContext c)
        {
            return new ZoomTimelinePageViewModel(c.ResolveNamed<Plugin>("MagnifiedPlotView"), c.ResolveKeyed<IStore>(Stores.Configuration),
                c.Resolve<IProvider>(), c.Resolve<TreeHierarchyViewModel>(), c.Resolve<IDataStore>(), "Magnify")
            {
                Width = 100d,
                Height = 100d
            };
        }

        /// <summary>
        /// Gives the configurator every registered ViewModel.
        /// </summary>
        private static ViewModelConfigurator viewModelConfigurator(IComponentContext c)
        {
            return new ViewModelConfigurator(c.Resolve<IEnumerable<ViewModel>>());
        }

        private static EventFrameViewModel eventFrameViewModel(IComponentContext c)
        {
            // The event-frame view model receives the event-frame and event-frame summary plot
            // types along with the "Overall" data store.
            return new EventFrameViewModel(c.ResolveNamed<Plugin>("EventFramePlotView"),
                new List<PlotTypes> { PlotTypes.EventFrame, PlotTypes.EventFrameSummary },
                c.ResolveKeyed<IStore>(Stores.Configuration), c.Resolve<IProvider>(), c.ResolveNamed<IDataStore>("Overall"), "EventFrame");
        }
    }




}
