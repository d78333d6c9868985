/*
 * Registers the historical data buffer services as an Autofac module. It adds a file-time helper
 * with one-minute intervals, a folder reader and a folder writer, each as a single instance. The
 * reader resolves that helper plus a second helper registered under the media type name given to
 * the constructor. It takes NumberOfWeeksToCache from the module at resolve time.
 * SupportedCrashFileTypes holds one instance of each listed record type, shared process-wide.
 */
namespace Normevex.Core.Modules
{
    using Autofac;
    using Normevex.Core;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.DataTranslator;
    using Model;
    using Service;
    using Service.Adapter.File;
    using System.Collections.Generic;
    using Normevex.Core.Interfaces;

    public class CrashModule : Autofac.Module
    {
        /// <summary>
        /// The name under which the container must hold an IFileTimeHelper; otherwise resolving the
        /// reader fails.
        /// </summary>
        private readonly string mediaTypeName;

        /// <summary>
        /// Defaults to one week. The reader's lambda reads this property when the reader is first
        /// resolved, so a change made after Load but before that resolution still takes effect.
        /// </summary>
        public int NumberOfWeeksToCache { get; set; }

        public CrashModule(string mediaType)
        {
            this.mediaTypeName = mediaType;
            this.NumberOfWeeksToCache = 1;
        }

        protected override void Load(ContainerBuilder builder)
        {
            this.BuildCrashBufferService(builder, this.mediaTypeName);
        }

        /// <summary>
        /// Static readonly fixes only the list reference; the list and its record instances are
        /// shared by every user of this field.
        /// </summary>
        public static readonly List<Record> SupportedCrashFileTypes = new List<Record>
        {
            new Plot(),
            new Location(),
            new Container(),
            new Trace(),
            new Relationship(),
            new AuditVersionItem(),
            new AuditDataItem(),
            new AuditDataPerformanceItem(),
            new AuditDataSummaryItem(),
            new AuditDataTransientItem(),
            new AuditDynamicChannelConfigItem(),
            new AuditDataWaveformItem(),
            new EventView(),
            new ExportMetadata(),
            new ScaleType(),

            new Database(),
            new SpectrumPreference(),
            new RecipPreference(),
            new GeneralPreference(),
            new FileRevision(),

            new Template(),
            new Channel(),
            new Transducer(),
            new Measurement(),
            new SetPoint(),
            new MeasurementType(),
            new TransducerType(),
            new ChannelType(),
            new ModuleType(),
            new RelationshipType(),
            new Normevex.Core.Domain.Module(),
            new InputBlock(),
            new OperatorBlock(),
            new Relay(),
            new Tag(),
            new TagOrder(),
            new AnalogOutput(),
            new Unit(),
            new UnitSet(),
            new PhaseTrigger(),
            new BandPass(),
            new Speed(),
            new UnitLookup(),
            new ProcessVariable(),
            new PlaceHolder(),
            new NX(),
            new ModbusGroup(),
            new MeasurementGroup(),
            new SystemRecord(),
            new WindowSpan(),
            new RecipThrow(),
            new RecipCylinder(),
            new Position(),
            new TrackingFilter(),

            new Waveform(),

            new ReferenceData(),
            
            new Bearing(),
            new TestRun(),
            new AssetAttribute(),
            new TimeAndModeSetting(),
            new RollingElementBearing(),
            new Category(),
            new HydroAsset(),
            new HydroChannel()
        };

        /// <summary>
        /// AF database buffer writer and reader
        /// </summary>
        private void BuildCrashBufferService(ContainerBuilder builder, string mediaType)
        {
            // Named "FileNameTime" so that the reader and writer below resolve this exact helper,
            // not the media-type one; SingleInstance makes them share one object.
            builder.Register(c =>
            {
                return new MediaFileTimeIdAdapter { MinutesPerInterval = 1 };
            }).Named<IFileTimeHelper>("FileNameTime").SingleInstance();

            Log.AtInfo("Creating CMS Historical Database (AF)");
            // One singleton is exposed under three services, so resolving it by any of them
            // returns the same reader object.
            builder.Register(c =>
            {
                return new CMSHistoricalDatabaseReader(
                    c.ResolveNamed<IFileTimeHelper>("FileNameTime"),
                    c.ResolveNamed<IFileTimeHelper>(mediaType),
                    new ArchiveReaderCreator(),
                    "Protobuf Folder Reader")
                {
                    NumberOfWeeksToCache = this.NumberOfWeeksToCache
                };
            })
                .Named<IBufferedDataRetrieval>("Folder Reader")
                .As<IDataRetrievalEvents>()
                .As<IClientService>()
                .SingleInstance();

            Log.AtInfo("Creating CMS Database Writer (AF)");
            // Also registered as IClientService, so anything resolving all client services
            // receives both this writer and the reader.
            builder.Register(c =>
            {
                return new CMSHistoricalDatabaseWriter(
                    c.ResolveNamed<IFileTimeHelper>("FileNameTime"),
                    true, "ProtoBuf CMS Media Writer");
            })
                .Named<IBufferedDataWriter>("Folder Writer")
                .As<IClientService>()
                .SingleInstance();
        }
    }
}
