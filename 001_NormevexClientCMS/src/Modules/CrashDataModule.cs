/*
 * Registers, in an Autofac module, the single-instance services that read crash data from files
 * and folders. These are a rack provider that commits through the file and folder open services,
 * an event service and a reference data provider over the CMS store, a collection range service,
 * waveform and static data sources, and the CMS store itself. Each component is built by a lambda
 * that runs on first resolution, so it may depend on registrations made later in Load and it reads
 * the module's tuning properties at that moment. The constructor's media type name picks the named
 * reader, buffer service and writer, and in every retrieval list here that reader comes before the
 * folder reader.
 */
using Autofac;
using Normevex.Client.CMS.Services;
using Normevex.CoreDisplay.Files;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.DataSources;
using Normevex.CoreDisplay.Services;
using System.Collections.Generic;

namespace Normevex.Client.CMS.Modules
{
    /// <summary>
    /// Tuning values are public settable properties, so a host can replace the constructor defaults
    /// any time before the components that read them are first resolved.
    /// </summary>
    public class CrashDataModule : Autofac.Module
    {
        /// <summary>
        /// Five of these limits reach FileStaticDataSource under other names:
        /// SampleCountMaxInTransient becomes SampleCountInTransient, SampleCountMaxNotInTransient
        /// becomes SampleCountNotInTransient, SampleCountMinNotInTransient becomes
        /// SampleCountNotInTransientMinimum and SampleCountMaxTransientSamples becomes
        /// TransientSampleCountMax.
        /// </summary>
        public int TransientRegionCountMax { get; set; }
        public int SampleCountMaxTransientSamples { get; set; }
        public int SampleCountMaxInTransient { get; set; }
        public int SampleCountMaxNotInTransient { get; set; }
        public int SampleCountMinNotInTransient { get; set; }
        /// <summary>
        /// This tolerance and both overlap thresholds go only to FileWaveformDataSource.
        /// </summary>
        public float ContinuousWaveformSampleDeltaPercentTolerance { get; set; }
        public int OverlapThreshold { get; set; }
        public int MaxOverlapThreshold { get; set; }

        /// <summary>
        /// Fixed at construction; it is the registration name used to resolve the media-specific
        /// IBufferedDataRetrieval, IBufferService and IBufferedDataWriter.
        /// </summary>
        private readonly string mediaTypeName;

        /// <summary>
        /// Copied into RackProvider.IsDebug when the provider is first built.
        /// </summary>
        public bool IsAdministrator { get; set; }
        public bool IncludeWaveforms { get; set; }
        /// <summary>
        /// These two query limits feed FileStaticDataSource, with defaults of 6 hours and 10
        /// iterations.
        /// </summary>
        public int MinimumHoursPerQuery { get; set; }
        public int MaximumIterationsPerQuery { get; set; }
        /// <summary>
        /// Both collection range settings are handed to FileCollectionRangeService.
        /// </summary>
        public bool IgnoreCollectionRanges { get; set; }
        public int RackCollectionGapToleranceInMinutes { get; set; }
        /// <summary>
        /// Given only to FolderOpenService.
        /// </summary>
        public int MaxEvents { get; set; }

        public CrashDataModule( string mediaType )
        {
            mediaTypeName = mediaType;

            // With these defaults the rack provider is built with IsDebug false and waveforms are
            // not requested. No value is range-checked here, so zero or negative settings reach
            // the components unchanged.
            IsAdministrator = false;
            IncludeWaveforms = false;

            TransientRegionCountMax = 6;
            SampleCountMaxTransientSamples = 2000;
            SampleCountMaxInTransient = 512;
            SampleCountMaxNotInTransient = 64;
            SampleCountMinNotInTransient = 10;
            ContinuousWaveformSampleDeltaPercentTolerance = 0.95f;
            OverlapThreshold = 100;
            MaxOverlapThreshold = 100;
            MinimumHoursPerQuery = 6;
            MaximumIterationsPerQuery = 10;
            RackCollectionGapToleranceInMinutes = 5;
            MaxEvents = 5000;
        }

        /// <summary>
        /// Registration order does not decide construction order. RackProvider is registered before
        /// the File and Folder commits it needs, which works because each lambda resolves its
        /// dependencies only when it runs.
        /// </summary>
        protected override void Load( ContainerBuilder builder )
        {
            BuildRackProvider( builder );
            BuildFileDataSources( builder, mediaTypeName );
            BuildDataServices( builder, mediaTypeName );

            BuildStore( builder );
        }

        private void BuildStore( ContainerBuilder builder )
        {
            // The CMS store wraps the repository named "Memory" and is given the record types it
            // holds; it is a singleton that can be reached by the Stores.CMS key as well as by
            // IStore. The rack event service keeps the user's events in it, so it is also the
            // SignalR store that the custom event view follows.
            builder.Register( c => new Store(
                new SimpleFactory<IRepositoryService>( c.ResolveNamed<IRepositoryService>( "Memory" ), (IClientEvents)c.Resolve<IRepositoryServiceEvents>() ),
                c.Resolve<IRepositoryServiceEvents>(),
                Stores.CMS,
                RepositoryService.ApplicationDataPath,
                new List<Record>
                {
                    new ReferenceDataRecordView(),
                    new CmsEventRecordView(),
                    new CmsEvent(),
                    new AssetAttribute(),
                    new Category(),
                    new ReferenceData()
                }
            )
            { GetDiagnosticInfo = false } )
                .Keyed<IStore>( Stores.CMS )
                .Keyed<IStore>( Stores.SignalR )
                .SingleInstance()
                .As<IStore>();
        }

        private void BuildDataServices( ContainerBuilder builder, string mediaType )
        {
            // One RackEventService instance answers for all four service types below, because
            // SingleInstance applies to the registration rather than to each exposed interface.
            builder.Register( c =>
            new RackEventService(
                c.ResolveNamed<IProvider>( "Rack" ),
                c.ResolveNamed<IProviderEvents>( "Rack" ),
                new List<IBufferedDataRetrieval>
                    {
                        c.ResolveNamed<IBufferedDataRetrieval>( mediaType ),
                        c.ResolveNamed<IBufferedDataRetrieval>( "Folder Reader" )
                    },
                c.ResolveKeyed<IStore>( Stores.CMS ),
                c.ResolveKeyed<IStore>( Stores.Assets ) ) )
                .As<IEventDataServiceType>()
                .As<IEventDataServiceEventsType>()
                .As<IEventDataAuditServiceType>()
                .As<IClientService>()
                .SingleInstance();

            // It takes the same CMS store and the same Rack provider singleton that
            // RackEventService receives, so both see one shared state.
            builder.Register( c => new RackReferenceDataProvider(
                c.ResolveKeyed<IStore>( Stores.CMS ), c.ResolveNamed<IProvider>( "Rack" ), c.ResolveNamed<IProviderEvents>( "Rack" ) ) )
                .As<Normevex.CoreDisplay.Services.IReferenceDataProviderType>()
                .As<Normevex.CoreDisplay.Services.IReferenceDataProviderTypeEvents>()
                .SingleInstance();

            // It is given the File, Knowledge and CMS stores plus the media-type reader, buffer
            // service and writer. It is exposed as the "File" commit that RackProvider resolves
            // into its list.
            builder.Register( c =>
                new FileOpenService(
                    c.ResolveKeyed<IStore>( Stores.File ),
                    c.ResolveKeyed<IStore>( Stores.Knowledge ),
                    c.ResolveKeyed<IStore>( Stores.CMS ),
                    c.ResolveNamed<IBufferedDataRetrieval>( mediaType ),
                    c.ResolveNamed<IBufferService>( mediaType ),
                    c.ResolveNamed<IBufferedDataWriter>( mediaType ) ) )
                .As<FileOpenService>()
                .Named<IProviderCommit>( "File" )
                .SingleInstance();

            // Unlike the file service, it reads and writes through the folder reader and writer
            // but still takes the media-type buffer service, and it receives MaxEvents (default
            // 5000).
            builder.Register( c =>
                new FolderOpenService(
                    c.ResolveKeyed<IStore>( Stores.File ),
                    c.ResolveKeyed<IStore>( Stores.CMS ),
                    c.ResolveNamed<IBufferedDataRetrieval>( "Folder Reader" ),
                    c.ResolveNamed<IBufferService>( mediaType ),
                    c.ResolveNamed<IBufferedDataWriter>( "Folder Writer" ) )
                {
                    MaxEvents = MaxEvents
                } )
                .As<FolderOpenService>()
                .Named<IProviderCommit>( "Folder" )
                .SingleInstance();
        }

        private void BuildRackProvider( ContainerBuilder builder )
        {
            // The commit list is ordered File, Folder, RemoteClient. ResolveOptionalNamed yields
            // null when no "RemoteClient" registration exists, so the third entry can be null.
            builder.Register( c =>
                new RackProvider(
                    c.ResolveKeyed<IStore>( Stores.File ),
                    c.ResolveKeyed<IStore>( Stores.RackKnowledge ),
                    c.ResolveKeyed<IStore>( Stores.RackData ),
                    new List<IProviderCommit>
                    {
                        c.ResolveNamed<IProviderCommit>( "File" ),
                        c.ResolveNamed<IProviderCommit>( "Folder" ),
                        c.ResolveOptionalNamed<IProviderCommit>( "RemoteClient" )
                    }
                )
                { IsDebug = IsAdministrator } )
                .Named<IProviderEvents>( "Rack" )
                .Named<IProvider>( "Rack" )
                .As<IProviderType>()
                .As<IProviderEventsType>()
                .SingleInstance();

            // The extractor wraps the same Rack provider singleton that every other component here
            // resolves.
            builder.Register( c =>
                new ConfigExtractor( c.ResolveNamed<IProvider>( "Rack" ) ) )
                .Named<IConfigExtractor>( "Rack" )
                .SingleInstance();
        }

        private void BuildFileDataSources( ContainerBuilder builder, string mediaType )
        {
            // The range service listens to the Rack provider's events and to IDataRetrievalEvents,
            // and it is given the media-type reader followed by the folder reader.
            builder.Register( c =>
                new FileCollectionRangeService( c.ResolveNamed<IProvider>( "Rack" ), c.ResolveNamed<IProviderEvents>( "Rack" ), c.Resolve<IDataRetrievalEvents>(), new List<IBufferedDataRetrieval>
                {
                    c.ResolveNamed<IBufferedDataRetrieval>( mediaType ),
                    c.ResolveNamed<IBufferedDataRetrieval>( "Folder Reader" )
                } )
                {
                    // Copied at first resolution. For example, leaving the defaults passes false
                    // and 5 minutes.
                    IgnoreCollectionRanges = IgnoreCollectionRanges,
                    RackCollectionGapToleranceInMinutes = RackCollectionGapToleranceInMinutes
                } )
                .Named<ICollectionRangeService>( "File" )
                .Named<ICollectionRangeServiceEvents>( "File" )
                .As<ICollectionRangeServiceEvents>()
                .As<IClientService>()
                .As<FileCollectionRangeService>()
                .SingleInstance();

            // The waveform source gets the Rack provider, the same two retrievals in the same
            // order, and the event data service.
            builder.Register( c =>
                new FileWaveformDataSource(
                    c.ResolveNamed<IProvider>( "Rack" ),
                    new List<IBufferedDataRetrieval>
                        {
                            c.ResolveNamed<IBufferedDataRetrieval>( mediaType ),
                            c.ResolveNamed<IBufferedDataRetrieval>( "Folder Reader" )
                        },
                    c.Resolve<IEventDataService>(),
                    "File Waveform Data Source" )
                {
                    // With the defaults this passes 0.95f, 100 and 100 unchanged.
                    ContinuousWaveformSampleDeltaPercentTolerance = ContinuousWaveformSampleDeltaPercentTolerance,
                    OverlapThreshold = OverlapThreshold,
                    MaxOverlapThreshold = MaxOverlapThreshold,
                } )
                .Named<Normevex.CoreDisplay.Interfaces.IDataSource>( "FileWaveform" )
                .As<Normevex.CoreDisplay.Interfaces.IDataSource>()
                .As<IClientService>()
                .SingleInstance();

            // The optional collection range lookup finds the "File" registration made above, so
            // the static source shares that singleton with every other consumer of it.
            builder.Register( c =>
                new FileStaticDataSource(
                    c.ResolveNamed<IProvider>( "Rack" ),
                    new List<IBufferedDataRetrieval>
                        {
                            c.ResolveNamed<IBufferedDataRetrieval>( mediaType ),
                            c.ResolveNamed<IBufferedDataRetrieval>( "Folder Reader" )
                        },
                    c.ResolveOptionalNamed<ICollectionRangeService>( "File" ),
                    c.Resolve<IReferenceDataService>(),
                    c.Resolve<ITransientDetection>(),
                    c.Resolve<IEventDataService>(),
                    "File Static Data Source" )
                {
                    // With the defaults this sets 512 in-transient samples, 64 samples outside
                    // transients with a floor of 10, a transient cap of 2000 across at most 6
                    // regions, and queries of at least 6 hours with up to 10 iterations.
                    SampleCountInTransient = SampleCountMaxInTransient,
                    SampleCountNotInTransient = SampleCountMaxNotInTransient,
                    SampleCountNotInTransientMinimum = SampleCountMinNotInTransient,
                    TransientSampleCountMax = SampleCountMaxTransientSamples,
                    TransientRegionCountMax = TransientRegionCountMax,
                    MinimumHoursPerQuery = MinimumHoursPerQuery,
                    MaximumIterationsPerQuery = MaximumIterationsPerQuery,
                } )
                .Named<Normevex.CoreDisplay.Interfaces.IDataSource>( "FileStatic" )
                .As<Normevex.CoreDisplay.Interfaces.IDataSource>()
                .As<IClientService>()
                .SingleInstance();
        }
    }
}
