using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.DataTranslator;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.CoreDisplay.DataExporters;
using Normevex.CoreDisplay.DataSources;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Exporters: the CSV exporter writes, per measurement under the chosen roots and per slice of
    /// the absolute period, a header line and one line per recorded value, and hands the file to
    /// the writer; the audit performance exporter stores, for each PI server, the diagnostic
    /// counters the file audit service reads.
    /// </summary>
    public class DataExportTests
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        private readonly Mock<IProvider> provider = new Mock<IProvider>();
        private readonly Location root = new Location { Id = Guid.NewGuid(), AssetId = Guid<IAsset>.NewGuid(), Name = "Compressor" };

        internal static ITimeService Time(TimeSources source, DateTime start, DateTime end)
        {
            var time = new TimeAndModeService(source, null, null, null, null, null, source.ToString());
            time.SetTimeAndMode(start, Range<DateTime>.Create(start, end), TimeSeriesMode.Historical);
            return time;
        }

        [Fact]
        public void CsvExportWritesEachMeasurementsRecordedValuesPerSlice()
        {
            var brg = Guid<IAsset>.NewGuid();
            provider.Setup(p => p.GetGuids(It.Ref<Guid<IAsset>>.IsAny, NormevexAFElementType.Measurement)).Returns(new List<Guid<IAsset>> { brg, brg });
            provider.Setup(p => p.GetGuids(It.Ref<Guid<IAsset>>.IsAny, NormevexAFElementType.Waveform)).Returns(new List<Guid<IAsset>>());
            provider.Setup(p => p.GetName(It.Ref<Guid<IAsset>>.IsAny)).Returns("Brg 1 X");
            provider.Setup(p => p.GetPath(It.Ref<Guid<IAsset>>.IsAny, false)).Returns(@"Plant\Compressor\Brg 1 X");
            var source = new Mock<IBufferedDataRetrieval>();
            source.Setup(s => s.IsActive()).Returns(true);
            var asked = new List<Tuple<DateTime, DateTime>>();
            source.Setup(s => s.GetValues(CrashFileTypes.FastTrend, It.IsAny<IList<CacheId>>(), It.IsAny<DateTime>(), It.IsAny<DateTime>(), int.MaxValue, DataRetrievalAlgorithm.Recorded, It.IsAny<CancellationTokenSource>()))
                .Returns((CrashFileTypes t, IList<CacheId> ids, DateTime from, DateTime to, int max, DataRetrievalAlgorithm a, CancellationTokenSource c) =>
                {
                    asked.Add(Tuple.Create(from, to));
                    return new List<TimeSeriesData> { new TimeSeriesData { Id = ids.Single().Id, Points = new List<NormevexValue> { new NormevexValue(from.AddMinutes(1), 2.5, 2u), null } } };
                });
            string csv = null;
            var writer = new Mock<IBufferedDataWriter>();
            writer.Setup(w => w.WriteInformation(It.IsAny<Stream>(), "ExportToCsv.csv")).Callback((Stream s, string n) => csv = new StreamReader(s).ReadToEnd());
            var exporter = new CsvDataExporter(provider.Object, new[] { source.Object, null }, writer.Object) { MaxHoursToExportAtOneTime = 2 };

            // The client hands its exporters the plots' time service ("Plot Time").
            var done = exporter.Export(new List<Location> { root }, ExportType.ToCsv, new List<DateTime>(),
                new List<ITimeService> { Time(TimeSources.Plot, Start, Start.AddHours(3)) }, null, new CancellationTokenSource());

            Assert.True(done);
            Assert.Equal(new[] { Tuple.Create(Start, Start.AddHours(2)), Tuple.Create(Start.AddHours(2), Start.AddHours(3)) }, asked);
            var first = Start.AddMinutes(1).ToLocalTime();
            Assert.Equal(new[]
            {
                $"{brg}, Brg 1 X, Plant\\Compressor\\Brg 1 X", $"{brg}, {first:MM dd HH:mm:ss.000}, 2.5, 2", $"{brg}, NULL",
                $"{brg}, Brg 1 X, Plant\\Compressor\\Brg 1 X", $"{brg}, {first.AddHours(2):MM dd HH:mm:ss.000}, 2.5, 2", $"{brg}, NULL",
            }, csv.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(2, exporter.GetSampleCount(CrashFileTypes.FastTrend, new List<Location> { root }, new List<DateTime>(), ExportType.ToCsv,
                new List<ITimeService> { Time(TimeSources.Absolute, Start, Start.AddHours(3)) }));

            // An opened file's values, read through the retrieval the client's CSV export builds
            // (AFBufferedDataRetrieval over the file's static and waveform sources).
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nvx-csv-" + Guid.NewGuid().ToString("N"))).FullName;
            provider.Setup(p => p.IsActive()).Returns(true);
            var file = FileDataSourceTests.OpenFile(folder, brg.RawGuid);
            var opened = new AFBufferedDataRetrieval(FileDataSourceTests.NewSource(file), new FileWaveformDataSource(provider.Object, new[] { file }, null), null, provider.Object);
            new CsvDataExporter(provider.Object, new[] { opened }, writer.Object).Export(new List<Location> { root }, ExportType.ToCsv, new List<DateTime>(),
                new List<ITimeService> { Time(TimeSources.Plot, FileDataSourceTests.Start.AddMinutes(-1), FileDataSourceTests.Start.AddMinutes(1)) }, null, new CancellationTokenSource());
            Directory.Delete(folder, true);
            Assert.Equal(new[] { "1", "2", "3" }, csv.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(l => l.Split(',')[2].Trim()));
        }

        [Fact]
        public void WaveformRangeExportReportsAFailedBatchWhileTheOtherWorkerSucceeds()
        {
            var good = Guid<IAsset>.NewGuid();
            var bad = Guid<IAsset>.NewGuid();
            provider.Setup(p => p.GetGuids(It.Ref<Guid<IAsset>>.IsAny, NormevexAFElementType.Waveform)).Returns(new List<Guid<IAsset>> { good, bad });
            var timestamps = new Mock<IBufferedDataRetrieval>();
            timestamps.Setup(s => s.IsActive()).Returns(true);
            timestamps.Setup(s => s.GetValues(CrashFileTypes.Static, It.IsAny<IList<CacheId>>(), It.IsAny<DateTime>(), It.IsAny<DateTime>(), int.MaxValue, DataRetrievalAlgorithm.Recorded, It.IsAny<CancellationTokenSource>()))
                .Returns((CrashFileTypes t, IList<CacheId> ids, DateTime from, DateTime to, int max, DataRetrievalAlgorithm a, CancellationTokenSource c) =>
                    new List<TimeSeriesData> { new TimeSeriesData { Id = ids.Single().Id, Points = new List<NormevexValue> { new NormevexValue(Start.AddMinutes(1), 1, 2u) } } });
            // The good waveform's batch is under way when the bad one fails, and finishes after it.
            var goodStarted = new ManualResetEventSlim();
            var badFailed = new ManualResetEventSlim();
            var waveforms = new Mock<IBufferedDataRetrieval>();
            waveforms.Setup(s => s.IsActive()).Returns(true);
            waveforms.Setup(s => s.GetValues(CrashFileTypes.Waveform, It.IsAny<IList<CacheId>>(), It.IsAny<DateTime>(), It.IsAny<DateTime>(), It.IsAny<int>(), DataRetrievalAlgorithm.Recorded, It.IsAny<CancellationTokenSource>()))
                .Returns((CrashFileTypes t, IList<CacheId> ids, DateTime from, DateTime to, int max, DataRetrievalAlgorithm a, CancellationTokenSource c) =>
                {
                    if (max == int.MaxValue && ids.Single().Id == good.RawGuid)
                    {
                        goodStarted.Set();
                        badFailed.Wait(5000);
                    }
                    else if (max == int.MaxValue)
                    {
                        goodStarted.Wait(5000);
                        throw new TimeoutException("batch lost");
                    }

                    return new List<TimeSeriesData>();
                });
            var buffer = new Mock<IBufferService>();
            buffer.Setup(b => b.Flush(bad.RawGuid, It.IsAny<IList<IBufferedDataWriter>>())).Callback(() =>
            {
                if (goodStarted.IsSet)
                    badFailed.Set();
            }).Returns(true);
            var exporter = new WaveformDataExporter(provider.Object, new[] { waveforms.Object }, new[] { timestamps.Object }, buffer.Object, new Mock<IBufferedDataWriter>().Object);

            Assert.False(exporter.Export(new List<Location> { root }, ExportType.WaveformData, new List<DateTime>(),
                new List<ITimeService> { Time(TimeSources.Playback, Start, Start.AddHours(1)) }, null, new CancellationTokenSource()));
        }

        [Fact]
        public void CsvExportOfOtherTypesOrWithoutMeasurementsWritesNothing()
        {
            var writer = new Mock<IBufferedDataWriter>();
            var exporter = new CsvDataExporter(provider.Object, null, writer.Object);
            var times = new List<ITimeService> { Time(TimeSources.Absolute, Start, Start.AddHours(1)) };

            Assert.False(exporter.Export(new List<Location> { root }, ExportType.StaticData, new List<DateTime>(), times, null, new CancellationTokenSource()));
            Assert.False(exporter.Export(new List<Location> { root }, ExportType.ToCsv, new List<DateTime>(), times, null, new CancellationTokenSource()));
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            Assert.True(exporter.Export(new List<Location> { root }, ExportType.ToCsv, new List<DateTime>(), times, null, cancelled));
            writer.Verify(w => w.WriteInformation(It.IsAny<Stream>(), It.IsAny<string>()), Times.Never());
        }

        [Fact]
        public void AuditPerformanceExportStoresTheDiagnosticCountersOfEachServer()
        {
            var server = new Location { Id = Guid.NewGuid(), AssetId = Guid<IAsset>.NewGuid(), Name = "Historian" };
            provider.Setup(p => p.GetElements(It.Ref<Guid<IAsset>>.IsAny, NormevexAFElementType.PIServer)).Returns(new List<Location> { server });
            provider.Setup(p => p.GetAttributeValue(It.Ref<Guid<IAsset>>.IsAny, "PI Server Name", It.IsAny<DateTime>(), null, false, null)).Returns("PISRV01");
            var name = "AuditTest" + Guid.NewGuid().ToString("N");
            Diagnostics.Set(name + ".Set", 12.5f);
            Diagnostics.IncrementResetMapBy(name + ".Reset", 3);
            Diagnostics.AppendMinMaxAverage(name + ".Average", 2);
            Diagnostics.AppendMinMaxAverage(name + ".Average", 6);
            var stored = new List<AuditDataPerformanceItem>();
            var auditStore = new Mock<IStore>();
            auditStore.Setup(s => s.AddMany(It.IsAny<IEnumerable<AuditDataPerformanceItem>>())).Callback((IEnumerable<AuditDataPerformanceItem> items) => stored.AddRange(items));
            var auditService = new FileAuditService(provider.Object, new IBufferedDataRetrieval[0], new ITimeService[0], null);
            var exporter = new AuditPerformanceDataExporter(provider.Object, null, auditStore.Object, auditService);

            Assert.True(exporter.Export(new List<Location> { root }, ExportType.AuditPerformanceData, new List<DateTime>(),
                new List<ITimeService> { Time(TimeSources.RequestedTime, Start, Start.AddHours(1)) }, null, new CancellationTokenSource()));

            var mine = stored.Where(i => i.PerformanceIndicator.StartsWith(name)).Select(i => (i.PerformanceIndicator, i.PerformanceDescription, i.PerformanceValueWhenAudited.Value)).ToList();
            Assert.Equal(new[]
            {
                (name + ".Set", "", 12.5f), (name + ".Reset", "", 3f),
                (name + ".Average", "Minimum", 2f), (name + ".Average", "Maximum", 6f), (name + ".Average", "Average", 4f),
            }, mine.Take(5));
            var count = stored.Count;
            Assert.True(exporter.Export(new List<Location> { root }, ExportType.AuditPerformanceData, new List<DateTime>(), new List<ITimeService>(), null, new CancellationTokenSource()));
            Assert.Equal(count, stored.Count);
        }

        [Fact]
        public void ChannelConfigExportReadsRateThresholdAndUnitFromTheChannelsGroup()
        {
            var group = new Location { Id = Guid.NewGuid(), AssetId = Guid<IAsset>.NewGuid(), Name = "Group 1" };
            provider.Setup(p => p.GetElements(It.Ref<Guid<IAsset>>.IsAny, NormevexAFElementType.BroadbandChannel)).Returns(new List<Location> { new Location { Id = Guid.NewGuid(), AssetId = Guid<IAsset>.NewGuid() } });
            provider.Setup(p => p.GetElements(It.Ref<Guid<IAsset>>.IsAny, NormevexAFElementType.Group)).Returns(new List<Location>());
            provider.Setup(p => p.GetParent(It.Ref<Guid<IAsset>>.IsAny)).Returns(group.AssetId);
            provider.Setup(p => p.GetElement(It.Ref<Guid<IAsset>>.IsAny)).Returns(group);
            provider.Setup(p => p.IsTypeOf(group, NormevexAFElementType.Group)).Returns(true);
            provider.Setup(p => p.GetAttributeValue(It.Ref<Guid<IAsset>>.IsAny, "Minimum Collection Rate", It.IsAny<DateTime>(), null, false, null)).Returns(30f);
            provider.Setup(p => p.GetAttributeValue(It.Ref<Guid<IAsset>>.IsAny, "Change Threshold", It.IsAny<DateTime>(), null, false, null)).Returns(5f);
            provider.Setup(p => p.GetAttributeValue(It.Ref<Guid<IAsset>>.IsAny, "Scale Factor UOM", It.IsAny<DateTime>(), null, false, null)).Returns("mm/s");
            var stored = new List<Record>();
            var auditStore = new Mock<IStore>();
            auditStore.Setup(s => s.AddMany(It.IsAny<IEnumerable<Record>>())).Callback((IEnumerable<Record> items) => stored.AddRange(items));

            Assert.True(new ChannelConfigExporter(provider.Object, auditStore.Object).Export(new List<Location> { root }, ExportType.AuditWaveformData, new List<DateTime>(),
                new List<ITimeService>(), null, new CancellationTokenSource()));

            var item = (AuditDynamicChannelConfigItem)stored.Single();
            Assert.Equal((30f, 5f, "mm/s"), (item.ConfiguredMinimumMinutesForWaveform, item.ConfiguredPercentChangeThreshold, item.StoredUnit));
        }

        [Fact]
        public void AuditPerformanceCountRowHoldsTheNumberOfSamples()
        {
            var name = "AuditCount" + Guid.NewGuid().ToString("N");
            Diagnostics.AppendMinMaxAverage(name, 5);
            Diagnostics.AppendMinMaxAverage(name, 7);
            var items = new List<AuditDataPerformanceItem>();

            Assert.True(new FileAuditService(provider.Object, new IBufferedDataRetrieval[0], new ITimeService[0], null).GetPerformance("PISRV01", Start, Start, items, null));
            Assert.Equal(2f, items.Single(i => i.PerformanceIndicator == name && i.PerformanceDescription == "Count").PerformanceValueWhenAudited.Value);
        }

        [Fact]
        public void AuditTargetIsTheSampleThatTheTargetCountOfCrossingsLeavesBeyondIt()
        {
            var audit = new FileAuditService(provider.Object, new IBufferedDataRetrieval[0], new ITimeService[0], null);
            var samples = Enumerable.Range(0, 10).Select(i => new Normevex.Core.Domain.DataRecords.Data { TimeStamp = Start.AddMinutes(12 * i), Value = -(i * 7 % 10) }).ToList();

            var low = audit.FindTarget(samples, 3, 1, false);
            var high = audit.FindTarget(samples, 3, 1, true);
            var many = audit.FindTarget(samples, 60, 1, true);

            Assert.Equal((true, 10, 6, 3.0, -9.0, 0.0), (low.TargetFound, low.SamplesEvaluated, low.SampleIndex, low.RecommendedSetting, low.MinValue, low.MaxValue));
            Assert.Equal((3, 6.0), (high.SampleIndex, high.RecommendedSetting));
            Assert.Equal((0, 9.0), (many.SampleIndex, many.RecommendedSetting));
            Assert.False(audit.FindTarget(new List<Normevex.Core.Domain.DataRecords.Data>(), 3, 1, true).TargetFound);
        }
    }
}
