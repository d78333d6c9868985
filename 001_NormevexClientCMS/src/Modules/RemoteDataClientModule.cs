/*
 * Registers the remote-data client pieces in an Autofac container: a data connector and a
 * file-transfer connector, WCF connection services wrapped in factories, a connector type,
 * waveform and static data sources, a rack event service, a collection-range service and an audit
 * exporter. The public tuning properties get defaults in the constructor and are read inside the
 * registration lambdas. A value changed after construction therefore takes effect as long as the
 * component has not yet been resolved. Every registration is SingleInstance, so each component is
 * built once, on first resolve, and that instance is shared by every service it is exposed as.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Autofac;
using Normevex.Client.CMS.Services;
using Normevex.CoreDisplay.Files;
using Normevex.Client.CMS.ViewModels.Connectors;
using Normevex.Client.CMS.ViewModels.Export;
using Normevex.CoreDisplay.ViewModels.Export;
using Normevex.Client.CMS.Windows;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.DataSources;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;

namespace Normevex.Client.CMS.Modules
{
    /// <summary>
    /// Holds the query and sampling limits that the remote data sources, connectors and
    /// collection-range service are configured with.
    /// </summary>
    public class RemoteDataClientModule : Module
    {
        /// <summary>
        /// Copied into RemoteStaticDataSource.TransientRegionCountMax.
        /// </summary>
        public int TransientRegionCountMax { get; set; }
        /// <summary>
        /// Copied into RemoteStaticDataSource.TransientSampleCountMax.
        /// </summary>
        public int SampleCountMaxTransientSamples { get; set; }
        /// <summary>
        /// Copied into RemoteStaticDataSource.SampleCountInTransient, which uses a different name
        /// for the same value.
        /// </summary>
        public int SampleCountMaxInTransient { get; set; }
        /// <summary>
        /// Copied into RemoteStaticDataSource.SampleCountNotInTransient.
        /// </summary>
        public int SampleCountMaxNotInTransient { get; set; }
        /// <summary>
        /// Copied into RemoteStaticDataSource.SampleCountNotInTransientMinimum.
        /// </summary>
        public int SampleCountMinNotInTransient { get; set; }
        public int MinimumHoursPerQuery { get; set; }
        public int MaximumHoursPerQuery { get; set; }
        public int MaximumIterationsPerQuery { get; set; }
        /// <summary>
        /// Copied into RemoteWaveformDataSource; the default is 0.95.
        /// </summary>
        public float ContinuousWaveformSampleDeltaPercentTolerance { get; set; }
        public int OverlapThreshold { get; set; }
        public int MaxOverlapThreshold { get; set; }
        public int MaxWaveformsToProcessPerIteration { get; set; }
        public int MaxExportDataDays { get; set; }
        public bool DoValidation { get; set; }
        /// <summary>
        /// Shared by RemoteConnector, RemoteFileConnector and RemoteOpenService, so one setting
        /// caps all three.
        /// </summary>
        public int MaxEvents { get; set; }
        /// <summary>
        /// Not set in the constructor, so it keeps the bool default of false unless assigned.
        /// </summary>
        public bool IgnoreCollectionRanges { get; set; }

        /// <summary>
        /// Runs before Load, so property values set by the caller after construction override these
        /// defaults.
        /// </summary>
        public RemoteDataClientModule()
        {
            TransientRegionCountMax = 6;
            SampleCountMaxTransientSamples = 2000;
            SampleCountMaxInTransient = 512;
            SampleCountMaxNotInTransient = 64;
            SampleCountMinNotInTransient = 10;
            MinimumHoursPerQuery = 6;
            // Computed once from the default, 6 * 4 = 24 hours; changing MinimumHoursPerQuery
            // later does not update this value.
            MaximumHoursPerQuery = MinimumHoursPerQuery * 4;
            MaximumIterationsPerQuery = 10;
            ContinuousWaveformSampleDeltaPercentTolerance = 0.95f;
            OverlapThreshold = 100; // ms For cases where processing could take too long.
            MaxOverlapThreshold = 100; // ms For cases where processing could take too long, this specifies the maximum overlap before warning
            MaxWaveformsToProcessPerIteration = 100;
            MaxExportDataDays = 7;
            DoValidation = false;
            MaxEvents = 2500;

            // these wpf parts need to be initialized on main thread.
            UI.RegisterDialog<IRemoteConnectorWindow, RemoteConnectorWindow>();
        }

        /// <summary>
        /// The three helpers only add registrations and resolve nothing yet, so their call order
        /// does not limit which components may depend on which.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            BuildRemoteConnectors(builder);
            BuildRemoteDataSources(builder);
            BuildRemoteExporters(builder);
        }

        /// <summary>
        /// The exporter is exposed both as IDataExport and as a CMSSDAuditExporterViewModel named
        /// "Remote", and both resolve to the same instance.
        /// </summary>
        private void BuildRemoteExporters(ContainerBuilder builder)
        {
            // ResolveOptionalNamed yields null when no "File" audit service is registered, so the
            // exporter can be built without one. The four time services are passed in the fixed
            // order listed here.
            builder.Register(c => new CMSSDAuditExporterViewModel(
                    c.ResolveKeyed<IStore>(Stores.SourceSetpointStore)
                    , c.ResolveKeyed<IStore>(Stores.SettingsManager)
                    , c.ResolveNamed<IProvider>("Rack")
                    , c.ResolveNamed<IProviderEvents>("Rack")
                    , c.ResolveOptionalNamed<IAuditService>("File")
                    , c.Resolve<IEventDataService>()
                    , c.Resolve<ITransientDetection>()
                    , c.Resolve<IRemoteFileTransferConnector>()
                    , c.Resolve<IRemoteConnector>()
                    , new List<ITimeService>()
                    {
                        c.ResolveNamed<ITimeService>("Reference Data Time"),
                        c.ResolveNamed<ITimeService>("Slow Roll Data Time"),
                        c.ResolveNamed<ITimeService>("Gap Reference Data Time"),
                        c.ResolveNamed<ITimeService>("Plot Time")
                    }
                    , c.ResolveNamed<IFileTimeHelper>("FileNameTime")
                    , "FileFolderCMSDataExporter"))
                .As<IDataExport>()
                .Named<CMSSDAuditExporterViewModel>("Remote")
                .SingleInstance();
        }

        /// <summary>
        /// Builds one connection service per connector and wraps each in a factory.
        /// RemoteConnectorType receives both factories and commits through the RemoteOpenService
        /// registered as "RemoteClient" in BuildRemoteDataSources.
        /// </summary>
        private void BuildRemoteConnectors(ContainerBuilder builder)
        {
            // The same connector instance serves IRemoteConnector and the "Remote" IRemoteEvents
            // that the waveform source and the rack event service subscribe to.
            builder.Register(c => new RemoteConnector { MaxEvents = MaxEvents })
                .As<IRemoteConnector>()
                .Named<Core.Interfaces.IRemoteEvents>("Remote")
                .SingleInstance();

            // Mirrors the data connector, but for file transfer, and its events are named
            // "RemoteFile".
            builder.Register(c => new RemoteFileConnector { MaxEvents = MaxEvents })
                .As<IRemoteFileTransferConnector>()
                .Named<Core.Interfaces.IRemoteEvents>("RemoteFile")
                .SingleInstance();

            // The delegate defers reading OperationContext.Current until the service invokes it.
            // It then takes the callback channel of whatever WCF operation is current at that
            // moment, which means it must be called within a WCF operation.
            builder.Register(c => new RemoteConnectionService(c.Resolve<IRemoteConnector>(), () => OperationContext.Current.GetCallbackChannel<IRemoteConnectionServiceEvents>()))
                .Named<IRemoteConnectionService>("Remote Data")
                .SingleInstance();

            builder.Register(c => new RemoteConnectionService(c.Resolve<IRemoteFileTransferConnector>(), () => OperationContext.Current.GetCallbackChannel<IRemoteConnectionServiceEvents>()))
                .Named<IRemoteConnectionService>("Remote File Transfer")
                .SingleInstance();

            // Each factory is bound to the connection service of the same name, so "Remote Data"
            // and "Remote File Transfer" never cross.
            builder.Register(c => new SimpleFactory<IRemoteConnectionService>(c.ResolveNamed<IRemoteConnectionService>("Remote Data")))
                .Named<IFactory<IRemoteConnectionService>>("Remote Data")
                .SingleInstance();

            builder.Register(c => new SimpleFactory<IRemoteConnectionService>(c.ResolveNamed<IRemoteConnectionService>("Remote File Transfer")))
                .Named<IFactory<IRemoteConnectionService>>("Remote File Transfer")
                .SingleInstance();

            // Register a RemoteConnectorType as IConnectorType.
            builder.Register(c => new RemoteConnectorType(
                    c.ResolveKeyed<IStore>(Stores.Connectors),
                    c.ResolveNamed<IProvider>("Rack"),
                    c.ResolveNamed<IProviderEvents>("Rack"),
                    c.ResolveNamed<IFactory<IRemoteConnectionService>>("Remote Data"),
                    c.ResolveNamed<IFactory<IRemoteConnectionService>>("Remote File Transfer"),
                    new List<IProviderCommit> { c.ResolveNamed<IProviderCommit>("RemoteClient") }))
                .As<IConnectorType>()
                .SingleInstance();
        }

        /// <summary>
        /// Both data sources share the "Remote" data time, the "Demo Poller" and the single
        /// IRemoteConnector. Several components here also register as IClientService.
        /// </summary>
        private void BuildRemoteDataSources(ContainerBuilder builder)
        {
            builder.Register(c => new RemoteDataTime())
                .Named<IDataTime>("Remote")
                .SingleInstance();

            // Exposed under its own type and as the "RemoteClient" IProviderCommit that
            // RemoteConnectorType places in its commit list.
            builder.Register(c => new RemoteOpenService(
                    c.Resolve<IRemoteConnector>(),
                    c.ResolveKeyed<IStore>(Stores.RackDataSource),
                    c.ResolveKeyed<IStore>(Stores.MeasDevices),
                    c.ResolveKeyed<IStore>(Stores.ValueEvents)) { MaxEvents = MaxEvents })
                .As<RemoteOpenService>()
                .Named<IProviderCommit>("RemoteClient")
                .SingleInstance();

            builder.Register(c =>
                {
                    // The tolerance and the two overlap thresholds are copied from this module
                    // when the source is first resolved; with the defaults they are 0.95, 100 and
                    // 100 ms.
                    var result = new RemoteWaveformDataSource(c.ResolveNamed<IProvider>("Rack")
                        , c.ResolveNamed<IProviderEvents>("Rack")
                        , c.Resolve<IRemoteConnector>()
                        , c.ResolveNamed<Core.Interfaces.IRemoteEvents>("Remote")
                        , c.ResolveNamed<IPoller>("Demo Poller")
                        , c.ResolveNamed<IDataTime>("Remote")
                        , c.Resolve<IEventDataService>()
                        , "RemoteClientWaveform")
                    {
                        ContinuousWaveformSampleDeltaPercentTolerance = ContinuousWaveformSampleDeltaPercentTolerance,
                        OverlapThreshold = OverlapThreshold,
                        MaxOverlapThreshold = MaxOverlapThreshold
                    };
                    return result;
                })
                .Named<IDataSource>("RemoteClientWaveform")
                .As<IDataSource>()
                .As<IClientService>()
                .SingleInstance();

            builder.Register(c =>
                {
                    // Depends on the "RemoteClient" collection-range service registered later in
                    // this method. Registration order does not matter, because resolution is
                    // deferred.
                    var result = new RemoteStaticDataSource(c.Resolve<IRemoteConnector>()
                        , c.ResolveNamed<IProvider>("Rack")
                        , c.ResolveNamed<IProviderEvents>("Rack")
                        , c.ResolveNamed<ICollectionRangeService>("RemoteClient")
                        , c.Resolve<IReferenceDataService>()
                        , c.Resolve<ITransientDetection>()
                        , c.Resolve<IEventDataService>()
                        , c.ResolveNamed<IPoller>("Demo Poller")
                        , c.ResolveNamed<IDataTime>("Remote")
                        , "RemoteClientStatic")
                        {
                            SampleCountInTransient = SampleCountMaxInTransient,
                            SampleCountNotInTransient = SampleCountMaxNotInTransient,
                            SampleCountNotInTransientMinimum = SampleCountMinNotInTransient,
                            TransientSampleCountMax = SampleCountMaxTransientSamples,
                            TransientRegionCountMax = TransientRegionCountMax,
                            MinimumHoursPerQuery = MinimumHoursPerQuery,
                            MaximumHoursPerQuery = MaximumHoursPerQuery,
                            MaximumIterationsPerQuery = MaximumIterationsPerQuery,
                        };

                    return result;
                })
                .Named<IDataSource>("RemoteClientStatic")
                .As<IDataSource>()
                .As<IDataSourceEvents>()
                .As<IClientService>()
                .SingleInstance();


            // Registered both by name and as the default IBufferedDataRetrieval, so both lookups
            // return this one instance.
            builder.Register(c => new RemoteBufferedDataRetrieval(c.Resolve<IRemoteConnector>()))
                .Named<IBufferedDataRetrieval>("RemoteClient")
                .As<IBufferedDataRetrieval>()
                .SingleInstance();


            // One instance answers all four event-data service interfaces. It reads buffered data
            // through the "RemoteClient" retrieval and listens on the connector's "Remote" events.
            builder.Register(c => new RemoteRackEventService(
                    c.ResolveNamed<IProvider>("Rack"),
                    c.ResolveNamed<IProviderEvents>("Rack"),
                    c.ResolveKeyed<IStore>(Stores.ValueEvents),
                    c.ResolveKeyed<IStore>(Stores.SettingsManager),
                    c.ResolveNamed<IBufferedDataRetrieval>("RemoteClient"),
                    c.Resolve<IRemoteConnector>(),
                    c.ResolveNamed<Core.Interfaces.IRemoteEvents>("Remote")))
                .As<IEventDataServiceType>()
                .As<IEventDataServiceEventsType>()
                .As<IEventDataAuditServiceType>()
                .As<IClientService>()
                .SingleInstance();

            // IgnoreCollectionRanges is copied in on first resolve; with the default, collection
            // ranges are not ignored.
            builder.Register(c => new RemoteCollectionRangeService(
                    c.ResolveNamed<IProvider>("Rack"),
                    c.ResolveNamed<IProviderEvents>("Rack"),
                    c.Resolve<IDataRetrievalEvents>(),
                    c.Resolve<IRemoteConnector>()) { IgnoreCollectionRanges = IgnoreCollectionRanges })
                .Named<ICollectionRangeService>("RemoteClient")
                .As<IClientService>()
                .SingleInstance();
        }
    }
}
