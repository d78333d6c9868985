using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter.File;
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

        [Fact]
        public void SnapshotsAppendedToACompressedFileAreReadBackByIdAndTimeRange()
        {
            var pump = Guid.NewGuid();
            var fan = Guid.NewGuid();
            var fileName = CMSDatabaseReaderWriter.CreateCompressedFile(Path.Combine(folder, "site.db"), CrashFileTypes.FastTrend,
                FileInterpretationType.IndexedCompressed, Start, "rack1", 64 * 1024, new MediaFileTimeIdAdapter());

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
    }
}
