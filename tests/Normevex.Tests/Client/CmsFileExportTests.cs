using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Moq;
using Normevex.Client.CMS.Modules;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Modules;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Interfaces;
using Xunit;
using static Normevex.Tests.CoreDisplay.DataExportTests;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// CMS-file export (the data exporters of the common data module behind Save / Export CMS
    /// Data): the static data exporter reads, for each measurement under the roots, the active
    /// source's values over each slice of the absolute period and the single values just before and
    /// after it, and writes them as fast trends into the CMS file; the event exporter writes the
    /// events of the production period, which the export view model's final flush puts into the
    /// file. (The export view models around them run behind the WPF progress dialog.)
    /// </summary>
    public class CmsFileExportTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-cmsexport-" + Guid.NewGuid().ToString("N"));
        private readonly Mock<IProvider> provider = new Mock<IProvider>();
        private readonly Mock<IBufferedDataRetrieval> source = new Mock<IBufferedDataRetrieval>();
        private readonly IContainer container;
        private readonly List<(DateTime, DateTime, int)> asked = new List<(DateTime, DateTime, int)>();

        public CmsFileExportTests()
        {
            Directory.CreateDirectory(folder);
            var builder = new ContainerBuilder();
            builder.RegisterModule(new MediaDataModule(false, "Export"));
            builder.RegisterModule(new CommonDataModule("Export"));
            builder.RegisterInstance(provider.Object).Named<IProvider>("Rack");
            builder.RegisterInstance(new Mock<IProviderEvents>().Object).Named<IProviderEvents>("Rack");
            builder.RegisterInstance(source.Object).Named<IBufferedDataRetrieval>("CMSReader").Named<IBufferedDataRetrieval>("Event");
            builder.RegisterInstance(new Mock<IBufferedDataRetrieval>().Object).Named<IBufferedDataRetrieval>("Folder Reader").Named<IBufferedDataRetrieval>("RemoteClient");
            container = builder.Build();
        }

        public void Dispose()
        {
            container.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The source's value of a measurement at a time: its number in the list of measurements.
        /// </summary>
        private static TimeSeriesData Series(CacheId id, DateTime time, IList<Guid<IAsset>> measurements)
        {
            return new TimeSeriesData { Id = id.Id, Points = new List<NormevexValue> { new NormevexValue(time, measurements.IndexOf(new Guid<IAsset>(id.Id)) + 1, (uint)DataStatus.Valid) } };
        }

        private IDataExporter Exporter(params Guid<IAsset>[] measurements)
        {
            provider.Setup(p => p.GetGuids(It.Ref<Guid<IAsset>>.IsAny, NormevexAFElementType.Measurement)).Returns(measurements.ToList());
            provider.Setup(p => p.GetGuids(It.Ref<Guid<IAsset>>.IsAny, NormevexAFElementType.CrashFile)).Returns(new List<Guid<IAsset>>());
            source.Setup(s => s.GetValues(CrashFileTypes.FastTrend, It.IsAny<IList<CacheId>>(), It.IsAny<DateTime>(), It.IsAny<DateTime>(), int.MaxValue, DataRetrievalAlgorithm.Interpolation, It.IsAny<CancellationTokenSource>()))
                .Returns((CrashFileTypes t, IList<CacheId> ids, DateTime from, DateTime to, int max, DataRetrievalAlgorithm a, CancellationTokenSource c) =>
                {
                    asked.Add((from, to, ids.Count));
                    return ids.Select(id => Series(id, from.AddMinutes(1), measurements)).ToList();
                });
            source.Setup(s => s.GetValue(CrashFileTypes.FastTrend, It.IsAny<IList<CacheId>>(), It.IsAny<DateTime>()))
                .Returns((CrashFileTypes t, IList<CacheId> ids, DateTime at) => ids.Select(id => Series(id, at, measurements)).ToList());
            return container.ResolveNamed<IDataExporter>("FileStaticData");
        }

        private bool Export(IDataExporter exporter, ExportType type, CancellationTokenSource cancel = null)
        {
            return exporter.Export(new List<Location> { new Location { AssetId = Guid<IAsset>.NewGuid() } }, type, new List<DateTime>(),
                new List<ITimeService> { Time(TimeSources.Absolute, Start, Start.AddHours(2)) }, null, cancel ?? new CancellationTokenSource());
        }

        [Fact]
        public void MeasurementValuesOverThePeriodAreWrittenAsFastTrends()
        {
            var brg = Guid<IAsset>.NewGuid();
            var speed = Guid<IAsset>.NewGuid();
            source.Setup(s => s.IsActive()).Returns(true);
            // A measurement reached twice is exported once.
            var exporter = Exporter(brg, speed, brg);
            var file = Path.Combine(folder, "export.cms");
            var writer = container.ResolveNamed<IBufferedDataWriter>("Export");
            writer.Initialize(file);
            // The configuration export (tested on its own) goes first: the file's reader buffers the
            // trends of its measurements.
            writer.WriteConfiguration(new List<Normevex.Core.Model.Record> { new Measurement { Id = brg.RawGuid }, new Measurement { Id = speed.RawGuid } }, Start, false);

            Assert.True(Export(exporter, ExportType.StaticData));
            writer.CloseWriter();

            // The module's exporter reads an hour at a time.
            Assert.Equal(new[] { (Start, Start.AddHours(1), 2), (Start.AddHours(1), Start.AddHours(2), 2) }, asked);
            var reader = new ContainerBuilder();
            reader.RegisterModule(new MediaDataModule(false, "CMSReader"));
            using (var media = reader.Build())
            {
                var exported = media.ResolveNamed<IBufferedDataRetrieval>("CMSReader");
                exported.Initialize(file, "Rack1");
                var trend = exported.GetValues(CrashFileTypes.FastTrend, new List<CacheId> { new CacheId(brg, Guid.Empty) }, DateTime.MinValue, DateTime.MaxValue,
                    int.MaxValue, DataRetrievalAlgorithm.Recorded, new CancellationTokenSource()).Single();
                // The single values just before and after the period frame the hourly slices'
                // values; a period of whole hours ends in an empty slice, read as the value at its end.
                Assert.Equal(new[] { Start.AddSeconds(-1), Start.AddMinutes(1), Start.AddMinutes(61), Start.AddHours(2), Start.AddHours(2).AddSeconds(1) },
                    trend.Points.Select(p => p.TimeValue));
                Assert.All(trend.Points, p => Assert.Equal(1.0, p.DataValue));
                Assert.All(exported.GetValues(CrashFileTypes.FastTrend, new List<CacheId> { new CacheId(speed, Guid.Empty) }, DateTime.MinValue, DateTime.MaxValue,
                    int.MaxValue, DataRetrievalAlgorithm.Recorded, new CancellationTokenSource()).Single().Points, p => Assert.Equal(2.0, p.DataValue));
            }
        }

        [Fact]
        public void OtherExportTypesNoActiveSourceOrACancelledExportQueryNothing()
        {
            var exporter = Exporter(Guid<IAsset>.NewGuid());

            Assert.True(Export(exporter, ExportType.WaveformData));
            Assert.True(Export(exporter, ExportType.StaticData));
            Assert.Empty(asked);
            source.Setup(s => s.IsActive()).Returns(true);
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            Assert.True(Export(exporter, ExportType.StaticData, cancelled));
            Assert.Empty(asked);
        }

        [Fact]
        public void EventsOfTheProductionPeriodAreWrittenToTheCmsFile()
        {
            source.Setup(s => s.IsActive()).Returns(true);
            var root = Guid<IAsset>.NewGuid();
            IList<CacheId> askedIds = null;
            source.Setup(s => s.GetValues(CrashFileTypes.Event, It.IsAny<IList<CacheId>>(), Start, Start.AddHours(1), int.MaxValue, DataRetrievalAlgorithm.Recorded, It.IsAny<CancellationTokenSource>()))
                .Returns((CrashFileTypes t, IList<CacheId> ids, DateTime from, DateTime to, int max, DataRetrievalAlgorithm a, CancellationTokenSource c) =>
                {
                    askedIds = ids;
                    return new List<TimeSeriesData> { new TimeSeriesData { Id = root.RawGuid, Points = new[] { 5, 20 }.Select(m => new NormevexValue(Start.AddMinutes(m), 0, 0)
                        { Description = new EventView { Id = Guid.NewGuid(), TimeStamp = Start.AddMinutes(m), AssetPath = @"Pump\Brg 1 X", Severity = EventSeverity.Alert, Event = EventType.Danger } }).ToList() } };
                });
            var file = Path.Combine(folder, "events.cms");
            var writer = container.ResolveNamed<IBufferedDataWriter>("Export");
            writer.Initialize(file);

            // A root reached twice is asked for once.
            Assert.True(container.ResolveNamed<IDataExporter>("FileEventData").Export(new List<Location> { new Location { AssetId = root }, new Location { AssetId = root } }, ExportType.EventData,
                new List<DateTime>(), new List<ITimeService> { Time(TimeSources.ProductionTime, Start, Start.AddHours(1)) }, null, new CancellationTokenSource()));
            // The export view model ends every export by flushing the whole buffer into the file.
            container.ResolveNamed<IBufferService>("Export").Flush(DateTime.MaxValue, new List<IBufferedDataWriter> { writer }, null);
            writer.CloseWriter();

            Assert.Equal(root.RawGuid, Assert.Single(askedIds).Id);
            var media = new ZipFileMedia(false, "Events", new MediaFileTimeIdAdapter());
            media.SetFileReference(file, true);
            // The file holds them as CMS event records.
            var events = new MediaDataAdapter(media).GetAllEventData(new CancellationTokenSource()).OfType<CmsEventRecordView>().ToList();
            Assert.Equal(2, events.Count);
            Assert.All(events, e => Assert.Equal((EventSeverity.Alert, @"Pump\Brg 1 X", EventType.Danger), (e.Severity, e.AssetPath, e.EventType)));
        }
    }
}
