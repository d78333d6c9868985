/*
 * Registers, in an Autofac module, the export pipeline for one media type: a configuration
 * exporter, fourteen data exporters, the export view models that bundle them, and the audit
 * service they share. Load runs four builder methods, but each registration is a lambda that runs
 * only when the container first resolves that service. Every registration is SingleInstance, so an
 * exporter named here is one shared object for all its consumers. The media type string picks the
 * named buffer service and buffered data writer, while the provider, provider events, retrieval
 * and audit service are fixed to the "AF" or "Event" names.
 */
using System.Collections.Generic;
using Autofac;
using Normevex.Core.Client;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.DataExporters;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.ViewModels;
using Normevex.CoreDisplay.ViewModels.Export;

namespace Normevex.CoreDisplay.Modules
{
    public class ExporterModule : Module
    {
        /// <summary>
        /// Read once, during Load, by BuildExporters; changing it after the container is built has
        /// no effect.
        /// </summary>
        public bool IsAdministrator { get; set; }
        public bool CanValidate { get; set; }
        /// <summary>
        /// Read when the CMS audit view model is first resolved, because the registration lambda
        /// captures this module instance.
        /// </summary>
        public int MaxWaveformsToProcessPerIteration { get; set; }
        public int MaxExportDataDays { get; set; }
        /// <summary>
        /// Copied into both export view models when each is first resolved, not when Load runs.
        /// </summary>
        public bool DoValidation { get; set; }

        /// <summary>
        /// Used as the registration name for the buffer service and writer, so every
        /// media-dependent exporter shares the same pair.
        /// </summary>
        private readonly string mediaTypeName;

        /// <summary>
        /// Defaults are: not an administrator, validation off, 100 waveforms per iteration and 7
        /// days of export data. If no IBufferService or IBufferedDataWriter is registered under the
        /// given name, resolving any exporter that needs one throws.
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

        /// <summary>
        /// The call order does not matter for resolution, since lambdas resolve lazily, but every
        /// named service must exist before its first consumer is resolved; for example, "AFConfig"
        /// from BuildConfigExporters is consumed in BuildExporters.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            BuildConfigExporters(builder, mediaTypeName);
            BuildDataExporters(builder, mediaTypeName);
            BuildExporters(builder, mediaTypeName);
            BuildAuditItems(builder);
        }

        private void BuildConfigExporters(ContainerBuilder builder, string mediaType)
        {
            // Receives the "AF" config extractor, the setpoint store, the media buffer service and
            // writer, four time services in a fixed order, and the bookmark view model; the CMS
            // view model consumes it as "AFConfig".
            builder.Register(c => new ConfigExporter(c.ResolveNamed<IConfigExtractor>("AF"),
                c.ResolveKeyed<IStore>(Stores.Setpoint),
                c.ResolveNamed<IBufferService>(mediaType),
                c.ResolveNamed<IBufferedDataWriter>(mediaType),
                new List<ITimeService>
                    {c.ResolveNamed<ITimeService>("Reference Data Time"),
                        c.ResolveNamed<ITimeService>("Slow Roll Data Time"),
                        c.ResolveNamed<ITimeService>("Gap Reference Data Time"),
                        c.ResolveNamed<ITimeService>("Plot Time")},
                c.Resolve<BookmarkViewModel>()))
                .Named<IConfigExporter>("AFConfig")
                .SingleInstance();
        }

        /// <summary>
        /// Audit exporters are registered before the plain data and CSV exporters.
        /// </summary>
        private void BuildDataExporters(ContainerBuilder builder, string mediaType)
        {
            BuildAfAuditDataExporters(builder, mediaType);
            BuildAfDataExporters(builder, mediaType);
            BuildAfToCsvExporters(builder, mediaType);
        }

        /// <summary>
        /// Reads through the "AF" retrieval and writes with the media writer, with no buffer
        /// service; only the administrator CSV view model consumes it.
        /// </summary>
        private static void BuildAfToCsvExporters(ContainerBuilder builder, string mediaType)
        {
            builder.Register(c => new CsvDataExporter(c.ResolveNamed<IAFProvider>("AF"),
            new List<IBufferedDataRetrieval>
            {
                c.ResolveNamed<IBufferedDataRetrieval>("AF")
            },
                c.ResolveNamed<IBufferedDataWriter>(mediaType)))
                .Named<IDataExporter>("AFToCsvData")
                .SingleInstance();
        }

        /// <summary>
        /// These five exporters form the CMS view model's data exporter list.
        /// </summary>
        private static void BuildAfDataExporters(ContainerBuilder builder, string mediaType)
        {
            // Takes the "Event" retrieval instead of "AF", so event data comes through a separate
            // retrieval.
            builder.Register(c => new EventDataExporter(c.ResolveNamed<IAFProvider>("AF"),
            new List<IBufferedDataRetrieval>
            {
                c.ResolveNamed<IBufferedDataRetrieval>("Event")
            },
                c.ResolveNamed<IBufferService>(mediaType),
                c.ResolveNamed<IBufferedDataWriter>(mediaType)))
                .Named<IDataExporter>("AFEventData")
                .SingleInstance();

            // Takes no retrieval list; it gets data through the unnamed reference data and event
            // data services instead.
            builder.Register(c => new ReferenceDataExporter(c.ResolveNamed<IAFProvider>("AF"),
                c.ResolveNamed<IBufferService>(mediaType),
                c.ResolveNamed<IBufferedDataWriter>(mediaType),
                c.Resolve<IReferenceDataService>(),
                c.Resolve<IEventDataService>()))
                .Named<IDataExporter>("AFReferenceData")
                .SingleInstance();

            builder.Register(c => new StaticDataExporter(c.ResolveNamed<IAFProvider>("AF"),
                c.ResolveNamed<IProviderEvents>("AF"),
            new List<IBufferedDataRetrieval>
            {
                c.ResolveNamed<IBufferedDataRetrieval>("AF")
            },
                c.ResolveNamed<IBufferService>(mediaType),
                c.ResolveNamed<IBufferedDataWriter>(mediaType)))
                .Named<IDataExporter>("AFStaticData")
                .SingleInstance();

            builder.Register(c => new StaticDataGroupExporter(c.ResolveNamed<IAFProvider>("AF"),
                c.ResolveNamed<IProviderEvents>("AF"),
            new List<IBufferedDataRetrieval>
            {
                c.ResolveNamed<IBufferedDataRetrieval>("AF")
            },
                c.ResolveNamed<IBufferService>(mediaType),
                c.ResolveNamed<IBufferedDataWriter>(mediaType)))
                .Named<IDataExporter>("AFStaticDataGroup")
                .SingleInstance();

            // Receives two distinct list objects, each holding one retrieval resolved under "AF".
            builder.Register(c => new WaveformDataExporter(c.ResolveNamed<IAFProvider>("AF"),
            new List<IBufferedDataRetrieval>
            {
                c.ResolveNamed<IBufferedDataRetrieval>("AF")
            },
            new List<IBufferedDataRetrieval>
            {
                c.ResolveNamed<IBufferedDataRetrieval>("AF")
            },
                c.ResolveNamed<IBufferService>(mediaType),
                c.ResolveNamed<IBufferedDataWriter>(mediaType)))
                .Named<IDataExporter>("AFWaveformData")
                .SingleInstance();
        }

        /// <summary>
        /// All eight audit exporters use the setpoint store, and together they form the CMS view
        /// model's audit exporter list.
        /// </summary>
        private static void BuildAfAuditDataExporters(ContainerBuilder builder, string mediaType)
        {
            builder.Register(c => new AuditDataExporter(c.ResolveNamed<IAFProvider>("AF"),
                c.ResolveNamed<IProviderEvents>("AF"),
                c.ResolveKeyed<IStore>(Stores.Setpoint),
                c.ResolveNamed<IAuditService>("AF")))
                .Named<IDataExporter>("AFAuditData")
                .SingleInstance();

            // Needs no provider; it reads events only through the "Event" retrieval.
            builder.Register(c => new AuditEventDataExporter(c.ResolveKeyed<IStore>(Stores.Setpoint),
            new List<IBufferedDataRetrieval>
            {
                c.ResolveNamed<IBufferedDataRetrieval>("Event")
            }))
                .Named<IDataExporter>("AFAuditEventData")
                .SingleInstance();
            // The only audit registration given the media writer, so it is the audit exporter that
            // writes buffered output directly.
            builder.Register(c => new AFAuditExporter(c.ResolveNamed<IAFProvider>("AF"),
                c.ResolveKeyed<IStore>(Stores.Setpoint),
                c.ResolveNamed<IBufferedDataWriter>(mediaType)))
                .Named<IDataExporter>("AFAudit")
                .SingleInstance();


            builder.Register(c => new AuditPerformanceDataExporter(c.ResolveNamed<IAFProvider>("AF"),
                c.ResolveNamed<IProviderEvents>("AF"),
                c.ResolveKeyed<IStore>(Stores.Setpoint),
                c.ResolveNamed<IAuditService>("AF")))
                .Named<IDataExporter>("AFAuditPerformanceData")
                .SingleInstance();

            // Like ChannelConfigExporter, it depends only on the provider and the setpoint store.
            builder.Register(c => new AFAuditSummaryExporter(c.ResolveNamed<IAFProvider>("AF"),
                c.ResolveKeyed<IStore>(Stores.Setpoint)))
                .Named<IDataExporter>("AFAuditSummary")
                .SingleInstance();

            // Uses the unnamed transient detection service and the "AF" retrieval rather than the
            // audit service.
            builder.Register(c => new AuditTransientDataExporter(c.ResolveNamed<IAFProvider>("AF"),
                c.ResolveNamed<IProviderEvents>("AF"),
                c.ResolveKeyed<IStore>(Stores.Setpoint),
                c.Resolve<ITransientDetection>(),
            new List<IBufferedDataRetrieval>
            {
                c.ResolveNamed<IBufferedDataRetrieval>("AF")
            }))
                .Named<IDataExporter>("AFAuditTransientData")
                .SingleInstance();

            builder.Register(c => new AuditWaveformDataExporter(c.ResolveNamed<IAFProvider>("AF"),
                c.ResolveNamed<IProviderEvents>("AF"),
                c.ResolveKeyed<IStore>(Stores.Setpoint),
                c.ResolveNamed<IAuditService>("AF")))
                .Named<IDataExporter>("AFAuditWaveformData")
                .SingleInstance();

            builder.Register(c => new ChannelConfigExporter(c.ResolveNamed<IAFProvider>("AF"),
                c.ResolveKeyed<IStore>(Stores.Setpoint)))
                .Named<IDataExporter>("AFChannelConfig")
                .SingleInstance();
        }

        /// <summary>
        /// The CMS audit view model is always registered, while the CSV view model is registered
        /// only for administrators.
        /// </summary>
        private void BuildExporters(ContainerBuilder builder, string mediaType)
        {
            // Receives the setpoint and customer stores, the config exporter, the five data
            // exporters and eight audit exporters in a fixed list order, the shared services, and
            // the label string. As a singleton, it resolves all of them once, on first use.
            builder.Register(c => new CMSAuditExporterViewModel(c.ResolveKeyed<IStore>(Stores.Setpoint),
                c.ResolveNamed<IAFProvider>("AF"),
                c.ResolveNamed<IProviderEvents>("AF"),
                c.ResolveNamed<IBufferService>(mediaType),
                c.ResolveNamed<IBufferedDataWriter>(mediaType),
                c.ResolveKeyed<IStore>(Stores.Customer),
                new List<ITimeService>
                    {c.ResolveNamed<ITimeService>("Reference Data Time"),
                        c.ResolveNamed<ITimeService>("Slow Roll Data Time"),
                        c.ResolveNamed<ITimeService>("Gap Reference Data Time"),
                        c.ResolveNamed<ITimeService>("Plot Time")},
                c.ResolveNamed<IConfigExporter>("AFConfig"),
            new List<IDataExporter>
            {
                c.ResolveNamed<IDataExporter>("AFEventData"),
                c.ResolveNamed<IDataExporter>("AFReferenceData"),
                c.ResolveNamed<IDataExporter>("AFStaticData"),
                c.ResolveNamed<IDataExporter>("AFStaticDataGroup"),
                c.ResolveNamed<IDataExporter>("AFWaveformData")
            },
            new List<IDataExporter>
            {
                c.ResolveNamed<IDataExporter>("AFAuditData"),
                c.ResolveNamed<IDataExporter>("AFAuditEventData"),
                c.ResolveNamed<IDataExporter>("AFAudit"),
                c.ResolveNamed<IDataExporter>("AFAuditPerformanceData"),
                c.ResolveNamed<IDataExporter>("AFAuditSummary"),
                c.ResolveNamed<IDataExporter>("AFAuditTransientData"),
                c.ResolveNamed<IDataExporter>("AFAuditWaveformData"),
                c.ResolveNamed<IDataExporter>("AFChannelConfig")
            },
                c.ResolveNamed<IAuditService>("AF"),
                c.Resolve<IEventDataService>(),
                c.Resolve<ITransientDetection>(),
                c.Resolve<IReferenceDataService>(),
                "AFCMSDataExporter")
            {
                // This initializer runs inside the lambda, so it reads the module properties at
                // resolve time. For example, if MaxExportDataDays is changed from 7 to 14 after
                // Load but before the first resolve, the view model gets 14. After that the
                // singleton keeps its value.
                DoValidation = DoValidation,
                MaxWaveformsToProcessPerIteration = MaxWaveformsToProcessPerIteration,
                MaxExportDataDays = MaxExportDataDays,
            })
                .As<IDataExport>()
                .Named<CMSAuditExporterViewModel>("AF")
                .SingleInstance();
                

            // When false, "AFToCsvData" is still registered, but nothing in this module consumes
            // it, and no IMenuProvider or ViewModel is added here.
            if (IsAdministrator)
            {
                // Exposed as IMenuProvider, IDataExport and ViewModel, so collections of those
                // services include it alongside the CMS view model's IDataExport registration.
                builder.Register(c => new AFCsvExporterViewModel(c.ResolveKeyed<IStore>(Stores.Setpoint),
                    c.ResolveNamed<IAFProvider>("AF"),
                    c.ResolveNamed<IProviderEvents>("AF"),
                    c.ResolveNamed<IBufferService>(mediaType),
                    c.ResolveNamed<IBufferedDataWriter>(mediaType),
                    c.ResolveKeyed<IStore>(Stores.Customer),
                    new List<ITimeService>
                        {c.ResolveNamed<ITimeService>("Reference Data Time"),
                            c.ResolveNamed<ITimeService>("Slow Roll Data Time"),
                            c.ResolveNamed<ITimeService>("Gap Reference Data Time"),
                            c.ResolveNamed<ITimeService>("Plot Time")},
                    c.ResolveNamed<IDataExporter>("AFToCsvData"))
                {
                    // Only DoValidation is copied; the waveform-per-iteration and export-day
                    // limits are not passed to this view model.
                    DoValidation = DoValidation
                })
                     .As<IMenuProvider>()
                     .As<IDataExport>()
                     .As<ViewModel>()
                    .SingleInstance();
            }
        }

        private void BuildAuditItems(ContainerBuilder builder)
        {
            // One PiAuditService instance serves every audit exporter and the CMS view model that
            // resolve IAuditService named "AF".
            builder.Register(c => new PiAuditService(c.ResolveNamed<IAFProvider>("AF"), c.Resolve<IAFPIWrapper>()))
                .Named<IAuditService>("AF")
                .SingleInstance();
        }
    }
}
