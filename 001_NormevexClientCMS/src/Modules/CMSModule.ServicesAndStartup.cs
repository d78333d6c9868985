/*
 * Registers with an Autofac container builder one in-memory repository service, hosted over WCF
 * under a per-user name and reached through named duplex channel wrappers, plus a set of Store
 * singletons that each take a store name, a data folder and the record types they accept.
 * RegisterServices first sets the repository data folders and the quick-view flag and creates the
 * folders, so the stores built later get paths that exist. Each store is keyed under several store
 * keys, so consumers asking for any of those keys share one instance. BeforeRun either starts the
 * application behind a splash screen or, when an instance is already running, forwards the startup
 * arguments to that instance's navigator. The Create methods build further services from the same
 * keyed stores and module settings.
 */
using Autofac;
using Normevex.Client.CMS.Services;
using Normevex.Client.CMS.ViewModels;
using Normevex.Client.CMS.ViewModels.Connectors;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Normevex.Core.Model.Templates;
using Normevex.Core.Modules;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.ViewModels;
using Setpoint.Core.Repository;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Normevex.Client.CMS.Modules
{
	public partial class CMSModule : ApplicationModule
	{
		/// <summary>
		/// Record types that are supported in plot locations container
		/// </summary>
		public static List<Record> SupportedLocationRecords =
		[
			new Location()
		];

		/// <summary>
		/// Record types the Location-keyed store accepts; the UI and audit stores also take them.
		/// Scale is added as an empty-type instance built through its factory method rather than a
		/// constructor.
		/// </summary>
		public static List<Record> SupportedPlotRecords =
		[
			new Location(),
			new Plot(),
			new Container(),
			new Trace(),
			new Relationship(),
			new TimeAndModeSetting(),
			Scale.CreateFromScaleType(ScaleType.Empty)
		];

		/// <summary>
		/// Record types only the audit store uses; it is given these first, followed by the
		/// template, plot and crash-file types.
		/// </summary>
		public static List<Record> SupportedAuditRecordTypes =
		[
			new AuditVersionItem(),
			new AuditDataItem(),
			new AuditDataPerformanceItem(),
			new AuditDataSummaryItem(),
			new AuditDataTransientItem(),
			new AuditDataWaveformItem(),
			new AuditDynamicChannelConfigItem(),
			new EventView()
		];

		/// <summary>
		/// Every registration is a lambda, so stores, channels and services are built only when
		/// first resolved, and SingleInstance keeps one of each for the container's life.
		/// </summary>
		private void RegisterServices(ContainerBuilder builder)
		{
			// With no arguments the joined string is empty, so the quick-view flag below ends up
			// false.
			var appArgument = string.Join(" ", this.Args);

			// Both folders end in AppPath, one under the current user's roaming application data
			// and one under the machine-wide common application data.
			RepositoryService.ApplicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppPath);
			RepositoryService.CommonApplicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppPath);

			//flag if running from quick view (or not)
			RepositoryService.LaunchFromQuickView = appArgument.Contains(AFBookmarkManager.UrlParameterQuickView);

			// Most store lambdas capture these locals, so they get the paths as set above; the
			// Templates store instead reads the static property when it is resolved.
			var commonApplicationDataPath = RepositoryService.CommonApplicationDataPath;
			var applicationDataPath = RepositoryService.ApplicationDataPath;

			// Creating both folders here means a store can save under them on first use.
			if (!Directory.Exists(commonApplicationDataPath))
			{
				Directory.CreateDirectory(commonApplicationDataPath);
			}
			if (!Directory.Exists(applicationDataPath))
			{
				Directory.CreateDirectory(applicationDataPath);
			}

			// One events object is shared: the memory repository, the WCF instance contexts, both
			// channel wrappers and every store resolve this same singleton, so callbacks from the
			// service reach each of them through it.
			builder.Register(c => new RepositoryServiceEvents()).As<IRepositoryServiceEvents>().SingleInstance();

			// -------------------------------------------------------------------------------------
			// IRepositoryService to hosted implementation:
			builder.Register(c =>
			{
				// Resolved before the delegate is built, because Autofac's component context must
				// not be used after the registration lambda returns; the repository gets a
				// delegate returning this already-resolved instance.
				var events = c.Resolve<IRepositoryServiceEvents>();
				return new MemoryRepositoryService(() => events);
			}).
				Named<IRepositoryService>("Memory").As<IRepositoryService>().As<IService>().
				SingleInstance();

			// Hosts the actual repository service
			builder.Register(c =>
				new SelfHostingWcfService<IRepositoryService, MemoryRepositoryService>(false, "CMS" + Environment.UserName)).
                As<IHostedService>().
                SingleInstance();

			// Client side of the hosted repository: a duplex channel built from the endpoint
			// configuration named MemoryRepository, whose instance context is the shared events
			// object so server callbacks land there. It uses the unnamed IPoller and the same
			// CMS-prefixed user name as the host.
			builder.Register(c =>
				new ChannelWrapper<IRepositoryService>(new DuplexChannelFactory<IRepositoryService>(new InstanceContext(c.Resolve<IRepositoryServiceEvents>()), "MemoryRepository"),
					(IClientEvents)c.Resolve<IRepositoryServiceEvents>(), c.Resolve<IPoller>(), "CMS" + Environment.UserName)).Named<ChannelWrapper<IRepositoryService>>("Memory").
                As<IChannelWrapper>().
                SingleInstance();

			// The stores are named (Store type, the key of All.AllStores) as the code that reads
			// All.AllStores names them: the reference data store ReferenceData, the templates store
			// Templates (ApplicationModule starts it first as the metadata store).
			// The other pieces of this module name these stores by other keys (Edit for the plots;
			// Configuration and Settings for the UI store;
			// Transient and Measurement for the reference data; Intermediate, Demo and File for the
			// locations), so each store is keyed under each of its names.
            builder.Register(c =>
				new Store(c.ResolveNamed<ChannelWrapper<IRepositoryService>>("Memory"), c.Resolve<IRepositoryServiceEvents>(), Stores.Location,
					applicationDataPath,
					SupportedPlotRecords)
				{ UseWorkQueueTransactions = true, MigrateConfig = true, GetDiagnosticInfo = true }).
				Keyed<IStore>(Stores.Location).Keyed<IStore>(Stores.Edit).SingleInstance().As<IStore>();

            // The UI store holds the preference record types too and starts from the client's
            // default preferences file (PreferenceModule's), as the preferences store does. The
            // window's control preferences edit it, and the plot factories read theirs here (Trend).
            builder.Register(c =>
                new Store(c.ResolveNamed<ChannelWrapper<IRepositoryService>>("Memory"), c.Resolve<IRepositoryServiceEvents>(), Stores.Ui,
                    applicationDataPath,
                    GetDistinctRecordTypes(Metadata.SupportedTemplateRecordTypes, SupportedPlotRecords, PreferenceModule.SupportedPreferenceRecordTypes, CrashModule.SupportedCrashFileTypes, new List<Record> { new TestRecordObject(), new ModuleInformation(), new AdapterDevice(), new AssetAttribute() }), "preferences.met")
                { UseWorkQueueTransactions = true, GetDiagnosticInfo = true }).
                Keyed<IStore>(Stores.Ui).Keyed<IStore>(Stores.LayoutUi).Keyed<IStore>(Stores.Configuration).Keyed<IStore>(Stores.Settings).Keyed<IStore>(Stores.Trend).SingleInstance().As<IStore>();

            // Unlike the channel-backed stores, this one wraps the in-memory service instance in a
            // SimpleFactory, so it calls the repository directly rather than through the WCF
            // channel. Its record list is chained with Append: audit types, then template, plot
            // and crash-file types.
            builder.Register(c =>
                new Store(new SimpleFactory<Core.Repository.IRepositoryService>(c.ResolveNamed<Core.Repository.IRepositoryService>("Memory"), (IClientEvents)c.Resolve<IRepositoryServiceEvents>()), c.Resolve<IRepositoryServiceEvents>(), Stores.Audit,
                    applicationDataPath,
                    SupportedAuditRecordTypes.Append(Metadata.SupportedTemplateRecordTypes).Append(SupportedPlotRecords).Append(CrashModule.SupportedCrashFileTypes))
                { UseWorkQueueTransactions = true, MigrateConfig = true, GetDiagnosticInfo = true }).
                Keyed<IStore>(Stores.Audit).SingleInstance().As<IStore>();

			// Holds only the reference data record and its view, under three keys.
			builder.Register(c =>
				new Store(c.ResolveNamed<ChannelWrapper<IRepositoryService>>("Memory"), c.Resolve<IRepositoryServiceEvents>(), Stores.ReferenceData,
				applicationDataPath,
				new List<Record> { new ReferenceData(), new ReferenceDataRecordView() })
				{ UseWorkQueueTransactions = true, MigrateConfig = true, GetDiagnosticInfo = true }).
				Keyed<IStore>(Stores.ReferenceData).Keyed<IStore>(Stores.Transient).Keyed<IStore>(Stores.Measurement).SingleInstance().As<IStore>();

			// The only store here using the RepositoryChannelWrapper, so RegisterRepositoryWrapper
			// must also run on this builder or resolving Templates fails. It uses the machine-wide
			// folder, an empty file name, a true flag and a single-template strategy, with
			// work-queue transactions and diagnostics off.
			builder.Register(c =>
				new Store(c.ResolveNamed<ChannelWrapper<IRepositoryService>>("RepositoryChannelWrapper"), c.Resolve<IRepositoryServiceEvents>(), Stores.Templates,
				RepositoryService.CommonApplicationDataPath,
				Metadata.SupportedTemplateRecordTypes, string.Empty, true, new List<ITemplateStrategy> { new SingleTemplateStrategy() })
				{ UseWorkQueueTransactions = false, GetDiagnosticInfo = false }).
				Keyed<IStore>(Stores.Templates).Keyed<IStore>(Stores.UiCommonCached).SingleInstance().As<IStore>();

			// Leaves UseWorkQueueTransactions, MigrateConfig and GetDiagnosticInfo at the Store
			// defaults, and is given the per-user folder and only the template record types.
			builder.Register(c =>
				new Store(new SimpleFactory<Core.Repository.IRepositoryService>(c.ResolveNamed<Core.Repository.IRepositoryService>("Memory"), (IClientEvents)c.Resolve<IRepositoryServiceEvents>()), c.Resolve<IRepositoryServiceEvents>(), Stores.UiCommonApplicationDataPath,
				applicationDataPath,
				Metadata.SupportedTemplateRecordTypes)).
				Keyed<IStore>(Stores.UiCommonApplicationDataPath).SingleInstance().As<IStore>();

			// Accepts only Location records under four keys; the navigator, tree view model, store
			// management service and asset-classification migrator all take this one instance.
			builder.Register(c =>
				new Store(new SimpleFactory<Core.Repository.IRepositoryService>(c.ResolveNamed<Core.Repository.IRepositoryService>("Memory"), (IClientEvents)c.Resolve<IRepositoryServiceEvents>()), c.Resolve<IRepositoryServiceEvents>(), Stores.AssetClassificationAttribute,
				applicationDataPath,
				SupportedLocationRecords)
				{ UseWorkQueueTransactions = true, MigrateConfig = true, GetDiagnosticInfo = true }).
				Keyed<IStore>(Stores.AssetClassificationAttribute).Keyed<IStore>(Stores.Intermediate).Keyed<IStore>(Stores.Demo).Keyed<IStore>(Stores.File).SingleInstance().As<IStore>();

			// The help keywords and the bookmarks into the help document (HelpKeyword reads the
			// bookmarks from All.AllStores under Help; the help commands and view models take it).
			builder.Register(c =>
				new Store(new SimpleFactory<Core.Repository.IRepositoryService>(c.ResolveNamed<Core.Repository.IRepositoryService>("Memory"), (IClientEvents)c.Resolve<IRepositoryServiceEvents>()), c.Resolve<IRepositoryServiceEvents>(), Stores.Help,
				applicationDataPath,
				new List<Record> { new HelpKeyword(), new HelpBookmark() })
				{ UseWorkQueueTransactions = true, GetDiagnosticInfo = true }).
				Keyed<IStore>(Stores.Help).SingleInstance().As<IStore>();

			// Registered as both the concrete type and the interface, so StartTheApplication
			// resolving ApplicationNavigator gets the same singleton other consumers see. Each
			// navigator gets its own new ShowMessage.
			builder.Register(c => new ApplicationNavigator(c.ResolveKeyed<IStore>(Stores.Location), c.ResolveKeyed<IStore>(Stores.LayoutUi), c.Resolve<IBookmarkManager>(), 
				c.ResolveKeyed<IStore>(Stores.AssetClassificationAttribute), c.Resolve<IProvider>(), c.Resolve<ViewModelConfigurator>(), c.Resolve<IConnector>(), c.Resolve<TimeViewModel>(), new ShowMessage())).
                As<ApplicationNavigator>().
                As<IApplicationNavigator>().
                SingleInstance();

			builder.Register(c => new StoreManagementService(c.ResolveKeyed<IStore>(Stores.AssetClassificationAttribute), c.ResolveKeyed<IStore>(Stores.Location), c.Resolve<IProviderEvents>())).
				As<IClientService>().
				SingleInstance();

			// Hosts the navigator over WCF under the bare user name, without the CMS prefix the
			// repository host uses.
			builder.Register(c =>
				new SelfHostingWcfService<IApplicationNavigator, ApplicationNavigator>(false, Environment.UserName)).
                As<IHostedService>().
                SingleInstance();
		}

		/// <summary>
		/// A second channel wrapper, to the endpoint configuration named Repository and polled by
		/// the IPoller named Overall; the Templates store resolves it by the name
		/// RepositoryChannelWrapper. It shares the events object and CMS-prefixed user name with
		/// the Memory wrapper.
		/// </summary>
		private void RegisterRepositoryWrapper(ContainerBuilder builder)
		{
			builder.Register(c =>
				new ChannelWrapper<IRepositoryService>(new DuplexChannelFactory<IRepositoryService>(new InstanceContext(c.Resolve<IRepositoryServiceEvents>()), "Repository"),
					(IClientEvents)c.Resolve<IRepositoryServiceEvents>(), c.ResolveNamed<IPoller>("Overall"), "CMS" + Environment.UserName)).
                Named<ChannelWrapper<IRepositoryService>>("RepositoryChannelWrapper").
                As<IChannelWrapper>().
                SingleInstance();
		}

        /// <summary>
        /// Open application, recognize quick view or args
        /// </summary>
        protected override void BeforeRun(IContainer container)
		{
            // Decides between a full start and handing the arguments to the instance already
            // running.
            if (!IsAlreadyRunning)
            {
                StartTheApplication(container);
            }
            else 
            {
                //already running, no splash, just navigate
                if (Args.Length > 0)
                {
                    // Navigation happens only when the navigator reports loaded and not loading;
                    // otherwise the arguments are ignored, as they are when none were given.
                    var navigatorFactory = container.Resolve<IFactory<IApplicationNavigator>>();
                    if (navigatorFactory.Get().IsLoaded() && !navigatorFactory.Get().IsLoading())
                    {
                        navigatorFactory.Get().NavigateToStartupArgs(Args);
                    }
                }
            }
		}

		private void StartTheApplication(IContainer container)
		{
			// These three are resolved on the calling thread before the splash is shown and before
			// the background task starts, so the task receives ready instances.
			var nav = container.Resolve<ApplicationNavigator>();
			var treeViewModel = container.Resolve<TreeHierarchyViewModel>();

			var app = container.Resolve<DisplayApplication>();
			LoadSplash(IsPublicRelease, ThemeType);

            // Start runs on a background task that is not awaited, so BeforeRun returns while the
            // splash is still up.
            Task.Factory.StartAction(() => nav.Start(app, treeViewModel, Args));
		}

		private FileConnectorType CreateSharedImportType(IComponentContext c)
		{
			// File and Folder suppliers must be registered; RemoteClient is optional, and when
			// absent ResolveOptionalNamed yields null, which stays in the list.
			List<IProviderCommit> supplies = [c.ResolveNamed<IProviderCommit>("File"), c.ResolveNamed<IProviderCommit>("Folder"),
	            c.ResolveOptionalNamed<IProviderCommit>("RemoteClient")];

			// devs can always see raw file supply info
			return new FileConnectorType(supplies) { IsAdministrator = UseDebug };
		}

		private Diagnostics CreateDiagnostics(IComponentContext c)
		{
			// Logs at MemoryUsageLogRate like MemoryUsage below; diagnostic logging is on only
			// when UseDebug is set.
			return new Diagnostics(MemoryUsageLogRate, false) { LogDiagnostics = UseDebug };
		}

		private MemoryUsage CreateMemoryUsage(IComponentContext c)
		{
			return new MemoryUsage(MemoryUsageLogRate);
		}

		private LocationService CreateLocationService(IComponentContext c)
		{
			// Gathers four keyed stores, the provider and its events, and the time service named
			// Plot Time; UseDebug is copied from the module.
			return new LocationService(c.ResolveKeyed<IStore>(Stores.Location), c.ResolveKeyed<IStore>(Stores.AssetClassificationAttribute), c.ResolveKeyed<IStore>(Stores.LayoutUi), c.ResolveKeyed<IStore>(Stores.LayoutUiCommon), c.Resolve<IProvider>(),
                c.Resolve<IProviderEvents>(), c.ResolveNamed<ITimeService>("Plot Time")) { UseDebug = UseDebug };
		}

		private RevisionMigratorCMS CreateRevisionMigrator(IComponentContext c)
		{
			// Migrates the asset-classification store, backing it up to locationBackup.met in the
			// per-user folder; ApplicationDataPath is read when this runs, so RegisterServices
			// must have set it first. The version parts come from softwareVersion, and the last
			// argument is 3000.
			return new RevisionMigratorCMS(c.ResolveKeyed<IStore>(Stores.AssetClassificationAttribute), Path.Combine(RepositoryService.ApplicationDataPath, "locationBackup.met"), string.Empty,
				c.Resolve<IEnumerable<Setpoint.Core.Model.MigrationRules.MigrationRule>>(), softwareVersion.MajorRevision, softwareVersion.MinorRevision, 3000);
		}

		private RevisionMigratorCMS CreateRevisionMigratorPlot(IComponentContext c)
		{
			// The same migration for the Location store, backed up to plotsBackup.met; the two
			// migrators differ only in store and backup file.
			return new RevisionMigratorCMS(c.ResolveKeyed<IStore>(Stores.Location), Path.Combine(RepositoryService.ApplicationDataPath, "plotsBackup.met"), string.Empty,
                c.Resolve<IEnumerable<Setpoint.Core.Model.MigrationRules.MigrationRule>>(), softwareVersion.MajorRevision, softwareVersion.MinorRevision, 3000);
		}

		private ControlPalette CreateControlPalette(IComponentContext c)
		{
			// Uses the LayoutUi and Location stores with the names Palette and LightPalette and
			// the module's theme, and turns on both adding and editing.
			return new ControlPalette(c.ResolveKeyed<IStore>(Stores.LayoutUi), c.ResolveKeyed<IStore>(Stores.Location), "Palette", "LightPalette", ThemeType,
				c.Resolve<AnalysisPlotPageViewModel>(),
				c.Resolve<ZoomTimelinePageViewModel>(),
				c.Resolve<TimeViewModel>(),
				c.Resolve<FullScreenPlotViewModel>())
			{ EnableAdds = true, EnableEditsAndUpdates = true };
		}

		private TreeHierarchyViewModel CreateTreeViewModel(IComponentContext c)
		{
			// Built from the Location, asset-classification and LayoutUi stores plus the view
			// model named AssetAttributes, under the name TreeHierarchy, with UseDebug copied from
			// the module.
			return new TreeHierarchyViewModel(c.ResolveKeyed<IStore>(Stores.Location), c.ResolveKeyed<IStore>(Stores.AssetClassificationAttribute), c.ResolveKeyed<IStore>(Stores.LayoutUi),
					c.ResolveNamed<AssetAttributesViewModel>("AssetAttributes"),
					"TreeHierarchy", c.Resolve<IProvider>(), c.Resolve<IProviderEvents>(), c.Resolve<IBookmarkManager>(), c.Resolve<IBookmarkManagerEvents>()) { UseDebug = UseDebug };
		}
	}
}
