using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter.File;
using Normevex.Core.Threading;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Archive files: fast trend snapshots appended to a compressed data file are read back by
    /// the archive reader for the asked ids and time range.
    /// </summary>
    public class ArchiveFileTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>File names carry their time to the minute, as the modules register it.</summary>
        private static readonly MediaFileTimeIdAdapter FileNameTime = new MediaFileTimeIdAdapter { MinutesPerInterval = 1 };
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-archive-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        private static FastTrendData Trend(Guid id, int firstSecond, params double[] values)
        {
            return new FastTrendData(id, values.Select((v, i) => new NormevexValue(Start.AddSeconds(firstSecond + i), v, (uint)DataStatus.Valid)).ToList());
        }

        private string NewFile(DateTime timestamp, params Record[] snapshot)
        {
            var fileName = CMSDatabaseReaderWriter.CreateCompressedFile(Path.Combine(folder, "site.db"), CrashFileTypes.FastTrend,
                FileInterpretationType.IndexedCompressed, timestamp, string.Empty, 64 * 1024, FileNameTime);
            CMSDatabaseReaderWriter.AppendFile(fileName, snapshot, new Range<DateTime>(timestamp, timestamp.AddMinutes(1)), null);
            return fileName;
        }

        [Fact]
        public void FastTrendQueryJoinsAMeasurementAcrossFilesInTimeOrderWithinTheRange()
        {
            var pump = Guid.NewGuid();
            var fan = Guid.NewGuid();
            var later = NewFile(Start.AddSeconds(3), Trend(pump, 3, 4.0, 5.0, 6.0, 7.0, 8.0));
            var earlier = NewFile(Start, Trend(pump, 0, 1.0, 2.0, 3.0, 4.0, 5.0), Trend(fan, 0, 9.0));

            using (var pool = new Pool<IArchiveReader>(file => new ArchiveReaderCreator().Create(file), 10, false))
            {
                var query = new FastTrendFileQuery(pool, new List<Tuple<CacheId, float>> { Tuple.Create(new CacheId(pump, DataReference.HasValue), 0f) },
                    Start.AddSeconds(1), Start.AddSeconds(6), new CancellationTokenSource(), DataRetrievalAlgorithm.OnlyRecorded, 1000);
                var result = query.MapReduce(new List<string> { later, earlier });

                var series = Assert.Single(result);
                Assert.Equal(pump, series.Id);
                Assert.Equal(new[] { 2.0, 3.0, 4.0, 5.0, 6.0, 7.0 }, series.Points.Select(v => v.DataValue));
                Assert.Equal(Enumerable.Range(1, 6).Select(s => Start.AddSeconds(s)), series.Points.Select(v => v.TimeValue));
            }
        }

        [Fact]
        public void SnapshotsAppendedToACompressedFileAreReadBackByIdAndTimeRange()
        {
            var pump = Guid.NewGuid();
            var fan = Guid.NewGuid();
            var fileName = CMSDatabaseReaderWriter.CreateCompressedFile(Path.Combine(folder, "site.db"), CrashFileTypes.FastTrend,
                FileInterpretationType.IndexedCompressed, Start, string.Empty, 64 * 1024, FileNameTime);

            CMSDatabaseReaderWriter.AppendFile(fileName, new List<Record> { Trend(pump, 0, 1.0, 2.0), Trend(fan, 0, 7.0) },
                new Range<DateTime>(Start, Start.AddSeconds(1)), null);
            CMSDatabaseReaderWriter.AppendFile(fileName, new List<Record> { Trend(pump, 60, 3.0, 4.0, 5.0) },
                new Range<DateTime>(Start.AddSeconds(60), Start.AddSeconds(62)), null);

            Assert.Equal(2, CMSDatabaseReaderWriter.GetNumberOfSnapshotsInFile(fileName));
            using (var reader = new ArchiveReader(fileName, null, "test"))
            {
                var second = reader.GetRecords(new List<Guid> { pump }, Start.AddSeconds(30), Start.AddSeconds(90)).SelectMany(r => r).ToList();
                Assert.Equal(new[] { 3.0, 4.0, 5.0 }, second.Cast<FastTrendData>().Single().GetAll().Select(v => v.DataValue));

                var all = reader.GetRecords(new List<Guid> { pump }, Start, Start.AddSeconds(90)).SelectMany(r => r).Cast<FastTrendData>().ToList();
                Assert.Equal(new[] { 1.0, 2.0, 3.0, 4.0, 5.0 }, all.SelectMany(ft => ft.GetAll()).Select(v => v.DataValue));
                Assert.All(all, ft => Assert.Equal(pump, ft.Id));
                Assert.Equal(Start.AddSeconds(62), reader.FileContentRange.End);
            }
        }

        [Fact]
        public void EmptySetNeighbourSnapshotsCorruptSnapshotAndBadHeaderRules()
        {
            var pump = Guid.NewGuid();
            var fileName = NewFile(Start, Trend(pump, 0, 1.0, 2.0));

            // An empty record set appends no snapshot.
            CMSDatabaseReaderWriter.AppendFile(fileName, new List<Record>(), new Range<DateTime>(Start, Start), null);
            Assert.Equal(1, CMSDatabaseReaderWriter.GetNumberOfSnapshotsInFile(fileName));

            CMSDatabaseReaderWriter.AppendFile(fileName, new List<Record> { Trend(pump, 600, 3.0) }, new Range<DateTime>(Start.AddSeconds(600), Start.AddSeconds(600)), null);
            CMSDatabaseReaderWriter.AppendFile(fileName, new List<Record> { Trend(pump, 1200, 4.0) }, new Range<DateTime>(Start.AddSeconds(1200), Start.AddSeconds(1200)), null);

            long lastBody;
            using (var reader = new ArchiveReader(fileName, null, "test"))
            {
                // A range between snapshots finds nothing, unless the neighbours either side are asked for.
                var between = new List<Guid> { pump };
                Assert.Empty(reader.GetRecords(between, Start.AddSeconds(100), Start.AddSeconds(200)).SelectMany(r => r));
                var neighbours = reader.GetRecords(between, Start.AddSeconds(100), Start.AddSeconds(200), true).SelectMany(r => r).Cast<FastTrendData>();
                Assert.Equal(new[] { 1.0, 2.0, 3.0 }, neighbours.SelectMany(ft => ft.GetAll()).Select(v => v.DataValue).Take(3));
                lastBody = reader.Snapshots[2].DataPosition;
            }

            // A snapshot whose bytes no longer match its CRC is skipped by the reader and ends the range scan.
            using (var stream = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite))
            {
                stream.Position = lastBody + 1;
                var b = stream.ReadByte();
                stream.Position = lastBody + 1;
                stream.WriteByte((byte)(b ^ 0xFF));
            }
            Assert.Equal(Start.AddSeconds(600), CMSDatabaseReaderWriter.GetDataRangeOfFile(fileName).End);
            using (var reader = new ArchiveReader(fileName, null, "test"))
            {
                var all = reader.GetRecords(new List<Guid> { pump }, Start, Start.AddHours(1)).SelectMany(r => r).Cast<FastTrendData>();
                Assert.Equal(new[] { 1.0, 2.0, 3.0 }, all.SelectMany(ft => ft.GetAll()).Select(v => v.DataValue));
            }

            // Appending to a file that is not an archive is reported as file corruption.
            var notArchive = Path.Combine(folder, "notes.txt");
            File.WriteAllText(notArchive, "\u00ff\u00ff\u00ff not an archive");
            Assert.Throws<FileCorruptionException>(() => CMSDatabaseReaderWriter.AppendFile(notArchive, new List<Record> { Trend(pump, 0, 1.0) },
                new Range<DateTime>(Start, Start), null));
        }

        [Fact]
        public void AnArchiveWhoseLastSnapshotIsCutShortStillGivesTheRangeOfTheSnapshotsItHolds()
        {
            var pump = Guid.NewGuid();
            var fileName = NewFile(Start, Trend(pump, 0, 1.0, 2.0));
            CMSDatabaseReaderWriter.AppendFile(fileName, new List<Record> { Trend(pump, 600, 3.0) }, new Range<DateTime>(Start.AddSeconds(600), Start.AddSeconds(600)), null);
            long lastBody;
            using (var reader = new ArchiveReader(fileName, null, "test"))
            {
                Assert.Equal(3, reader.GetRecords(new List<Guid> { pump }, Start, Start.AddHours(1)).SelectMany(r => r).Cast<FastTrendData>().SelectMany(ft => ft.GetAll()).Count());
                lastBody = reader.Snapshots[1].DataPosition;
            }
            using (var stream = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite))
            {
                stream.SetLength(lastBody + 1);
            }

            using (var reader = new ArchiveReader(fileName, null, "test"))
            {
                var all = reader.GetRecords(new List<Guid> { pump }, Start, Start.AddHours(1)).SelectMany(r => r).Cast<FastTrendData>();
                Assert.Equal(new[] { 1.0, 2.0 }, all.SelectMany(ft => ft.GetAll()).Select(v => v.DataValue));
                Assert.Equal(Start.AddSeconds(1), reader.FileContentRange.End);
            }
        }

        [Fact]
        public void ARecordSetFilePaddedToWholeUnitsIsReadBackWhole()
        {
            var fileName = Path.Combine(folder, "events.cmev");
            Directory.CreateDirectory(folder);
            var records = new List<Record> { new Transducer { Id = Guid.NewGuid(), Name = "Probe" }, new Channel { Id = Guid.NewGuid(), Name = "Brg 1 X" } };
            CMSDatabaseReaderWriter.WriteFile(fileName, FileInterpretationType.RecordSet, records, null);

            Assert.Equal(0, new FileInfo(fileName).Length % 512);
            using (var reader = new ArchiveReader(fileName, null, "test"))
            {
                Assert.Equal(records.Select(r => r.Id), reader.GetAllRecords().SelectMany(r => r).Select(r => r.Id));
            }
        }

        [Fact]
        public void AStreamFileIsReadBackWithoutThePaddingOfItsLastUnit()
        {
            var fileName = Path.Combine(folder, "notes.txt");
            Directory.CreateDirectory(folder);
            var content = Encoding.UTF8.GetBytes("checked");
            CMSDatabaseReaderWriter.WriteFile(fileName, FileInterpretationType.Stream, new MemoryStream(content), null);

            Assert.Equal(content, ((MemoryStream)CMSDatabaseReaderWriter.GetFileStream(fileName)).ToArray());
        }

        [Fact]
        public void DatabaseFolderCategorizationPicksTheFilesCoveringATimeRangeOldestFirst()
        {
            var pump = Guid.NewGuid();
            var files = new[] { 0, 4, 8 }.Select(h => NewFile(Start.AddHours(h), Trend(pump, h * 3600, h)).ToLowerInvariant()).ToList();
            var categories = new CategorizeDatabase("test");

            Assert.True(categories.Initialize(Path.Combine(folder, "site"), "rack1"));
            var fastTrendFiles = categories.GetFileList(CrashFileTypes.FastTrend);

            // Files before the range give the one leading into it; files after it are not taken.
            Assert.Equal(new[] { files[1] }, categories.GetFileListInRange(fastTrendFiles, Guid.Empty, Start.AddHours(4).AddMinutes(10), Start.AddHours(4).AddMinutes(20)));
            Assert.Equal(files, categories.GetFileListInRange(fastTrendFiles, Guid.Empty, Start.AddHours(3), Start.AddHours(9)));
            Assert.Equal(new[] { files[0] }, categories.GetFileListInRange(fastTrendFiles, Guid.Empty, Start.AddHours(-1), Start.AddMinutes(30)));
        }

        [Fact]
        public void OverlappingRecordedSpansAreListedAsOneIntervalFromTheFirstStart()
        {
            var site = Path.Combine(folder, "site");
            Directory.CreateDirectory(Path.Combine(site, MediaBase.FastTrendRangeFolder));
            foreach (var span in new[] { Tuple.Create(0, 5), Tuple.Create(4, 10) })
            {
                var name = MediaBase.GetProtoFileName(new List<IFileTimeId> { FileNameTime.GetFileTime(Start.AddMinutes(span.Item1)), FileNameTime.GetFileTime(Start.AddMinutes(span.Item2)) },
                    MediaBase.FastTrendRangeFolder, string.Empty, MediaBase.FastTrendRangeFileExtension, false);
                File.WriteAllText(Path.Combine(site, name), string.Empty);
            }
            var categories = new CategorizeDatabase("test");

            Assert.True(categories.Initialize(site, "rack1"));
            var interval = Assert.Single(categories.GetFileIntervals());
            Assert.Equal(Start, interval.Start);
            Assert.Equal(Start.AddMinutes(11), interval.End);
        }

        [Fact]
        public void DataReplayedAfterARestartIsAppendedOnlyWhereItIsNewerThanTheStoredData()
        {
            var pump = Guid.NewGuid();
            var database = Path.Combine(folder, "site.db");
            var writer = new CMSHistoricalDatabaseWriter(FileNameTime, false, "test");
            writer.Initialize(database);
            var written = writer.AppendData(database, CrashFileTypes.FastTrend, new List<Record> { Trend(pump, 0, 1.0, 2.0, 3.0) },
                new Range<DateTime>(Start, Start.AddSeconds(2)), string.Empty);
            writer.CloseWriter();

            // After a restart the collector sends again what it still holds, plus newer data.
            var restarted = new CMSHistoricalDatabaseWriter(FileNameTime, false, "test");
            restarted.Initialize(database);
            var replay = new FastTrendData(pump, new List<NormevexValue>
            {
                new NormevexValue(Start.AddSeconds(1), 2.0, (uint)DataStatus.Valid),
                new NormevexValue(Start.AddSeconds(5), 6.0, (uint)DataStatus.Valid),
            });
            var appended = restarted.AppendData(database, CrashFileTypes.FastTrend, new List<Record> { Trend(pump, 0, 1.0, 2.0), replay },
                new Range<DateTime>(Start, Start.AddSeconds(5)), string.Empty);
            restarted.CloseWriter();

            Assert.Equal(written, appended);
            using (var reader = new ArchiveReader(appended, null, "test"))
            {
                var stored = reader.GetRecords(new List<Guid> { pump }, Start, Start.AddMinutes(1)).SelectMany(r => r).Cast<FastTrendData>();
                Assert.Equal(new[] { 1.0, 2.0, 3.0, 6.0 }, stored.SelectMany(ft => ft.GetAll()).Select(v => v.DataValue));
            }
        }
    }
}
