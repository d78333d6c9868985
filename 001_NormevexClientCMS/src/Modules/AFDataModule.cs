/*
 * Registers the AF data-access stack with an Autofac container: the provider, job and subscription
 * services, data sources, a buffered retrieval layer, reference data, collection ranges,
 * bookmarks, optional events and an optional admin menu. Load runs four builder methods, and each
 * registration is a lambda that runs only when the service is first resolved; every registration
 * here is SingleInstance, so each lambda runs at most once per container. Most consumers reach the
 * provider through the name "AF", so a registration and its lookups must use the same name. The
 * public properties act as settings and must be set before the container is built. UseEvents and
 * the IsAdministrator menu check are read during Load, while the values inside lambdas are read at
 * first resolve.
 */
using System.Collections.Generic;
using Autofac;
using Normevex.Core.Interfaces;
using Normevex.Client.CMS.ViewModels;
using Normevex.CoreDisplay.ViewModels;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.DataSources;
using Normevex.Client.CMS.ViewModels.Connectors;

namespace Normevex.Client.CMS.Modules
{
    /// <summary>
    /// An Autofac module whose public properties are settings, copied into the services it
    /// registers.
    /// </summary>
    public class AFDataModule: Module
    {
        /// <summary>
        /// This value and the sample-count properties below are passed to AFStaticDataSource under
        /// slightly different property names.
        /// </summary>
        public int TransientRegionCountMax { set; get; }
        public int SampleCountMaxTransientSamples { set; get; }
        public int SampleCountMaxInTransient { set; get; }
        public int SampleCountMaxNotInTransient { set; get; }
        public int SampleCountMinNotInTransient { set; get; }
        public int RackStatusStaleValueInMinutes { set; get; }
        public int MaximumEvents { set; get; }
        /// <summary>
        /// Passed unchanged to AFWaveformDataSource, and read when that source is first resolved.
        /// </summary>
        public float ContinuousWaveformSampleDeltaPercentTolerance { set; get; }
        public int OverlapThreshold { set; get; }
        public int MaxOverlapThreshold { set; get; }
        /// <summary>
        /// Stays null unless set, and is handed to AFProvider as AFCultureOverride.
        /// </summary>
        public string AFCulture { set; get; }


        /// <summary>
        /// Controls two things: whether the continuity report menu is registered at all, and the
        /// value of AFProvider.IsDebug.
        /// </summary>
        public bool IsAdministrator { set; get; }

        /// <summary>
        /// Has no default in the constructor, so AFEventService receives 0 unless the caller sets
        /// it.
        /// </summary>
        public int EventServiceCacheCapacity { set; get; }

        public bool IgnoreCollectionRanges { set; get; }

        /// <summary>
        /// Has no default, so AFProvider.AfSdkVersion is 0 unless the caller sets it.
        /// </summary>
        public float AFSDKVersion { set; get; }

        /// <summary>
        /// False by default, which means no event service types are registered unless the caller
        /// turns this on.
        /// </summary>
        public bool UseEvents { set; get; }

        /// <summary>
        /// Sets defaults for the numeric tuning values only. The bool, string and remaining int
        /// properties keep their CLR defaults of false, null and 0.
        /// </summary>
        public AFDataModule()
        {
            TransientRegionCountMax = 6;
            SampleCountMaxTransientSamples = 2000;
            SampleCountMaxInTransient = 512;
            SampleCountMaxNotInTransient = 64;
            SampleCountMinNotInTransient = 10;
            MaximumEvents = 500;
            ContinuousWaveformSampleDeltaPercentTolerance = .95f;
            OverlapThreshold = 100;
            MaxOverlapThreshold = 100;
        }

        /// <summary>
        /// The order of these calls does not limit what can be resolved, because resolution is
        /// lazy. It does decide registration order, which for the many IClientService registrations
        /// controls enumeration order, and the last one registered is the default for a single
        /// IClientService resolve.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            BuildAFProvider(builder);
            BuildAFDataStores(builder);
            BuildAFViewModels(builder);
            BuildAFUtilities(builder);
        }

        private void BuildAFUtilities(ContainerBuilder builder)
        {
            // The check runs during Load, not at resolve time. If IsAdministrator is set after the
            // module is registered, the menu will not appear.
            if (IsAdministrator)
                builder.Register(c => new AFDataContinuityReportMenu(c.ResolveNamed<IAFProvider>("AF"),
                                                                     c.ResolveKeyed<IStore>(Stores.JOB),
                                                                     c.Resolve<IAFPIWrapper>(),
                                                                     c.ResolveNamed<ITimeService>("Plot Time"))).As<IMenuProvider>().SingleInstance();
        }
        private void BuildAFViewModels(ContainerBuilder builder)
        {
            // This resolves IProvider and IProviderEvents without a name, so it does not get the
            // "AF"-named registrations from BuildAFProvider.
            builder.Register(c => new AllJobsViewModel(c.Resolve<IJobService>(),
                                                       c.Resolve<IJobServiceEvents>(),
                                                       c.Resolve<IProvider>(),
                                                       c.Resolve<IProviderEvents>()))
                   .As<AllJobsViewModel>()
                   .As<Normevex.Core.Client.ViewModel>()
                   .SingleInstance();
        }

        private void BuildAFProvider(ContainerBuilder builder)
        {
            // A single JobService object serves all four interfaces, so anything that resolves the
            // service or its events shares the same state.
            builder.Register(c => new JobService(c.ResolveNamed<IAFProvider>("AF"), c.ResolveNamed<IProviderEvents>("AF"), c.Resolve<IAFSubscriptionEvents>()))
                .As<IJobService>().As<IClientService>().As<IJobServiceEvents>().As<IClientEvents>().SingleInstance();

            // Exposed as both the subscription and its events. This single instance is passed to
            // JobService and to AFProvider, so both see the same subscription.
            builder.Register(c => new AFDatabaseSubscriberService(c.ResolveNamed<IPoller>("Demo Poller"), 3))
                .As<IAFSubscription>().As<IAFSubscriptionEvents>().As<IClientService>().SingleInstance();

            // The object initializer runs after the constructor, so the constructor itself sees
            // IsDebug, AFCultureOverride and AfSdkVersion at their defaults. IProvider,
            // IProviderEvents and IAFProvider are registered only under the name "AF", which means
            // a plain Resolve of those interfaces will not return this object.
            builder.Register(c => new AFProvider(c.ResolveKeyed<IStore>(Stores.CONNECTOR),
                                                 c.ResolveKeyed<IStore>(Stores.AUDIT),
                                                 c.ResolveKeyed<IStore>(Stores.LIVE),
                                                 c.Resolve<IAFSubscription>(),
                                                 c.Resolve<IAFSubscriptionEvents>())
                                                             {IsDebug = IsAdministrator,
                                                               AFCultureOverride = AFCulture,
                                                               AfSdkVersion = AFSDKVersion}).Named<IProviderEvents>("AF").Named<IProvider>("AF").Named<IAFProvider>("AF")
                                                                                            .As<IProviderType>().As<IAFProviderType>().As<IProviderEventsType>().SingleInstance();

            // Named only. Callers must use ResolveNamed<IConfigExtractor>("AF").
            builder.Register(c => new ConfigExtractor(c.ResolveNamed<IAFProvider>("AF"))).Named<IConfigExtractor>("AF").SingleInstance();

            // The commit list starts empty and is created only once, because the connector type is
            // a single instance.
            builder.Register(c => new AFDatabaseConnectorType(c.ResolveKeyed<IStore>(Stores.CONNECTOR),
            c.ResolveNamed<IAFProvider>("AF"),
            c.ResolveNamed<IProviderEvents>("AF"),
            new List<IProviderCommit>())).As<IConnectorType>().SingleInstance();

            // Registered under names only, so an unnamed Resolve<IBookmarkManager> will not find
            // it. It uses the same "Plot Time" time service as the admin menu.
            builder.Register(c => new AFBookmarkManager(c.ResolveNamed<IAFProvider>("AF"),
                                                        c.ResolveNamed<ITimeService>("Plot Time")))
                                                        .Named<IBookmarkManager>("AF")
                                                        .Named<IBookmarkManagerEvents>("AF")
                                                        .SingleInstance();

        }

        private void BuildAFDataStores(ContainerBuilder builder)
        {
            // Registered by its concrete type under the name "AF". The waveform and static sources
            // both resolve it this way, so they share one base source.
            builder.Register(c => new AFBaseDataSource(c.ResolveNamed<IAFProvider>("AF"), 
                                                       c.Resolve<IAFPIWrapper>(),
                                                       "AFBaseDataSource")).Named<AFBaseDataSource>("AF")
                                             .As<IClientService>()
                                             .SingleInstance();

            // A block lambda is used so the tuning properties can be assigned on the new source
            // before it is returned.
            builder.Register(c =>
            { 
              AFWaveformDataSource source = new AFWaveformDataSource(c.ResolveNamed<IAFProvider>("AF"),
                                                                     c.ResolveNamed<ICollectionRangeService>("AF"),
                                                                     c.ResolveNamed<AFBaseDataSource>("AF"),
                                                                     c.Resolve<IEventDataService>(),
                                                                     "WaveformDataSource")
              {
                  ContinuousWaveformSampleDeltaPercentTolerance = ContinuousWaveformSampleDeltaPercentTolerance,
                  OverlapThreshold = OverlapThreshold,
                  MaxOverlapThreshold = MaxOverlapThreshold,
              };
              return source;
            })
                    .Named<IDataSource>("AFWaveform")
                    .As<IDataSource>()
                    .As<IClientService>()
                    .SingleInstance();

            // The module's settings are mapped onto differently named properties. With the
            // defaults, the source gets 64 samples outside transients, at least 10, 512 inside a
            // transient, up to 2000 transient samples in total, and at most 6 transient regions.
            builder.Register(c => { 
                                    AFStaticDataSource source = new AFStaticDataSource(c.ResolveNamed<IAFProvider>("AF"),
                                                                                       c.ResolveNamed<IProviderEvents>("AF"),
                                                                                       c.ResolveNamed<ICollectionRangeService>("AF"),
                                                                                       c.Resolve<IReferenceDataService>(),
                                                                                       c.Resolve<ITransientDetection>(),
                                                                                       c.Resolve<IEventDataService>(),
                                                                                       c.ResolveNamed<IPoller>("Demo Poller"),
                                                                                       c.ResolveNamed<AFBaseDataSource>("AF"),
                                                                                       "StaticDataSource")
                                    {
                                        SampleCountNotInTransient = SampleCountMaxNotInTransient,
                                        SampleCountInTransient = SampleCountMaxInTransient,
                                        SampleCountNotInTransientMinimum = SampleCountMinNotInTransient,
                                        TransientSampleCountMax = SampleCountMaxTransientSamples,
                                        TransientRegionCountMax = TransientRegionCountMax
                                    };
                          return source;
                          })
                    .Named<IDataSource>("AFStatic")
                    .As<IDataSource>()
                    .As<IDataSourceEvents>()                    
                    .As<IClientService>()
                    .SingleInstance();

            // Combines the two sources by their names, "AFStatic" and "AFWaveform". Renaming
            // either registration above would break this resolve.
            builder.Register(c => {return new AFBufferedDataRetrieval(c.ResolveNamed<IDataSource>("AFStatic"),
                                                               c.ResolveNamed<IDataSource>("AFWaveform"),
                                                               c.ResolveNamed<ICollectionRangeService>("AF"),
                                                                c.ResolveNamed<IAFProvider>("AF"));})
                    .Named<IBufferedDataRetrieval>("AF")
                    .As<IBufferedDataRetrieval>()
                    .SingleInstance();

            

            // Uses the same "Demo Poller" as the subscriber service and the static data source.
            builder.Register(c => new AFPIWrapper(c.ResolveNamed<IPoller>("Demo Poller"))).As<IAFPIWrapper>()
                .As<IClientService>().SingleInstance();

            // Exposed only as the provider type and its events, and not as IClientService.
            builder.Register(c => new AFReferenceDataProvider(c.ResolveNamed<IAFProvider>("AF"), c.ResolveNamed<IProviderEvents>("AF")))
                .As<IReferenceDataProviderType>().As<IReferenceDataProviderTypeEvents>()
                .SingleInstance();

            // Uses the "Rack Refresh Poller", not the demo poller. IgnoreCollectionRanges is
            // applied after construction, so the constructor sees false.
            builder.Register(c => new AFCollectionRangeService(c.ResolveNamed<IAFProvider>("AF"),
                                                              c.ResolveNamed<IProviderEvents>("AF"),
                                                              c.Resolve<IAFPIWrapper>(),
                                                              c.ResolveNamed<IPoller>("Rack Refresh Poller"),
                                                              c.Resolve<IJobService>()) {IgnoreCollectionRanges = IgnoreCollectionRanges })
                                                              .Named<ICollectionRangeService>("AF")
                                                              .Named<ICollectionRangeServiceEvents>("AF")                                                              
                                                              .As<ICollectionRangeServiceEvents>()
                                                              .As<IClientService>()
                                                              .SingleInstance();

            // UseEvents is evaluated once, when the module loads. When it is false, none of the
            // three event service types are registered by this module.
            if (UseEvents)
            {
                // MaximumEvents (500 by default) is set through the initializer after
                // construction. The cache capacity is a constructor argument instead.
                builder.Register(c => new AFEventService(c.ResolveNamed<IAFProvider>("AF"),
                                                         c.ResolveNamed<IProviderEvents>("AF"),
                                                         c.Resolve<IAFSubscriptionEvents>(),
                                                         c.ResolveKeyed<IStore>(Stores.AUDIT),
                                                         c.Resolve<IAFPIWrapper>(),
                                                         EventServiceCacheCapacity) {MaximumEvents = MaximumEvents })
                                               .As<IEventDataServiceType>()
                                               .As<IEventDataServiceEventsType>()
                                               .As<IEventDataAuditServiceType>()
                                               .SingleInstance();
            }
        }
    }
}
