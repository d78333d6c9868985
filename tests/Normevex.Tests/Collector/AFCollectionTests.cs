using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Moq;
using Normevex.Collector.Service.Modules;
using Normevex.Core;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Modules;
using Normevex.Core.Repository;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter.File;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Services;
using Normevex.Tests.Core;
using OSIsoft.AF;
using OSIsoft.AF.PI;
using Setpoint.Core.Model;
using Setpoint.Core.Repository;
using Xunit;
using Module = Normevex.Core.Domain.Module;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Collector
{
    /// <summary>
    /// Collection to PI AF: the "AF" collector creator of the AF collector module (the one the
    /// collection client module hands to the rack collector creator) builds the AF collector of a
    /// rack device whose AF destination is active; the collector configures the rack in the AF
    /// stand-in and writes the rack's buffered records, which read back through the AF provider.
    /// A backfill writes each archive file of a waveform once.
    /// </summary>
    public class AFCollectionTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-afc-" + Guid.NewGuid().ToString("N"));
        private readonly string server = "afc-" + Guid.NewGuid().ToString("N");
        private readonly IContainer container;

        public AFCollectionTests()
        {
            Directory.CreateDirectory(folder);
            StringTable.Table = new StringTable("Setpoint.Core.Strings", typeof(Setpoint.Core.Strings));
            var builder = new ContainerBuilder();
            builder.RegisterModule(new RackCollectionModule(folder, "Collector", true));
            builder.RegisterModule(new CollectorAFModule { AFCulture = "en" });
            // The service's stores (ServiceConfigModule), on an in-memory repository.
            var events = new RepositoryServiceEvents();
            var repository = new SimpleFactory<IRepositoryService>(new MemoryRepositoryService(() => events), events);
            builder.Register(c => new Store(repository, events, Stores.CollectionMetadata, folder, new List<Record> { new AdapterDevice() }))
                .Keyed<IStore>(Stores.CollectionMetadata).Keyed<IStore>(Stores.Present).Keyed<IStore>(Stores.ProcessData).SingleInstance();
            builder.Register(c => new Store(repository, events, Stores.Templates, folder, CollectionClientSetupModule.SupportedConfigFileTypes))
                .Keyed<IStore>(Stores.Templates).Keyed<IStore>(Stores.Normevex).SingleInstance();
            container = builder.Build();
            // The stores the application module starts and publishes.
            All.AllStores = new[] { Stores.CollectionMetadata, Stores.Templates }.ToDictionary(s => s, s => container.ResolveKeyed<IStore>(s));
            All.AllStores.Values.Cast<Store>().ToList().ForEach(store => store.Start());
        }

        public void Dispose()
        {
            All.AllStores = null;
            container.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RackRecordsCollectedToAFReadBackThroughTheAFProvider()
        {
            var rack = Rack();
            var system = rack.Config.OfType<SystemRecord>().Single();
            var measurement = rack.Config.OfType<Measurement>().Single();
            var first = DateTime.UtcNow.AddMinutes(-10);
            foreach (var time in new[] { first, first.AddMinutes(5) })
            {
                rack.AddShot(time, new Data { Id = system.Id, TimeStamp = time, Status = (uint)DataStatus.Valid }, new FastTrendData(measurement.Id, new List<NormevexValue> { new NormevexValue(time, 4.5, (uint)DataStatus.Valid) }));
            }
            // The collector reads the AF library beside its assembly, where the test
            // runner's shadow copy does not put it.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setpoint_EN.xml"), Path.Combine(Path.GetDirectoryName(typeof(AFProvider).Assembly.Location), "Setpoint_EN.xml"), true);
            var creator = container.ResolveNamed<IServiceCollectorCreator>("AF");
            var device = Device(true);

            Assert.Equal(new[] { "AF" }, creator.GetSupportedCollectorIds(device));
            var collector = Assert.Single(creator.Create(device, rack, null, null, null, null));
            Assert.Equal("AF", collector.Id);
            collector.Start();

            // The collector builds the rack in AF, then writes each record of the rack as the
            // rack's heartbeat (0) at the record's time, and each measurement record as its value.
            var provider = new AFProvider(null, null, null, null, null);
            Func<DateTime, object> rackStatus = time => null;
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (rackStatus(first.AddMinutes(6)) == null && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(500);
                var rackElement = new PISystems()[server].Databases["Setpoint"]?.Elements["InstrumentRoot"]?.Elements.FirstOrDefault()?.Elements["RACK5"];
                if (rackElement != null && provider.Connect(new Database { ServerName = server, DatabaseName = "Setpoint", Type = DatabaseType.OSIPI }))
                {
                    rackStatus = time => provider.GetAttributeValue(rackElement.Id(), "RackStatus", time);
                }
            }
            collector.Dispose();

            foreach (var time in new[] { first.AddMinutes(6), first.AddMinutes(1) })
            {
                var heartbeat = rackStatus(time);
                Assert.NotNull(heartbeat);
                Assert.Equal(0.0, Convert.ToDouble(heartbeat));
            }
            Assert.Null(rackStatus(first.AddMinutes(-1)));
            // The measurement's record is written as the measurement's value.
            var measurementElement = Assert.Single(OSIsoft.AF.Asset.AFElement.FindElements(new PISystems()[server].Databases["Setpoint"], null, "Direct", AFSearchField.Name, true, AFSortField.Name, AFSortOrder.Ascending, 10));
            Assert.Equal(4.5, Convert.ToDouble(provider.GetAttributeValue(measurementElement.Id(), "Data", first.AddMinutes(6))));
        }

        [Fact]
        public void AFastTrendRecordThatArrivesAgainAddsNoSamplesTheSecondTime()
        {
            var measurement = Rack().Config.OfType<Measurement>().Single();
            var first = DateTime.UtcNow.AddMinutes(-10);
            var trend = new FastTrendData(measurement.Id, new List<NormevexValue> { new NormevexValue(first, 4.5, (uint)DataStatus.Valid), new NormevexValue(first.AddMinutes(5), 5.5, (uint)DataStatus.Valid) });
            var intake = new AFFastTrendData();
            intake.Initialize(new List<Record> { measurement }, null, null, new Dictionary<Guid, Tuple<long, DateTime>>(), null);
            intake.ProcessData(new List<Record> { trend }, new List<TimeSeriesData>(), new List<TimeSeriesData>(), "test", false);

            var again = new List<TimeSeriesData>();
            intake.ProcessData(new List<Record> { trend }, again, new List<TimeSeriesData>(), "test", false);

            Assert.Empty(again.SelectMany(d => d.Points));
        }

        [Fact]
        public void EachFileOfAWaveformIsWrittenOnceWhenBackFilled()
        {
            var measurement = Rack().Config.OfType<Measurement>().Single();
            var start = DateTime.UtcNow.AddMinutes(-30);
            // Two files of the one id in the range, holding the values 0 and 1.
            var files = new[] { start.AddMinutes(5), start.AddMinutes(10) }.Select((time, i) =>
            {
                var file = CMSDatabaseReaderWriter.CreateCompressedFile(Path.Combine(folder, "site.db"), CrashFileTypes.Waveform,
                    FileInterpretationType.IndexedCompressed, time, string.Empty, 64 * 1024, new MediaFileTimeIdAdapter { MinutesPerInterval = 1 });
                CMSDatabaseReaderWriter.AppendFile(file, new List<Record> { new FastTrendData(measurement.Id, new List<NormevexValue> { new NormevexValue(time, i, (uint)DataStatus.Valid) }) },
                    new Range<DateTime>(time, time.AddMinutes(1)), null);
                return new CMSFileContent { AbsoluteFileName = file, RelativeFileName = Path.GetFileName(file) };
            }).ToList();
            var retrieval = new Mock<IBulkFileDataRetrieval>();
            retrieval.Setup(r => r.GetFiles(CrashFileTypes.Waveform, measurement.Id, It.IsAny<DateTime>(), It.IsAny<DateTime>())).Returns(files);
            var written = new List<NormevexValue>();
            var manager = new Mock<IAFManager>();
            manager.Setup(m => m.GetTagMap(It.IsAny<Guid>())).Returns(new Dictionary<Guid, IDictionary<SetpointTagType, PIPoint>>());
            manager.Setup(m => m.WriteData(It.IsAny<Guid>(), It.IsAny<IList<TimeSeriesData>>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<string>()))
                .Callback<Guid, IList<TimeSeriesData>, bool, bool, string>((rack, data, isCompressed, toBeReplaced, owner) => written.AddRange(data.Where(d => d.RelationshipTypeID == DataReference.HasData).SelectMany(d => d.Points)));

            new WaveformBackFill(manager.Object, retrieval.Object, measurement).BackFill(new Range<DateTime>(start, start.AddMinutes(30)), measurement.Id);

            Assert.Equal(new[] { 0.0, 1.0 }, written.Select(v => v.DataValue));
        }

        /// <summary>
        /// A backfill collector over the given files, whose records become values of the
        /// measurement.
        /// </summary>
        private class WaveformBackFill : AFBackFillCollector
        {
            public WaveformBackFill(IAFManager manager, IBulkFileDataRetrieval files, Measurement measurement)
                : base(Guid.NewGuid(), RackConfigurationState.BackFilling, null, 0, "test", null, null, null, null, null, null, null)
            {
                AFManager = manager;
                Provider = Mock.Of<IProvider>(p => p.GetServerTimeUniversal() == DateTime.UtcNow);
                FileDataRetrieval = files;
                CancellationToken = new CancellationTokenSource();
                UseExceptionDeviation = false;
                ExceptionDeviationService.Initialize(new List<Record>(), false);
                var values = new AFFastTrendData();
                values.Initialize(new List<Record> { measurement }, null, null, new Dictionary<Guid, Tuple<long, DateTime>>(), null);
                DataProcessors.Add(values);
            }

            public void BackFill(Range<DateTime> range, Guid id) => GetSourceDynamicData(range, new List<Guid> { id }, progress => { });
        }

        [Fact]
        public void ARackWithoutAnActiveAFDestinationGetsNoAFCollector()
        {
            var creator = container.ResolveNamed<IServiceCollectorCreator>("AF");
            var device = Device(false);

            Assert.False(creator.IsSupported(device.Id, device));
            Assert.Empty(creator.Create(device, Rack(), null, null, null, null));
        }

        private AdapterDeviceRecordView Device(bool afActive)
        {
            var settings = new Dictionary<string, object>
            {
                { "DeviceName", "RACK5" },
                { "DeviceIPAddress", "127.0.0.1" },
                { "DevicePort", 8010 },
                { "DeviceNeedsConnectionProtocols", true },
                { "CollectionEnabled", true },
                { "AFServerName", server },
                { "AFDatabaseName", "Setpoint" },
                { "AFActive", afActive },
                { "PIServerName", server }
            };
            return FileCollectorTests.Vc8000Device(settings);
        }

        /// <summary>
        /// A rack with a SAM module and one channel with one measurement.
        /// </summary>
        private static TestRack Rack()
        {
            var sam = new Module { Id = Guid.NewGuid(), TypeId = ConfigurationRetrieve.SAM_TYPE_ID, SlotNumber = 1 };
            var channel = new Channel { Id = Guid.NewGuid(), ModuleId = sam.Id, Name = "Channel 1", IsActive = true, AssetPath = "Plant/Machine" };
            return new TestRack(sam, new SystemRecord { Id = Guid.NewGuid(), ModuleId = sam.Id, RackName = "RACK5" }, channel,
                new Measurement { Id = Guid.NewGuid(), ChannelId = channel.Id, Name = "Direct", TypeId = Guid.Parse(Measurement.DirectVelocityTypeGUID), IsActive = true });
        }
    }
}
