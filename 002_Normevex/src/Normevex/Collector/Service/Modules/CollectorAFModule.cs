/*
 * An Autofac module that registers the AF collection components as singletons. It builds two
 * parallel chains, keyed "AF" and "AF OFFLINE", each with its own provider, collection range
 * service, buffered data retrieval and collector creator. Both chains share the
 * InstrumentResolver, the "AF" PI wrapper, the "AFStatic" data source and one SetpointPiAFManager.
 * The registration lambdas read this module's properties when a component is first resolved, so
 * settings changed after Load but before that point still apply. Dependencies such as the stores,
 * the "Collection" helpers and the IFileTimeHelper instances are not registered here and must come
 * from other registrations in the container.
 */
using System.Globalization;
using System.Text;
using Autofac;
using Normevex.Core.Client;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.DataSources;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.ViewModels;
using AFCollectorCreator = Normevex.CoreDisplay.Adapter.AF.AFCollectorCreator;

namespace Normevex.Collector.Service.Modules
{
    public class CollectorAFModule : Module
    {
        public int MaxPiValuesInSingleCall { get; set; }

        public bool RebuildAFHierarchy { get; set; }

        public int CodePage { get; set; }

        public bool UseTordatorPiPointAttributes { get; set; }

        public int MaxTimeToRebuildAfHierarchyMs { get; set; }

        public string AFCulture { get; set; }

        public string InstrumentRootPath { get; set; }

        public bool NoCompressionInTransient { get; set; }

        public int MaxNumberOfMinutesToQuery { get; set; }

        public int CheckBackfillRangesIntervalInMinutes { get; set; }

        public int MaxBackfillIntervals { get; set; }
        public bool IsBackfillSupported { get; set; }

        public bool CanAccessPiUserTable { get; set; }

        public float AFSDKVersion { get; set; }

        public int MaxProcessingSnapshotsInQueue { get; set; }

        public int MaxNumberOfRackSnapshotsToRetrieveAtATime { get; set; }

        public int AdaptiveRecalculationRateInMinutes { get; set; }

        public bool IsAdministrator { get; set; }

        public CollectorAFModule()
        {
            // These are defaults; each can be replaced by setting the property before the
            // container is built.
            MaxPiValuesInSingleCall = 100000;
            RebuildAFHierarchy = true;
            // This is whatever code page Encoding.Default reports on the runtime in use.
            CodePage = Encoding.Default.CodePage;
            UseTordatorPiPointAttributes = false;
            // 300000 ms is five minutes.
            MaxTimeToRebuildAfHierarchyMs = 300000;
            AFCulture = string.Empty;
            NoCompressionInTransient = true;
            InstrumentRootPath = string.Empty;
            MaxBackfillIntervals = 1000;
            MaxNumberOfMinutesToQuery = 30;
            CheckBackfillRangesIntervalInMinutes = 10;
            AFSDKVersion = 2.9f;
            MaxNumberOfRackSnapshotsToRetrieveAtATime = 15;
            AdaptiveRecalculationRateInMinutes = 1;
            MaxProcessingSnapshotsInQueue = 50;
        }

        /// <summary>
        /// Override to add registrations to the container.
        /// </summary>
        /// <remarks>
        /// Note that the ContainerBuilder parameter is unique to this module.
        /// </remarks>
        /// <param name="builder">The builder through which components can be
        /// registered.</param>
        protected override void Load(ContainerBuilder builder)
        {
            // An empty culture falls back to the current culture's two-letter code. For example,
            // en-US gives "en", which later becomes the neutral CultureInfo("en") for
            // SetpointPiAFManager.
            if (string.IsNullOrEmpty(AFCulture))
            {
                AFCulture = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            }

            // A single resolver instance is shared by the manager, both creators and the
            // validator.
            builder.Register(c => new InstrumentResolver())
                   .SingleInstance();
            // The two AFProvider registrations take identical arguments but are separate
            // singletons under different names, so the online and offline chains never share a
            // provider. Both also join the IClientService registrations.
            builder.Register(c => new AFProvider(c.ResolveKeyed<IStore>(Stores.ProcessData), null, c.ResolveKeyed<IStore>(Stores.Normevex), null, null) { AFCultureOverride = AFCulture })
                   .Named<IAFProvider>("AF")
                   .Named<IProviderEvents>("AF")
                   .As<IClientService>()
                   .SingleInstance();
            builder.Register(c => new AFProvider(c.ResolveKeyed<IStore>(Stores.ProcessData), null, c.ResolveKeyed<IStore>(Stores.Normevex), null, null) { AFCultureOverride = AFCulture })
                   .Named<IAFProvider>("AF OFFLINE")
                   .Named<IProviderEvents>("AF OFFLINE")
                   .As<IClientService>()
                   .SingleInstance();
            // The job service is tied to the online "AF" provider and its events only.
            builder.Register(c => new JobService(c.ResolveNamed<IAFProvider>("AF"), c.ResolveNamed<IProviderEvents>("AF"), null))
                   .As<IJobService>()
                   .As<IClientService>()
                   .SingleInstance();

            // new CultureInfo throws if AFCulture is not a valid culture name, and that happens
            // when this component is first resolved, not in Load. The manager is created once and
            // handed to both the online and offline creators.
            builder.Register(c => new SetpointPiAFManager(new CultureInfo(AFCulture), CodePage, c.ResolveKeyed<IStore>(Stores.Normevex), c.ResolveKeyed<IStore>(Stores.CollectionMetadata), c.Resolve<InstrumentResolver>(), c.Resolve<IJobService>(), new DataQueue("AF", MaxProcessingSnapshotsInQueue)) { IsBackFillSupported = IsBackfillSupported })
                .As<SetpointPiAFManager>()
                .SingleInstance();
            // 1000 is the collection rate handed to each collector the creator builds.
            builder.Register(c => new AFCollectorCreator(c.ResolveNamed<IAFProvider>("AF"), c.ResolveKeyed<IStore>(Stores.Normevex), c.Resolve<InstrumentResolver>(), c.ResolveNamed<IExceptionDeviationHelper>("Collection"), c.ResolveNamed<ITransientDetection>("Collection"), 1000, c.ResolveNamed<IBufferedDataRetrieval>("AF"), c.ResolveNamed<IAFPIWrapper>("AF"), c.ResolveNamed<ICollectionRangeService>("AF"), c.ResolveNamed<ICollectionRangeServiceEvents>("AF"), c.Resolve<SetpointPiAFManager>())
                   {
                       NoCompressionInTransient = NoCompressionInTransient,
                       InstrumentRootPath = InstrumentRootPath,
                       MaxBackFillIntervals = MaxBackfillIntervals,
                       MaxNumberOfMinutesToQuery = MaxNumberOfMinutesToQuery,
                       CheckBackFillRangesIntervalInMinutes = CheckBackfillRangesIntervalInMinutes,
                       MaxNumberOfRackSnapshotsToRetrieveAtATime = MaxNumberOfRackSnapshotsToRetrieveAtATime,
                       AdaptiveRecalculationRateInMinutes = AdaptiveRecalculationRateInMinutes,
                       MaxProcessingSnapshotsInQueue = MaxProcessingSnapshotsInQueue,
                       CodePage = CodePage,
                       IsAdministrator = IsAdministrator
                   })
                .Named<ICollectorCreator>("AF")
                .Named<IServiceCollectorCreator>("AF")
                .SingleInstance();
            // The validator gets the PI user-table flag and the AF SDK version (2.9 by default) as
            // they are set when it is resolved.
            builder.Register(c => new AFDestinationValidator(c.ResolveKeyed<IStore>(Stores.Normevex), c.Resolve<InstrumentResolver>())
            {
                CanAccessPiUserTable = CanAccessPiUserTable,
                AFSDKVersion = AFSDKVersion
            })
            .As<IValidate>()
            .SingleInstance();

            // The offline creator takes its retrieval, range service and provider from the "AF
            // OFFLINE" chain but the PI wrapper from "AF". It uses the same rate of 1000 as the
            // online creator and two time helpers named "FileNameTime" and "Default". Unlike the
            // online creator, it is registered only as an ICollectorCreator.
            builder.Register(c => new AFCollectorBackFillOfflineCreator(c.ResolveKeyed<IStore>(Stores.Normevex), c.Resolve<InstrumentResolver>(),
                                   c.Resolve<SetpointPiAFManager>(), c.ResolveNamed<IBufferedDataRetrieval>("AF OFFLINE"), c.ResolveNamed<IAFPIWrapper>("AF"),
                                   c.ResolveNamed<ICollectionRangeService>("AF OFFLINE"), 1000, c.ResolveNamed<IFileTimeHelper>("FileNameTime"), c.ResolveNamed<IFileTimeHelper>("Default"),
                                   c.ResolveNamed<IAFProvider>("AF OFFLINE"), c.ResolveNamed<IExceptionDeviationHelper>("Collection"), c.ResolveNamed<ITransientDetection>("Collection"))
            {
                InstrumentRootPath = InstrumentRootPath,
                MaxBackFillIntervals = MaxBackfillIntervals,
                MaxNumberOfMinutesToQuery = MaxNumberOfMinutesToQuery,
                CheckBackFillRangesIntervalInMinutes = CheckBackfillRangesIntervalInMinutes,
                AdaptiveRecalculationRateInMinutes = AdaptiveRecalculationRateInMinutes,
                IsAdministrator = IsAdministrator
            })
                .Named<ICollectorCreator>("AF OFFLINE")
                .SingleInstance();

            // Only one PI wrapper exists. It polls every 300000 ms (five minutes), and both range
            // services and both chains use it.
            builder.Register(c => new AFPIWrapper(new Poller(300000, "PI Subscription Poller")))
                .Named<IAFPIWrapper>("AF")
                .As<IClientService>()
                .SingleInstance();

            // Each range service builds its own Poller, so the online and offline services refresh
            // on separate five-minute timers even though the pollers share a name.
            builder.Register(c =>
                new AFCollectionRangeService(c.ResolveNamed<IAFProvider>("AF"), null, c.ResolveNamed<IAFPIWrapper>("AF"), new Poller(300000, "Rack Refresh Poller"), null)
                {
                    IgnoreCollectionRanges = false
                })
                .Named<ICollectionRangeService>("AF")
                .Named<ICollectionRangeServiceEvents>("AF")
                .As<IClientService>()
                .SingleInstance();

            // This differs from the online registration only in taking the "AF OFFLINE" provider.
            builder.Register(c =>
                new AFCollectionRangeService(c.ResolveNamed<IAFProvider>("AF OFFLINE"), null, c.ResolveNamed<IAFPIWrapper>("AF"), new Poller(300000, "Rack Refresh Poller"), null)
                {
                    IgnoreCollectionRanges = false
                })
                .Named<ICollectionRangeService>("AF OFFLINE")
                .Named<ICollectionRangeServiceEvents>("AF OFFLINE")
                .As<IClientService>()
                .SingleInstance();

            // Registered under the name "AF" so the static data source below can resolve this
            // exact instance.
            builder.Register(c => new AFBaseDataSource(c.ResolveNamed<IAFProvider>("AF"), c.ResolveNamed<IAFPIWrapper>("AF"), "AFBaseDataSource"))
                .Named<AFBaseDataSource>("AF")
                .As<IClientService>()
                .SingleInstance();

            // There is a single static source, built on the "AF" provider, events and range
            // service, with a poller separate from the wrapper's. Both buffered retrievals use it.
            builder.Register(c => new AFStaticDataSource(c.ResolveNamed<IAFProvider>("AF"), c.ResolveNamed<IProviderEvents>("AF"), c.ResolveNamed<ICollectionRangeService>("AF"), null, null, null,
                new Poller(300000, "PI Subscription Poller"), c.ResolveNamed<AFBaseDataSource>("AF"), "AFStaticDataSource"))
                .Named<IDataSource>("AFStatic")
                .SingleInstance();

            // Online retrieval: the shared static source plus the "AF" range service and provider.
            builder.Register(c => new AFBufferedDataRetrieval(c.ResolveNamed<IDataSource>("AFStatic"), null,
                c.ResolveNamed<ICollectionRangeService>("AF"), c.ResolveNamed<IAFProvider>("AF")))
                .Named<IBufferedDataRetrieval>("AF")
                .SingleInstance();

            // Offline retrieval: the same static source, but the "AF OFFLINE" range service and
            // provider.
            builder.Register(c => new AFBufferedDataRetrieval(c.ResolveNamed<IDataSource>("AFStatic"), null,
                c.ResolveNamed<ICollectionRangeService>("AF OFFLINE"), c.ResolveNamed<IAFProvider>("AF OFFLINE")))
                .Named<IBufferedDataRetrieval>("AF OFFLINE")
                .SingleInstance();
        }
    }
}
