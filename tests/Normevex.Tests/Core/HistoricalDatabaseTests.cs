using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter.File;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Historical database: a local writer appends trend data to a database and a reader returns
    /// it for asked ids and times, across the per-minute files. They are built as the file
    /// collector creator builds its local pair (the crash module, which registers the same pair,
    /// does not load under Mono: its record list holds a Trace, whose brush field is WPF's).
    /// </summary>
    public class HistoricalDatabaseTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-historian-" + Guid.NewGuid().ToString("N"));
        private static readonly MediaFileTimeIdAdapter FileNameTime = new MediaFileTimeIdAdapter { MinutesPerInterval = 1 };
        private readonly Guid pump = Guid.NewGuid();

        private static IBufferedDataWriter NewWriter()
        {
            return new CMSHistoricalDatabaseWriter(FileNameTime, false, "Local Writer");
        }

        private static CMSHistoricalDatabaseReader NewReader()
        {
            return new CMSHistoricalDatabaseReader(FileNameTime, FileNameTime, new ArchiveReaderCreator(), "DB Reader");
        }

        public void Dispose()
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        private static FastTrendData Trend(Guid id, int firstSecond, int step, params double[] values)
        {
            return new FastTrendData(id, values.Select((v, i) => new NormevexValue(Start.AddSeconds(firstSecond + i * step), v, (uint)DataStatus.Valid)).ToList());
        }

        /// <summary>
        /// Writes two minutes of trend data and opens a reader on the folder as written.
        /// </summary>
        private IBufferedDataRetrieval Written(string database)
        {
            var writer = NewWriter();
            writer.Initialize(database);
            writer.AppendData(database, CrashFileTypes.FastTrend, new List<Record> { Trend(pump, 0, 20, 1.0, 2.0, 3.0), Trend(Guid.NewGuid(), 0, 20, 9.0) },
                new Range<DateTime>(Start, Start.AddSeconds(40)), string.Empty);
            writer.AppendData(database, CrashFileTypes.FastTrend, new List<Record> { Trend(pump, 60, 20, 4.0, 5.0, 6.0) },
                new Range<DateTime>(Start.AddSeconds(60), Start.AddSeconds(100)), string.Empty);
            ((CMSHistoricalDatabaseWriter)writer).CloseWriter();

            var reader = NewReader();
            reader.Initialize(database, "rack1");
            return reader;
        }

        [Fact]
        public void TrendDataWrittenToTheDatabaseIsReadBackForTheAskedIdAndRange()
        {
            var reader = Written(Path.Combine(folder, "site.db"));
            var id = new CacheId(pump, DataReference.HasValue);

            var series = Assert.Single(reader.GetValues(CrashFileTypes.FastTrend, new List<CacheId> { id }, Start.AddSeconds(30), Start.AddSeconds(90),
                1000, DataRetrievalAlgorithm.OnlyRecorded, new CancellationTokenSource()));

            Assert.Equal(pump, series.Id);
            Assert.Equal(new[] { 3.0, 4.0, 5.0 }, series.Points.Select(p => p.DataValue));
            Assert.Equal(new[] { 40, 60, 80 }, series.Points.Select(p => (int)(p.TimeValue - Start).TotalSeconds));
            Assert.Equal(6, reader.GetValueCount(CrashFileTypes.FastTrend, id, Start, Start.AddMinutes(2)));
        }

        [Fact]
        public void AReaderWithNoDatabaseAndWritesWithLocalTimesGiveNothing()
        {
            var reader = NewReader();
            Assert.Empty(reader.GetValues(CrashFileTypes.FastTrend, new List<CacheId> { new CacheId(pump, DataReference.HasValue) }, Start, Start.AddMinutes(2),
                1000, DataRetrievalAlgorithm.OnlyRecorded, new CancellationTokenSource()));

            var writer = NewWriter();
            writer.Initialize(Path.Combine(folder, "site.db"));
            var local = DateTime.SpecifyKind(Start, DateTimeKind.Local);
            Assert.Throws<ArgumentException>(() => writer.AppendData(Path.Combine(folder, "site.db"), CrashFileTypes.FastTrend,
                new List<Record> { Trend(pump, 0, 1, 1.0) }, new Range<DateTime>(local, local), string.Empty));
        }
    }
}
