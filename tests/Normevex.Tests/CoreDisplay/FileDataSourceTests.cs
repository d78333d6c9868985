using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter.File;
using Normevex.CoreDisplay.DataSources;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// File data source: trend data written to a CMS folder database is read back through the file
    /// static data source over the folder reader, both built as the crash modules register them
    /// (the modules themselves resolve the rack provider and its stores, so a connected provider
    /// stands in for it).
    /// </summary>
    public class FileDataSourceTests : IDisposable
    {
        internal static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        internal static readonly MediaFileTimeIdAdapter FileNameTime = new MediaFileTimeIdAdapter { MinutesPerInterval = 1 };
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-fileds-" + Guid.NewGuid().ToString("N"));
        private readonly Guid pump = Guid.NewGuid();

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes three trend values of the id, 20 s apart from Start, to a CMS folder database as
        /// the crash module's folder writer does, and returns the database's path.
        /// </summary>
        internal static string WriteTrend(string folder, Guid id)
        {
            var database = Path.Combine(folder, "site.db");
            var writer = new CMSHistoricalDatabaseWriter(FileNameTime, isCms: true, nameId: "ProtoBuf CMS Media Writer");
            writer.Initialize(database);
            var trend = new FastTrendData(id, new[] { 1.0, 2.0, 3.0 }.Select((v, i) => new NormevexValue(Start.AddSeconds(20 * i), v, (uint)DataStatus.Valid)).ToList());
            writer.AppendData(database, CrashFileTypes.FastTrend, new List<Record> { trend }, new Range<DateTime>(Start, Start.AddSeconds(40)), string.Empty);
            writer.CloseWriter();
            return database;
        }

        /// <summary>A trend id asked for in the given window, as a plot asks for it.</summary>
        internal static CacheId TrendId(Guid id, ITimeService window)
        {
            return new CacheId(id, Guid.Empty, string.Empty, string.Empty, DataReference.HasManyValues, (int)window.TimeSourceId);
        }

        internal static ITimeService Window()
        {
            return TimeAndModeService.CreateTemporary(null, Start.AddMinutes(-1).ToLocalTime(), Start.AddMinutes(1).ToLocalTime());
        }

        /// <summary>The folder reader, opened on the id's written trend.</summary>
        internal static IBufferedDataRetrieval OpenFile(string folder, Guid id)
        {
            var reader = new CMSHistoricalDatabaseReader(FileNameTime, FileNameTime, new ArchiveReaderCreator(), "Protobuf Folder Reader");
            reader.Initialize(WriteTrend(folder, id), "rack1");
            return reader;
        }

        /// <summary>The file static data source over the opened reader.</summary>
        internal static FileStaticDataSource NewSource(IBufferedDataRetrieval reader)
        {
            var provider = new Mock<IProvider>();
            provider.Setup(p => p.IsActive()).Returns(true);
            return new FileStaticDataSource(provider.Object, new List<IBufferedDataRetrieval> { reader }, null, null, null, null, "File Static Data Source")
            {
                MinimumHoursPerQuery = 6,
                MaximumIterationsPerQuery = 10,
            };
        }

        [Fact]
        public void TrendValuesWrittenToTheFolderReadBackThroughTheFileStaticDataSource()
        {
            var source = NewSource(OpenFile(folder, pump));
            var window = Window();

            var series = Assert.Single(source.GetData(new List<CacheId> { TrendId(pump, window) }, new List<ITimeService> { window }, DataRetrievalAlgorithm.Recorded, 100, new CancellationTokenSource()).SelectMany(d => d));

            Assert.Equal(pump, series.Id);
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, series.Points.Select(p => p.DataValue));
            Assert.Equal(new[] { 0.0, 20, 40 }, series.Points.Select(p => (p.TimeValue.ToUniversalTime() - Start).TotalSeconds));
        }

        [Fact]
        public void WithItsDefaultChunkLimitsTheFileStaticDataSourceReadsTheWindowAsOneChunk()
        {
            var provider = new Mock<IProvider>();
            provider.Setup(p => p.IsActive()).Returns(true);
            var source = new FileStaticDataSource(provider.Object, new List<IBufferedDataRetrieval> { OpenFile(folder, pump) }, null, null, null, null, "File Static Data Source");
            var window = Window();

            var series = Assert.Single(source.GetData(new List<CacheId> { TrendId(pump, window) }, new List<ITimeService> { window }, DataRetrievalAlgorithm.Recorded, 100, new CancellationTokenSource()).SelectMany(d => d));

            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, series.Points.Select(p => p.DataValue));
        }

        [Fact]
        public void TheValueAtTheCursorAndTheCountInTheWindowComeFromTheFolderTrend()
        {
            var source = NewSource(OpenFile(folder, pump));
            var cursor = new TimeAndModeService(TimeSources.User, null, null, null, null, null, "cursor");
            cursor.SetTimeAndMode(Start.AddSeconds(20).ToLocalTime(), new Range<DateTime>(Start.AddMinutes(-1).ToLocalTime(), Start.AddMinutes(1).ToLocalTime()), TimeSeriesMode.Historical);
            var single = new CacheId(pump, Guid.Empty, string.Empty, string.Empty, DataReference.HasValue, (int)TimeSources.User);

            var value = Assert.Single(Assert.Single(source.GetData(new List<CacheId> { single }, new List<ITimeService> { cursor }, DataRetrievalAlgorithm.Recorded, 1, new CancellationTokenSource()).SelectMany(d => d)).Points);

            Assert.Equal(2.0, value.DataValue);
            Assert.Equal(3, source.GetDataCount(TrendId(pump, cursor), cursor, new CancellationTokenSource()));
        }
    }
}
