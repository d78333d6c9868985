using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Moq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Modules;
using Normevex.CoreDisplay.Files;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Data compare (the data comparison service's comparers): a CMS file's measurements over its
    /// test run are looked up by path in the connected database and correlated with the data store's
    /// values; rows outside the exception deviation (widened by 10% above speed 300) are reported,
    /// each run of failures framed by the passing rows around it.
    /// </summary>
    public class DataCompareTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-compare-" + Guid.NewGuid().ToString("N"));
        private readonly Mock<IProvider> provider = new Mock<IProvider>();
        private readonly Mock<IDataStore> dataStore = new Mock<IDataStore>();
        private readonly Dictionary<Guid, double[]> cms = new Dictionary<Guid, double[]>();
        private readonly Channel channel = new Channel { Id = Guid.NewGuid(), AssetPath = @"Pump\Brg 1" };
        private readonly List<Record> config = new List<Record>();
        private readonly List<Record> data = new List<Record>();

        public DataCompareTests()
        {
            Directory.CreateDirectory(folder);
            // The deviation rules look the measurement's unit up in the templates (none here).
            All.AllStores = new Dictionary<Stores, IStore> { [Stores.Templates] = FileCollectionRangeTests.NewStore(folder, Stores.Templates, new Unit()) };
            config.Add(new SystemRecord { RackName = "Rack1" });
            config.Add(channel);
            config.Add(new TestRun { StartTime = Start, EndTime = Start.AddSeconds(19) });
            provider.Setup(p => p.GetServerName()).Returns("PISRV");
            provider.Setup(p => p.GetDatabaseName()).Returns("Plant");
            provider.Setup(p => p.GetElement(It.Ref<Guid<IAsset>>.IsAny)).Returns(new Location());
            // A span of 100 on a transducer of scale factor 200 gives an exception deviation of 0.3.
            provider.Setup(p => p.GetAttributeValue(It.Ref<Guid<IAsset>>.IsAny, "Maximum", It.IsAny<DateTime>(), null, false, null)).Returns(100f);
            provider.Setup(p => p.GetAttributeValue(It.Ref<Guid<IAsset>>.IsAny, "Scale Factor", It.IsAny<DateTime>(), null, false, null)).Returns(200f);
            dataStore.Setup(s => s.GetData(It.IsAny<Guid>(), It.IsAny<IList<SubscriberPreferences>>(), It.IsAny<IList<ITimeService>>(), int.MaxValue, int.MaxValue, It.IsAny<DataRetrievalAlgorithm>()))
                .Returns((Guid id, IList<SubscriberPreferences> subscribers, IList<ITimeService> times, int n, int max, DataRetrievalAlgorithm algorithm) =>
                    new[] { (IList<TimeSeriesData>)new List<TimeSeriesData> { Series(subscribers.Single().ElementId, cms[subscribers.Single().ElementId]) } });
        }

        public void Dispose()
        {
            All.AllStores = null;
            Directory.Delete(folder, true);
        }

        private static TimeSeriesData Series(Guid id, double[] values)
        {
            return new TimeSeriesData { Id = id, Points = values.Select((v, i) => new NormevexValue(Start.AddSeconds(i), v, (uint)DataStatus.Valid)).ToList() };
        }

        /// <summary>
        /// A measurement of the file, its values in the file and in the database (found under the
        /// path without the rack name).
        /// </summary>
        private void Measurement(string name, double[] file, double[] database)
        {
            var measurement = new Measurement { Id = Guid.NewGuid(), ChannelId = channel.Id, Name = name };
            var asset = new Location { AssetId = Guid<IAsset>.NewGuid() };
            config.Add(measurement);
            data.Add(new FastTrendCompressedData(measurement.Id, Series(measurement.Id, file).Points, new MediaFileTimeIdAdapter()));
            cms[asset.AssetId] = database;
            provider.Setup(p => p.GetElement(@"\Pump\Brg 1\" + name)).Returns(asset);
        }

        /// <summary>
        /// Writes the CMS file through the export media, compares it and returns the report lines.
        /// </summary>
        private string[] Compare()
        {
            var file = Path.Combine(folder, "export.cms");
            var builder = new ContainerBuilder();
            builder.RegisterModule(new MediaDataModule(false, "Export"));
            using (var media = builder.Build())
            {
                var writer = media.ResolveNamed<IBufferedDataWriter>("Export");
                writer.Initialize(file);
                writer.WriteConfiguration(config, Start, false);
                writer.WriteData("export", CrashFileTypes.FastTrend, data, Start, Start.AddSeconds(20), string.Empty);
                writer.CloseWriter();
            }

            Assert.False(new DataCompareMeasurements(dataStore.Object, provider.Object).Compare(file));
            return File.ReadAllLines(file + "_comparison.txt");
        }

        [Fact]
        public void MeasurementsOutsideTheDeviationAreReportedBetweenThePassingRows()
        {
            var speed = Enumerable.Range(0, 20).Select(i => i < 10 ? 500.0 : 200.0).ToArray();
            Measurement("Speed", speed, speed);
            var file = Enumerable.Range(1, 20).Select(v => (double)v).ToArray();
            var database = file.ToArray();
            database[2] = 9;
            // 0.32 passes within 0.3 widened by 10% above speed 300, fails within 2% below it.
            database[5] += 0.32;
            database[14] += 0.32;
            Measurement("Brg 1 X", file, database);
            // Phase is compared folded into 0..360 where it is interpolated (after the first row).
            Measurement("Brg 1 Phase", new[] { 10.0 }.Concat(Enumerable.Repeat(370.0, 19)).ToArray(), Enumerable.Repeat(10.0, 20).ToArray());

            var report = Compare();

            Assert.Contains(@"CMS: PISRV\Plant", report);
            var measured = Assert.Single(report, l => l.StartsWith("Measurement: "));
            Assert.EndsWith(@") \Rack1\Pump\Brg 1\Brg 1 X(cms: 20) (file: 20) ED:  0.3", measured);
            Assert.Equal(new[] { "OKAY: [2 @ 500] (cms/r) 2 |", "FAIL: [3 @ 500] (cms/r) 9 |", "OKAY: [4 @ 500] (cms/r) 4 |",
                "OKAY: [14 @ 200] (cms/r) 14 |", "FAIL: [15 @ 200] (cms/r) 15.32 |", "OKAY: [16 @ 200] (cms/r) 16 |" },
                report.Where(l => l.StartsWith("   ")).Select(l => l.Substring(3, l.IndexOf('|') + 1 - 3)));
        }

        [Fact]
        public void AComparisonReplacesTheWholeOfAnEarlierLongerReport()
        {
            var speed = Enumerable.Repeat(500.0, 20).ToArray();
            Measurement("Speed", speed, speed);
            var values = Enumerable.Range(1, 20).Select(v => (double)v).ToArray();
            Measurement("Brg 1 X", values, values);
            File.WriteAllLines(Path.Combine(folder, "export.cms_comparison.txt"), Enumerable.Repeat("an earlier report", 1000));

            var report = Compare();

            Assert.DoesNotContain(report, l => l.Contains("an earlier report"));
        }

        [Fact]
        public void AMeasurementMissingFromTheDatabaseDoesNotEndTheComparison()
        {
            var speed = Enumerable.Repeat(500.0, 20).ToArray();
            Measurement("Speed", speed, speed);
            var file = Enumerable.Range(1, 20).Select(v => (double)v).ToArray();
            // In the file only: found under neither path form, the data store has nothing for it.
            var missing = new Measurement { Id = Guid.NewGuid(), ChannelId = channel.Id, Name = "Brg 2 X" };
            config.Add(missing);
            data.Add(new FastTrendCompressedData(missing.Id, Series(missing.Id, file).Points, new MediaFileTimeIdAdapter()));
            cms[Guid.Empty] = new double[0];
            var database = file.ToArray();
            database[2] = 9;
            Measurement("Brg 1 X", file, database);

            var report = Compare();

            Assert.Contains(report, l => l.StartsWith("Measurement: ") && l.Contains(@"\Brg 1 X(cms: 20)"));
        }
    }
}
