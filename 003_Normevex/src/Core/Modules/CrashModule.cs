/*
 * Autofac module that registers buffered file-based data access: a one-minute file name time
 * helper, a historical database reader and a historical database writer. The reader combines that
 * helper with a second time helper looked up by the media type name given to the constructor. A
 * time helper must be registered under that name elsewhere, or resolving the reader fails. The
 * module also publishes a static list of sample record instances and two static settings.
 */
using System.Collections.Generic;
using Autofac;

using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Reports;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter.File;

using TransducerType = Normevex.Core.Domain.TransducerType;
using Database = Normevex.Core.Domain.CMS.Database;
using Plot = Normevex.Core.Domain.CMS.Plot;
using Location = Normevex.Core.Domain.CMS.Location;
using Container = Normevex.Core.Domain.CMS.Container;
using Trace = Normevex.Core.Domain.CMS.Trace;

namespace Normevex.Core.Modules
{
    public class CrashModule : Autofac.Module
    {
        public static int SDMinutesToBuffer = 5;
        public static int ExcDev_MaxTimeInSeconds = 60;

        /// <summary>
        /// Static list with one fresh instance of each record type; being public and mutable, any
        /// change made to it is visible wherever it is read.
        /// </summary>
        public static List<Record> SupportedCrashFileTypes = new List<Record>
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

            new Domain.Template(),
            new Channel(),
            new Transducer(),
            new Measurement(),
            new SetPoint(),
            new MeasurementType(),
            new TransducerType(),
            new ChannelType(),
            new ModuleType(),
            new RelationshipType(),
            new Domain.Module(),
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
            new Normevex.Core.Domain.DataRecords.Waveform(), 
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

        private bool isCollector;
        private string mediaTypeName;

        /// <summary>
        /// Defaults to 1 and is copied onto the reader inside its factory lambda, so changing it
        /// after Load but before the reader is first resolved still applies.
        /// </summary>
        public int NumberOfWeeksToCache { get; set; }

        public CrashModule(bool isCollector, string mediaType)
	    {
	        mediaTypeName = mediaType;
	        this.isCollector = isCollector;
	        NumberOfWeeksToCache = 1;
	    }

        protected override void Load(ContainerBuilder builder)
        {
            BuildCrashStore(builder);
            BuildCrashBufferService(builder, mediaTypeName);
        }

        private void BuildCrashStore(ContainerBuilder builder)
        {
        }

        private void BuildCrashBufferService(ContainerBuilder builder, string mediaType)
        {
            // Named "FileNameTime" so that the reader and the writer both resolve this single
            // shared helper; MinutesPerInterval is 1.
            builder.Register(c => new MediaFileTimeIdAdapter {MinutesPerInterval = 1}).Named<IFileTimeHelper>("FileNameTime").SingleInstance();

            // These log lines run while the container is being built, not when the reader or
            // writer is created.
            Log.AtInfo("Creating CMS Historical Database (AF)");
            // One instance serves three roles: the named "Folder Reader" retrieval,
            // IDataRetrievalEvents and IClientService, so each of those lookups gets the same
            // reader.
            builder.Register(c => new CMSHistoricalDatabaseReader(c.ResolveNamed<IFileTimeHelper>("FileNameTime"), c.ResolveNamed<IFileTimeHelper>(mediaType), new ArchiveReaderCreator(),"Protobuf Folder Reader") {NumberOfWeeksToCache = this.NumberOfWeeksToCache}).
                    Named<IBufferedDataRetrieval>("Folder Reader").As<IDataRetrievalEvents>().As<IClientService>().SingleInstance();

            Log.AtInfo("Creating CMS Database Writer (AF)");
            // The writer shares the FileNameTime helper with the reader but not the media-type
            // helper, and it is also exposed as IClientService.
            builder.Register(c => new CMSHistoricalDatabaseWriter(c.ResolveNamed<IFileTimeHelper>("FileNameTime"), isCms: true, nameId: "ProtoBuf CMS Media Writer")).Named<IBufferedDataWriter>("Folder Writer").As<IClientService>().SingleInstance();
        }
    }
}
