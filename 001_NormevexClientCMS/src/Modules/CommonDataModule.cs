/*
 * Registers with Autofac the shared services that CMS file export and audit use for one media
 * type. Load calls the builder methods in turn, and each adds factory lambdas that run only when
 * their service is first resolved. Every registration is SingleInstance, so each factory runs at
 * most once per container. The media type string names the buffer service, buffered data writer
 * and exception-deviation helper that many exporters pull in, beside the fixed names "Rack",
 * "Event", "CMSReader", "Folder Reader" and "RemoteClient". Resolving CMSAuditExporterViewModel
 * builds the config exporter, every named file and audit exporter, and the transient detection
 * service.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Normevex.CoreDisplay.DataExporters;
using Normevex.Client.CMS.Services;
using Normevex.Client.CMS.ViewModels.Audit;
using Normevex.CoreDisplay.ViewModels.Audit;
using Normevex.Client.CMS.ViewModels.Export;
using Normevex.CoreDisplay.ViewModels;
using Normevex.CoreDisplay.ViewModels.Export;
using Normevex.Core.Client;
using Normevex.Core.DataTranslator;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using IConfigExporter = Normevex.CoreDisplay.Interfaces.IConfigExporter;
using IDataExporter = Normevex.CoreDisplay.Interfaces.IDataExporter;
using IDataExport = Normevex.CoreDisplay.Interfaces.IDataExport;

namespace Normevex.Client.CMS.Modules;

/**********************************************************************
  * class : CommonDataModule
  * 
  * Common module shared between all media types.
  */
public class CommonDataModule(string mediaType) : Module
{
    /// <summary>
    /// Held for Load, which passes it to the builders as the registration name for the
    /// media-specific buffer service, buffered data writer and exception-deviation helper.
    /// </summary>
    private readonly string mediaTypeName = mediaType;

    #region Transient Detection

    public bool IsAdministrator { get; set; } = false;
    /// <summary>
    /// Copied into TransientWindowInSeconds of the detection service. The factory reads it and the
    /// limits below only when ITransientDetection is first resolved, so changes after that do not
    /// reach the singleton.
    /// </summary>
    public int TransientDetectionWindowSeconds { get; set; } = 30;
    /// <summary>
    /// The slow limit, slow value, medium limit and both percentages go unchanged into the matching
    /// TransientDetectionService properties; no range checks are made here.
    /// </summary>
    public float TransientDetectionSpeedSlowLimit { get; set; } = 7500F;
    public float TransientDetectionSpeedSlow { get; set; } = 5F;
    public float TransientDetectionSpeedMediumLimit { get; set; } = 60000F;
    public float TransientDetectionSpeedMediumPercent { get; set; } = 0.002F;
    public float TransientDetectionSpeedFastPercent { get; set; } = 0.004F;
    #endregion

    #region Caching
    public int DynamicDataCacheSize { get; set; } = 128;
    public int StaticDataCacheSize { get; set; } = 128;
    #endregion

    public int FileIntervalInMinutes { get; set; } = 60;
    /// <summary>
    /// Copied with DoValidation and MaxExportDataDays onto CMSAuditExporterViewModel when that
    /// singleton is first created.
    /// </summary>
    public int MaxWaveformsToProcessPerIteration { get; set; } = 100;
    public int MaxExportDataDays { get; set; } = 7;
    /// <summary>
    /// Copied with MaxIdsToQuery onto StaticDataExporter only; StaticDataGroupExporter gets no such
    /// limits here.
    /// </summary>
    public int MaxHoursToExportAtOneTime { get; set; } = 1;
    public int MaxIdsToQuery { get; set; } = 5;
    public int TransientRegionCountMax { get; set; } = 0;
    public bool DoValidation { get; set; } = false;

    /// <summary>
    /// Loads the AutoFac configuration for the database storage and loading of CMS files.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        // Buffer Definitions
        BuildBufferServices(builder);

        // Transient definitions
        BuildTransientServices(builder);

        // Exporters
        BuildConfigExporters(builder, mediaTypeName);
        BuildDataExporters(builder, mediaTypeName);
        BuildExporters(builder, mediaTypeName);
        // The call order fixes only registration order. Autofac runs the factories at resolve
        // time, so a factory may depend on a service added by a later call, as the exporters view
        // model does with the "File" audit service from BuildAuditItems. Where two registrations
        // share a service and name, the later one is the default.
        BuildAuditItems(builder, mediaTypeName);
    }

    private void BuildTransientServices(ContainerBuilder builder)
    {
        builder.Register(c =>
        {
            // The lambda reads this module's properties at first resolve, not while Load runs.
            TransientDetectionService service = new()
            {
                TransientDetectionSpeedSlowLimit = this.TransientDetectionSpeedSlowLimit,
                TransientDetectionSpeedSlow = this.TransientDetectionSpeedSlow,
                TransientDetectionSpeedMediumLimit = this.TransientDetectionSpeedMediumLimit,
                TransientDetectionSpeedMediumPercent = this.TransientDetectionSpeedMediumPercent,
                TransientDetectionSpeedFastPercent = this.TransientDetectionSpeedFastPercent,
                TransientWindowInSeconds = this.TransientDetectionWindowSeconds
            };
            return service;

        }).As<ITransientDetection>().SingleInstance();

    }

    private void BuildBufferServices(ContainerBuilder builder)
    {
        // The two SchedulerService registrations under IClientService give two distinct
        // singletons. Each OnActivated hook runs once, when its own instance is first created, and
        // stores it in a static slot: the first in Request, the second in Callback. A plain
        // Resolve<IClientService> yields the second registration; the first is created when all
        // IClientService implementations are resolved, for example through
        // IEnumerable<IClientService>.
        builder.Register(c =>
        {
            return new SchedulerService();
        }).As<IClientService>().OnActivated(args =>
        {
            // A static assignment, so the instance is shared process-wide, and activating this
            // registration in a second container replaces it.
            CoreDisplay.Services.TheDataStore.Request = args.Instance;
        }).SingleInstance();

        builder.Register(c =>
        {
            return new SchedulerService();
        }).As<IClientService>().OnActivated(args =>
        {
            CoreDisplay.Services.TheDataStore.Callback = args.Instance;
        }).SingleInstance();
    }

    private void BuildConfigExporters(ContainerBuilder builder, String mediaType)
    {
        // Registered under the name "FileConfig", which CMSAuditExporterViewModel resolves by
        // name.
        builder.Register(c =>
        {
            // The four time services are passed in a fixed order. CMSAuditExporterViewModel builds
            // a list with the same four names in the same order.
            return new ConfigExporter(
                c.ResolveNamed<IConfigExtractor>("Rack"), // IConfigExtractor
                c.ResolveKeyed<IStore>(Stores.SourceSetpointStore), // IStore

                c.ResolveNamed<IBufferService>(mediaType), // IBufferService
                c.ResolveNamed<IBufferedDataWriter>(mediaType), // IBufferedDataWriter

                new List<ITimeService>(){
                    c.ResolveNamed<ITimeService>("Reference Data Time"), // ITimeService
                    c.ResolveNamed<ITimeService>("Slow Roll Data Time"), // ITimeService
                    c.ResolveNamed<ITimeService>("Gap Reference Data Time"), // ITimeService
                    c.ResolveNamed<ITimeService>("Plot Time")
                },
                c.Resolve<BookmarkViewModel>()
            );
        }).Named<IConfigExporter>("FileConfig").SingleInstance();
    }

    /// <summary>
    /// Audit exporters are registered first, then the file data exporters, then the CSV exporter
    /// and its view models.
    /// </summary>
    private void BuildDataExporters(ContainerBuilder builder, String mediaType)
    {
        // CMS Import/Export of data
        BuildFileAuditDataExporters(builder, mediaType);
        BuildFileDataExporters(builder, mediaType);
        BuildFileToCsvExporters(builder, mediaType);
    }

    private void BuildFileDataExporters(ContainerBuilder builder, String mediaType)
    {
        #region Data Exporter Registration

        // Reads only from the "Event" retrieval source, while the static and waveform exporters
        // read from the three file and remote readers.
        builder.Register(c =>
        {
            return new EventDataExporter(
                c.ResolveNamed<IProvider>("Rack"), // IProvider
                new List<IBufferedDataRetrieval>() { // IBufferedDataRetrieval
                    c.ResolveNamed<IBufferedDataRetrieval>("Event")
                },

                c.ResolveNamed<IBufferService>(mediaType), // IBufferService
                c.ResolveNamed<IBufferedDataWriter>(mediaType) // IBufferedDataWriter
                );

        }).Named<IDataExporter>("FileEventData").SingleInstance();



        builder.Register(c =>
        {
            // The reference and event data services are resolved by type, with no name, unlike the
            // Rack provider and the media-type buffer services.
            return new ReferenceDataExporter(
                c.ResolveNamed<IProvider>("Rack"), // IProvider
                c.ResolveNamed<IBufferService>(mediaType), // IBufferService
                c.ResolveNamed<IBufferedDataWriter>(mediaType), // IBufferedDataWriter

                c.Resolve<IReferenceDataService>(), // IReferenceDataService
                c.Resolve<IEventDataService>() // IEventDataService
                );

        }).Named<IDataExporter>("FileReferenceData").SingleInstance();

        // Named "Adaptive" with a 60 second maximum. FileAuditService instead gets the helper
        // named by the media type. If the media type were "Adaptive", both would share a name and
        // the later one, registered in BuildAuditItems with 0, would be returned.
        builder.Register(c =>
        {
            return new ExceptionDeviationHelper()
            {
                ExcDevMaxTimeInSeconds = 60
            };
        }).Named<IExceptionDeviationHelper>("Adaptive").SingleInstance();



        builder.Register(c => {
            // All three readers use ResolveNamed, so creating this exporter throws if
            // "RemoteClient" is not registered. The CSV exporter, AuditExporter, the transient
            // audit exporter and FileAuditService resolve it optionally.
            var e = new StaticDataExporter(
                c.ResolveNamed<IProvider>("Rack"), // IProvider
                c.ResolveNamed<IProviderEvents>("Rack"), // IProviderEvents

                new List<IBufferedDataRetrieval>() { // IBufferedDataRetrieval
                    c.ResolveNamed<IBufferedDataRetrieval>("CMSReader"),
                    c.ResolveNamed<IBufferedDataRetrieval>("Folder Reader"),
                    c.ResolveNamed<IBufferedDataRetrieval>("RemoteClient"),
                },

                c.ResolveNamed<IBufferService>(mediaType), // IBufferService
                c.ResolveNamed<IBufferedDataWriter>(mediaType) // IBufferedDataWriter
            );
            // Assigned after construction from the module's values at first resolve; the defaults
            // are 1 hour and 5 ids.
            e.MaxHoursToExportAtOneTime = MaxHoursToExportAtOneTime;
            e.MaxIdsToQuery = MaxIdsToQuery;

            return e;
        }).Named<IDataExporter>("FileStaticData").SingleInstance();


        builder.Register(c => {
            // Built from the same provider, events, readers and buffers as StaticDataExporter, but
            // the export limits are left at whatever the class sets itself.
            return new StaticDataGroupExporter(
                c.ResolveNamed<IProvider>("Rack"), // IProvider
                c.ResolveNamed<IProviderEvents>("Rack"), // IProviderEvents
                new List<IBufferedDataRetrieval>() { // IBufferedDataRetrieval
                    c.ResolveNamed<IBufferedDataRetrieval>("CMSReader"),
                    c.ResolveNamed<IBufferedDataRetrieval>("Folder Reader"),
                    c.ResolveNamed<IBufferedDataRetrieval>("RemoteClient"),
                },
                c.ResolveNamed<IBufferService>(mediaType), // IBufferService
                c.ResolveNamed<IBufferedDataWriter>(mediaType) // IBufferedDataWriter
            );
        }).Named<IDataExporter>("FileStaticDataGroup").SingleInstance();


        builder.Register(c =>
        {
            // Receives two separate list objects naming the same three readers in the same order.
            return new WaveformDataExporter(
                c.ResolveNamed<IProvider>("Rack"), // IProvider
                new List<IBufferedDataRetrieval>() { // IBufferedDataRetrieval
                    c.ResolveNamed<IBufferedDataRetrieval>("CMSReader"),
                    c.ResolveNamed<IBufferedDataRetrieval>("Folder Reader"),
                    c.ResolveNamed<IBufferedDataRetrieval>("RemoteClient"),
                },

                new List<IBufferedDataRetrieval>() { // IBufferedDataRetrieval
                    c.ResolveNamed<IBufferedDataRetrieval>("CMSReader"),
                    c.ResolveNamed<IBufferedDataRetrieval>("Folder Reader"),
                    c.ResolveNamed<IBufferedDataRetrieval>("RemoteClient"),
                },

                c.ResolveNamed<IBufferService>(mediaType), // IBufferService
                c.ResolveNamed<IBufferedDataWriter>(mediaType) // IBufferedDataWriter
                );


        }).Named<IDataExporter>("FileWaveformData").SingleInstance();
        #endregion
    }

    /// <summary>
    /// Files to CSV exporters
    /// </summary>
    private static void BuildFileToCsvExporters(ContainerBuilder builder, String mediaType)
    {
        // This method is static and cannot read module properties. If "RemoteClient" is not
        // registered, ResolveOptionalNamed returns null, so the list keeps three entries with null
        // in the third slot. No IBufferService is passed here.
        builder.Register(c =>
        {
            return new CsvDataExporter(
                c.ResolveNamed<IProvider>("Rack"), // IProvider
                new List<IBufferedDataRetrieval>() { // IBufferedDataRetrieval
                    c.ResolveNamed<IBufferedDataRetrieval>("CMSReader"),
                    c.ResolveNamed<IBufferedDataRetrieval>("Folder Reader"),
                    c.ResolveOptionalNamed<IBufferedDataRetrieval>("RemoteClient"),
                },

                c.ResolveNamed<IBufferedDataWriter>(mediaType) // IBufferedDataWriter
                );
        }).Named<IDataExporter>("FileToCsvData").SingleInstance();

        // DataFileViewModel and EventAuditor are both added under ViewModel as separate
        // singletons, so a consumer taking all ViewModel registrations sees each.
        builder.Register(c =>
        {
            return new DataFileViewModel();
        }).As<ViewModel>().SingleInstance();

        builder.Register(c =>
        {
            // The event data audit service is resolved by type when the auditor is first created.
            return new EventAuditor(c.Resolve<IEventDataAuditService>());
        }).As<ViewModel>().SingleInstance();
    }



    /// <summary>
    /// Files Audit exporters
    /// </summary>
    private static void BuildFileAuditDataExporters(ContainerBuilder builder, String mediaType)
    {

        builder.Register(c =>
        {
            // This exporter, the performance exporter and the waveform audit exporter each require
            // the IAuditService named "File", which BuildAuditItems registers as FileAuditService.
            // A missing name makes ResolveNamed throw.
            return new AuditDataExporter(
                c.ResolveNamed<IProvider>("Rack"), // IProvider
                c.ResolveNamed<IProviderEvents>("Rack"), // IProviderEvents

                c.ResolveKeyed<IStore>(Stores.SourceSetpointStore), // IStore
                c.ResolveNamed<IAuditService>("File")
                );
        }).Named<IDataExporter>("FileAuditData").SingleInstance();

        builder.Register(c =>
        {
            // Takes only the setpoint store and the "Event" reader; no provider or buffer
            // services.
            return new AuditEventDataExporter(
                c.ResolveKeyed<IStore>(Stores.SourceSetpointStore), // IStore
                new List<IBufferedDataRetrieval>() { // IBufferedDataRetrieval
                    c.ResolveNamed<IBufferedDataRetrieval>("Event")
                });
        }).Named<IDataExporter>("FileAuditEventData").SingleInstance();

        builder.Register(c => {
            // Gets the media-type writer but no buffer service; a missing "RemoteClient" leaves a
            // null third reader.
            return new AuditExporter(
                c.ResolveNamed<IProvider>("Rack"), // IProvider

                c.ResolveKeyed<IStore>(Stores.SourceSetpointStore), // IStore
                c.ResolveNamed<IBufferedDataWriter>(mediaType), // IBufferedDataWriter

                new List<IBufferedDataRetrieval>() { // IBufferedDataRetrieval
                    c.ResolveNamed<IBufferedDataRetrieval>("CMSReader"),
                    c.ResolveNamed<IBufferedDataRetrieval>("Folder Reader"),
                    c.ResolveOptionalNamed<IBufferedDataRetrieval>("RemoteClient"),
                }
            );
        }).Named<IDataExporter>("FileAudit").SingleInstance();

        builder.Register(c =>
        {
            return new AuditPerformanceDataExporter(
                c.ResolveNamed<IProvider>("Rack"), // IProvider
                c.ResolveNamed<IProviderEvents>("Rack"), // IProviderEvents
                c.ResolveKeyed<IStore>(Stores.SourceSetpointStore), // IStore
                c.ResolveNamed<IAuditService>("File")
                );
        }).Named<IDataExporter>("FileAuditPerformanceData").SingleInstance();

        builder.Register(c =>
        {
            // Needs only the Rack provider and the setpoint store, so it has no media-type
            // dependencies.
            return new AuditSummaryExporter(
                c.ResolveNamed<IProvider>("Rack"), // IProvider
                c.ResolveKeyed<IStore>(Stores.SourceSetpointStore) // IStore
            );
        }).Named<IDataExporter>("FileAuditSummary").SingleInstance();

        builder.Register(c =>
        {
            // Receives the ITransientDetection singleton, the same instance that
            // CMSAuditExporterViewModel receives.
            return new AuditTransientDataExporter(
                c.ResolveNamed<IProvider>("Rack"), // IProvider
                c.ResolveNamed<IProviderEvents>("Rack"), // IProviderEvents
                c.ResolveKeyed<IStore>(Stores.SourceSetpointStore), // IStore
                c.Resolve<ITransientDetection>(), // ITransientDetection

                new List<IBufferedDataRetrieval>() { // IBufferedDataRetrieval
                    c.ResolveNamed<IBufferedDataRetrieval>("CMSReader"),
                    c.ResolveNamed<IBufferedDataRetrieval>("Folder Reader"),
                    c.ResolveOptionalNamed<IBufferedDataRetrieval>("RemoteClient"),
                }
                );
        }).Named<IDataExporter>("FileAuditTransientData").SingleInstance();

        builder.Register(c =>
        {
            return new AuditWaveformDataExporter(
                c.ResolveNamed<IProvider>("Rack"), // IProvider
                c.ResolveNamed<IProviderEvents>("Rack"), // IProviderEvents

                c.ResolveKeyed<IStore>(Stores.SourceSetpointStore), // IStore
                c.ResolveNamed<IAuditService>("File")
                );
        }).Named<IDataExporter>("FileAuditWaveformData").SingleInstance();

        builder.Register(c =>
        {
            // Like the summary exporter, built only from the Rack provider and setpoint store.
            return new ChannelConfigExporter(
                c.ResolveNamed<IProvider>("Rack"), // IProvider
                c.ResolveKeyed<IStore>(Stores.SourceSetpointStore) // IStore
            );
        }).Named<IDataExporter>("FileChannelConfig").SingleInstance();
    }

    private void BuildExporters(ContainerBuilder builder, String mediaType)
    {
        // One registration exposes two services: IDataExport and the name "File" as
        // CMSAuditExporterViewModel. Both resolve to the same single instance.
        builder.Register<CMSAuditExporterViewModel>(c =>
        {
            // Arguments are positional. The data list holds five exporters and the audit list
            // eight, each resolved by a name registered above, so first creating this view model
            // creates all of them along with the "FileConfig" exporter. The "File" audit service
            // is resolved optionally here, so a null would be passed if it were absent. Two keyed
            // stores are passed: the setpoint store first, the PMU metadata store later.
            var e = new CMSAuditExporterViewModel(

                c.ResolveKeyed<IStore>(Stores.SourceSetpointStore), // IStore
                c.ResolveNamed<IProvider>("Rack"),  // IProvider
                c.ResolveNamed<IProviderEvents>("Rack"), // IProviderEvents
                c.ResolveNamed<IBufferService>(mediaType), // IBufferService
                c.ResolveNamed<IBufferedDataWriter>(mediaType), // IBufferedDataWriter
                c.ResolveKeyed<IStore>(Stores.PMUMetadataStore), // IStore

                new List<ITimeService>(){
                    c.ResolveNamed<ITimeService>("Reference Data Time"),
                    c.ResolveNamed<ITimeService>("Slow Roll Data Time"),
                    c.ResolveNamed<ITimeService>("Gap Reference Data Time"),
                    c.ResolveNamed<ITimeService>("Plot Time"),
                },

                c.ResolveNamed<IConfigExporter>("FileConfig"), // IConfigExporter
                new List<IDataExporter>() { // IDataExporter
                    c.ResolveNamed<IDataExporter>("FileEventData"),
                    c.ResolveNamed<IDataExporter>("FileReferenceData"),
                    c.ResolveNamed<IDataExporter>("FileStaticData"),
                    c.ResolveNamed<IDataExporter>("FileStaticDataGroup"),
                    c.ResolveNamed<IDataExporter>("FileWaveformData"),
                },
                new List<IDataExporter>() {  // IDataExporter
                    c.ResolveNamed<IDataExporter>("FileAuditData"),
                    c.ResolveNamed<IDataExporter>("FileAuditEventData"),
                    c.ResolveNamed<IDataExporter>("FileAudit"),
                    c.ResolveNamed<IDataExporter>("FileAuditPerformanceData"),
                    c.ResolveNamed<IDataExporter>("FileAuditSummary"),
                    c.ResolveNamed<IDataExporter>("FileAuditTransientData"),
                    c.ResolveNamed<IDataExporter>("FileAuditWaveformData"),
                    c.ResolveNamed<IDataExporter>("FileChannelConfig"),
                },
                c.ResolveOptionalNamed<IAuditService>("File"),
                c.Resolve<IEventDataService>(),
                c.Resolve<ITransientDetection>(),
                c.Resolve<IReferenceDataService>(), // IReferenceDataService
                "FileCMSDataExporter"
            );

            // These three settings are read from the module at first resolve and set after
            // construction, so the constructor does not see them.
            e.DoValidation = DoValidation;
            e.MaxWaveformsToProcessPerIteration = MaxWaveformsToProcessPerIteration;
            e.MaxExportDataDays = MaxExportDataDays;
            return e;
       
        }).As<IDataExport>().Named<CMSAuditExporterViewModel>("File").SingleInstance();
    }

    private void BuildAuditItems(ContainerBuilder builder, string mediaType)
    {
        // Named by the media type with ExcDevMaxTimeInSeconds 0; FileAuditService resolves this
        // helper, not the 60 second "Adaptive" one.
        builder.Register(c =>
        {
            return new ExceptionDeviationHelper()
            {
                ExcDevMaxTimeInSeconds = 0,
            };
        }).Named<IExceptionDeviationHelper>(mediaType).SingleInstance();

        builder.Register(c =>
        {
            // Gets the three readers, with a null third entry when "RemoteClient" is absent, and a
            // single-element time list holding only "Plot Time", unlike the config exporter's
            // four.
            return new FileAuditService(
                c.ResolveNamed<IProvider>("Rack"), // IProvider
                new List<IBufferedDataRetrieval>() { // IBufferedDataRetrieval
                    c.ResolveNamed<IBufferedDataRetrieval>("CMSReader"),
                    c.ResolveNamed<IBufferedDataRetrieval>("Folder Reader"),
                    c.ResolveOptionalNamed<IBufferedDataRetrieval>("RemoteClient"),
                },

                new List<ITimeService>(){
                    c.ResolveNamed<ITimeService>("Plot Time"), // ITimeService
                },

                c.ResolveNamed<IExceptionDeviationHelper>(mediaType)

                );
        }).Named<IAuditService>("File").SingleInstance();
    }
}
