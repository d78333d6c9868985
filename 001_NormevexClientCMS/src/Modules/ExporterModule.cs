/*
 * Registers with Autofac the exporters and audit service that one export view model is built from.
 * The media type given to the constructor picks the named buffer service and buffered data writer
 * each exporter gets. Each registration is a delegate that runs only on first resolution, so the
 * four groups added by Load can refer to each other's names in any order. Every component is a
 * single instance, and the view model registration resolves the exporters by name, passes them on
 * as two lists and copies three tuning properties from the module.
 */
using Autofac;
using Normevex.Client.CMS.DataExporters;
using Normevex.Client.CMS.Services;
using Normevex.Client.CMS.ViewModels.Export;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using System.Collections.Generic;

namespace Normevex.Client.CMS.Modules
{
    public class ExporterModule : Module
    {
        /// <summary>
        /// Name used to look up the IBufferService and IBufferedDataWriter registrations; every
        /// delegate that needs them captures this one value, so all exporters from one module share
        /// one media type.
        /// </summary>
        private readonly string mediaTypeName;
        public bool IsAdministrator { get; set; }
        public bool CanValidate { get; set; }
        /// <summary>
        /// The view model delegate reads these three properties when that singleton is first
        /// resolved, not when Load runs, so a change made before that first resolution reaches the
        /// view model and a later change does not.
        /// </summary>
        public int MaxWaveformsToProcessPerIteration { get; set; }
        public int MaxExportDataDays { get; set; }
        public bool DoValidation { get; set; }

        /// <summary>
        /// Defaults are validation off, 100 waveforms per iteration and 7 days of export data;
        /// callers override them by setting the properties after construction and before the view
        /// model is first resolved.
        /// </summary>
        public ExporterModule(string mediaType)
        {
            mediaTypeName = mediaType;
            IsAdministrator = false;
            CanValidate = false;
            MaxWaveformsToProcessPerIteration = 100;
            MaxExportDataDays = 7;
            DoValidation = false;
        }

        protected override void Load(ContainerBuilder builder)
        {
            // The order of these calls does not matter, because names such as "AFConfig", or the
            // IAuditService named "AF" from BuildAuditItems, are looked up only when a component
            // is first requested after the container is built.
            BuildConfigExporters(builder, mediaTypeName);
            BuildDataExporters(builder, mediaTypeName);
            BuildExporters(builder, mediaTypeName);
            BuildAuditItems(builder);
        }

        private void BuildConfigExporters(ContainerBuilder builder, string mediaType)
        {
            builder.Register(c =>
            {
                // Every dependency is resolved by name or key; if one is not registered in the
                // container, Autofac throws when this exporter is first resolved, not when the
                // container is built.
                var configExtractor = c.ResolveNamed<IConfigExtractor>("AF");
                var store = c.ResolveKeyed<IStore>(Stores.Normevex);
                var bufferService = c.ResolveNamed<IBufferService>(mediaType);
                var bufferedDataWriter = c.ResolveNamed<IBufferedDataWriter>(mediaType);

                // Four time services in a fixed order; BuildExporters builds a list with the same
                // four names in the same order for the view model.
                var timeServices = new List<ITimeService>
                {
                    c.ResolveNamed<ITimeService>("Reference Data Time"),
                    c.ResolveNamed<ITimeService>("Slow Roll Data Time"),
                    c.ResolveNamed<ITimeService>("Gap Reference Data Time"),
                    c.ResolveNamed<ITimeService>("Plot Time")
                };

                return new ConfigExporter(configExtractor, store, bufferService, bufferedDataWriter, timeServices);
            }).Named<IConfigExporter>("AFConfig").SingleInstance();
        }

        /// <summary>
        /// BuildExporters resolves the event, reference, static, waveform and audit exporters by
        /// the names registered here, so renaming a registration means renaming its lookup there
        /// too.
        /// </summary>
        private void BuildDataExporters(ContainerBuilder builder, string mediaType)
        {
            BuildAfAuditDataExporters(builder, mediaType);
            BuildAfDataExporters(builder, mediaType);
            BuildAfToCsvExporters(builder, mediaType);
        }

        private static void BuildAfToCsvExporters(ContainerBuilder builder, string mediaType)
        {
            builder.Register(c =>
            {
                var provider = c.ResolveNamed<IAFProvider>("AF");

                // Unlike the other data exporters, this one takes no IBufferService, only the "AF"
                // retrieval and the media-type writer.
                return new CsvDataExporter(provider,
                    new List<IBufferedDataRetrieval>
                    {
                        c.ResolveNamed<IBufferedDataRetrieval>("AF")
                    }, c.ResolveNamed<IBufferedDataWriter>(mediaType));
            }).Named<IDataExporter>("AFToCsvData").SingleInstance();
        }

        private static void BuildAfDataExporters(ContainerBuilder builder, string mediaType)
        {
            builder.Register(c =>
            {
                var provider = c.ResolveNamed<IAFProvider>("AF");

                // The only export data exporter fed by the "Event" retrieval rather than "AF".
                return new EventDataExporter(provider,
                    new List<IBufferedDataRetrieval>
                    {
                        c.ResolveNamed<IBufferedDataRetrieval>("Event")
                    }, c.ResolveNamed<IBufferService>(mediaType), c.ResolveNamed<IBufferedDataWriter>(mediaType));
            }).Named<IDataExporter>("AFEventData").SingleInstance();

            builder.Register(c =>
            {
                var provider = c.ResolveNamed<IAFProvider>("AF");

                // Takes no retrieval list; instead it gets the reference data and event data
                // services, both resolved without a name.
                return new ReferenceDataExporter(provider, c.ResolveNamed<IBufferService>(mediaType),
                    c.ResolveNamed<IBufferedDataWriter>(mediaType),
                    c.Resolve<IReferenceDataService>(),
                    c.Resolve<IEventDataService>());
            }).Named<IDataExporter>("AFReferenceData").SingleInstance();

            builder.Register(c =>
            {
                var provider = c.ResolveNamed<IAFProvider>("AF");

                return new StaticDataExporter(provider, c.ResolveNamed<IProviderEvents>("AF"),
                    new List<IBufferedDataRetrieval>
                    {
                        c.ResolveNamed<IBufferedDataRetrieval>("AF")
                    }, c.ResolveNamed<IBufferService>(mediaType), c.ResolveNamed<IBufferedDataWriter>(mediaType));
            }).Named<IDataExporter>("AFStaticData").SingleInstance();

            // Built from the same five dependencies in the same order as the static data exporter
            // above; only the exporter type and its registered name differ.
            builder.Register(c =>
            {
                var provider = c.ResolveNamed<IAFProvider>("AF");

                return new StaticDataGroupExporter(provider,
                    c.ResolveNamed<IProviderEvents>("AF"),
                    new List<IBufferedDataRetrieval>
                    {
                        c.ResolveNamed<IBufferedDataRetrieval>("AF")
                    }, c.ResolveNamed<IBufferService>(mediaType), c.ResolveNamed<IBufferedDataWriter>(mediaType));
            }).Named<IDataExporter>("AFStaticDataGroup").SingleInstance();

            builder.Register(c =>
            {
                var provider = c.ResolveNamed<IAFProvider>("AF");

                // Receives two separate lists, each holding the "AF" retrieval; whether both hold
                // one object depends on how that retrieval is registered.
                return new WaveformDataExporter(provider,
                    new List<IBufferedDataRetrieval>
                    {
                        c.ResolveNamed<IBufferedDataRetrieval>("AF")
                    },
                    new List<IBufferedDataRetrieval>
                    {
                        c.ResolveNamed<IBufferedDataRetrieval>("AF")
                    },
                    c.ResolveNamed<IBufferService>(mediaType), c.ResolveNamed<IBufferedDataWriter>(mediaType));
            }).Named<IDataExporter>("AFWaveformData").SingleInstance();
        }

        private static void BuildAfAuditDataExporters(ContainerBuilder builder, string mediaType)
        {
            builder.Register(c =>
            {
                var provider = c.ResolveNamed<IAFProvider>("AF");

                // The IAuditService named "AF" is the PiAuditService single instance from
                // BuildAuditItems, so this exporter and the performance and waveform audit
                // exporters share one service object.
                return new AuditDataExporter(provider, c.ResolveNamed<IProviderEvents>("AF"),
                    c.ResolveKeyed<IStore>(Stores.Normevex), c.ResolveNamed<IAuditService>("AF"));
            }).Named<IDataExporter>("AFAuditData").SingleInstance();

            // Built only from the Normevex store and the "Event" retrieval, without the AF
            // provider.
            builder.Register(c =>
                new AuditEventDataExporter(c.ResolveKeyed<IStore>(Stores.Normevex),
                    new List<IBufferedDataRetrieval>
                    {
                        c.ResolveNamed<IBufferedDataRetrieval>("Event")
                    })).Named<IDataExporter>("AFAuditEventData").SingleInstance();

            builder.Register(c =>
            {
                var provider = c.ResolveNamed<IAFProvider>("AF");

                return new AFAuditExporter(provider, c.ResolveKeyed<IStore>(Stores.Normevex),
                    c.ResolveNamed<IBufferedDataWriter>(mediaType));
            }).Named<IDataExporter>("AFAudit").SingleInstance();

            builder.Register(c =>
            {
                var provider = c.ResolveNamed<IAFProvider>("AF");

                return new AuditPerformanceDataExporter(provider, c.ResolveNamed<IProviderEvents>("AF"),
                    c.ResolveKeyed<IStore>(Stores.Normevex), c.ResolveNamed<IAuditService>("AF"));
            }).Named<IDataExporter>("AFAuditPerformanceData").SingleInstance();

            builder.Register(c =>
            {
                var provider = c.ResolveNamed<IAFProvider>("AF");

                return new AFAuditSummaryExporter(provider, c.ResolveKeyed<IStore>(Stores.Normevex));
            }).Named<IDataExporter>("AFAuditSummary").SingleInstance();

            builder.Register(c =>
            {
                var provider = c.ResolveNamed<IAFProvider>("AF");

                // The only exporter here that takes ITransientDetection, which is resolved without
                // a name.
                return new AuditTransientDataExporter(provider, c.ResolveNamed<IProviderEvents>("AF"),
                    c.ResolveKeyed<IStore>(Stores.Normevex), c.Resolve<ITransientDetection>(),
                    new List<IBufferedDataRetrieval>
                    {
                        c.ResolveNamed<IBufferedDataRetrieval>("AF")
                    });
            }).Named<IDataExporter>("AFAuditTransientData").SingleInstance();

            builder.Register(c =>
            {
                var provider = c.ResolveNamed<IAFProvider>("AF");

                return new AuditWaveformDataExporter(provider, c.ResolveNamed<IProviderEvents>("AF"),
                    c.ResolveKeyed<IStore>(Stores.Normevex), c.ResolveNamed<IAuditService>("AF"));
            }).Named<IDataExporter>("AFAuditWaveformData").SingleInstance();

            builder.Register(c =>
            {
                var provider = c.ResolveNamed<IAFProvider>("AF");

                // Placed last in the audit list the view model receives.
                return new ChannelConfigExporter(provider, c.ResolveKeyed<IStore>(Stores.Normevex));
            }).Named<IDataExporter>("AFChannelConfig").SingleInstance();
        }

        private void BuildExporters(ContainerBuilder builder, string mediaType)
        {
            builder.Register(c =>
            {
                var store = c.ResolveKeyed<IStore>(Stores.Normevex);
                var provider = c.ResolveNamed<IAFProvider>("AF");
                var providerEvents = c.ResolveNamed<IProviderEvents>("AF");
                var csvBufferService = c.ResolveNamed<IBufferService>(mediaType);
                var csvBufferedDataWriter = c.ResolveNamed<IBufferedDataWriter>(mediaType);
                // This is a second store, keyed by Stores.Csv, kept apart from the Normevex store
                // used above.
                var csvParameterStore = c.ResolveKeyed<IStore>(Stores.Csv);

                var timeServices = new List<ITimeService>
                {
                    c.ResolveNamed<ITimeService>("Reference Data Time"),
                    c.ResolveNamed<ITimeService>("Slow Roll Data Time"),
                    c.ResolveNamed<ITimeService>("Gap Reference Data Time"),
                    c.ResolveNamed<ITimeService>("Plot Time")
                };

                // Named lookups return the single instances registered above, so anything else
                // that resolves "AFConfig" or an exporter name shares those objects with this view
                // model.
                var configExporter = c.ResolveNamed<IConfigExporter>("AFConfig");

                // Five export data exporters here and eight audit exporters below, each in a fixed
                // order that reaches the view model as given; the CSV exporter registered earlier
                // is in neither list.
                var exportDataExporters = new List<IDataExporter>
                {
                    c.ResolveNamed<IDataExporter>("AFEventData"),
                    c.ResolveNamed<IDataExporter>("AFReferenceData"),
                    c.ResolveNamed<IDataExporter>("AFStaticData"),
                    c.ResolveNamed<IDataExporter>("AFStaticDataGroup"),
                    c.ResolveNamed<IDataExporter>("AFWaveformData")
                };

                var auditExporters = new List<IDataExporter>
                {
                    c.ResolveNamed<IDataExporter>("AFAuditData"),
                    c.ResolveNamed<IDataExporter>("AFAuditEventData"),
                    c.ResolveNamed<IDataExporter>("AFAudit"),
                    c.ResolveNamed<IDataExporter>("AFAuditPerformanceData"),
                    c.ResolveNamed<IDataExporter>("AFAuditSummary"),
                    c.ResolveNamed<IDataExporter>("AFAuditTransientData"),
                    c.ResolveNamed<IDataExporter>("AFAuditWaveformData"),
                    c.ResolveNamed<IDataExporter>("AFChannelConfig")
                };

                var referenceDataService = c.Resolve<IReferenceDataService>();

                // The object initializer runs after the constructor, so the constructor runs
                // before DoValidation, MaxWaveformsToProcessPerIteration and MaxExportDataDays are
                // copied from the module.
                var cmsAuditExporterViewModel = new CmsAuditExporterViewModel(store, provider, providerEvents,
                    csvBufferService, csvBufferedDataWriter, csvParameterStore, timeServices, 
                    configExporter, exportDataExporters, auditExporters, referenceDataService, "AFCMSDataExporter")
                {
                    DoValidation = DoValidation, 
                    MaxWaveformsToProcessPerIteration = MaxWaveformsToProcessPerIteration,
                    MaxExportDataDays = MaxExportDataDays
                };

                // One registration exposes this object both as IDataExport and as
                // CmsAuditExporterViewModel named "AF"; with SingleInstance, both lookups return
                // this same object.
                return cmsAuditExporterViewModel;
            }).As<IDataExport>().Named<CmsAuditExporterViewModel>("AF").SingleInstance();
        }

        private void BuildAuditItems(ContainerBuilder builder)
        {
            builder.Register(c =>
            {
                var provider = c.ResolveNamed<IAFProvider>("AF");
                // PiAuditService is built from the AF provider and the IAFPIWrapper resolved
                // without a name, and serves as the IAuditService named "AF" for the data,
                // performance and waveform audit exporters.
                var piAfWrapper = c.Resolve<IAFPIWrapper>();

                return new PiAuditService(provider, piAfWrapper);
            }).Named<IAuditService>("AF").SingleInstance();
        }
    }
}
