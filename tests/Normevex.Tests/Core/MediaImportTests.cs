using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Zip media import: a media file holding a rack configuration and fast trend data per time
    /// interval is opened as zip media (as the media module builds it) and read back through the
    /// media data adapter: the configuration, and the trend samples of the asked ids in the asked
    /// range, in time order across interval files, whose length the media itself tells.
    /// </summary>
    public class MediaImportTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-media-" + Guid.NewGuid().ToString("N"));

        public MediaImportTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static ZipFileMedia Media(MediaFileTimeIdAdapter fileTime)
        {
            return new ZipFileMedia(false, "SD ZipFile Media", fileTime) { ZipLevel = 1 };
        }

        /// <summary>Racks store their trend samples compressed against the file's time.</summary>
        private static FastTrendCompressedData Trend(Guid id, int firstMinute, params double[] values)
        {
            return new FastTrendCompressedData(id, values.Select((v, i) => new NormevexValue(Start.AddMinutes(firstMinute).AddSeconds(10 * i), v, (uint)DataStatus.Valid)).ToList(),
                new MediaFileTimeIdAdapter { MinutesPerInterval = 15 });
        }

        [Fact]
        public void ConfigurationAndTrendDataAreReadBackFromZipMedia()
        {
            var pump = Guid.NewGuid();
            var fan = Guid.NewGuid();
            var file = Path.Combine(folder, "card.zip");
            // The card was written with quarter-hour files; the reader learns that from the card.
            var writer = Media(new MediaFileTimeIdAdapter { MinutesPerInterval = 15 });
            writer.SetFileReference(file, false);
            var writing = new MediaDataAdapter(writer);
            writing.WriteConfigData(new List<Record> { new Transducer { Id = Guid.NewGuid(), Name = "Probe 8mm", ScaleFactor = 200f } }.ToStream());
            writing.WriteCrashData(Start.AddMinutes(30), CrashFileTypes.FastTrend, new List<Record> { Trend(pump, 30, 4.0, 5.0) }.ToStream(), string.Empty);
            writing.WriteCrashData(Start, CrashFileTypes.FastTrend, new List<Record> { Trend(pump, 0, 1.0, 2.0, 3.0), Trend(fan, 0, 9.0) }.ToStream(), string.Empty);
            writer.Close();

            var readerFileTime = new MediaFileTimeIdAdapter();
            var reader = Media(readerFileTime);
            reader.SetFileReference(file, true);
            var media = new MediaDataAdapter(reader);

            Assert.Equal(15, readerFileTime.MinutesPerInterval);
            var transducer = Assert.IsType<Transducer>(Assert.Single(media.GetConfiguration()));
            Assert.Equal("Probe 8mm", transducer.Name);
            Assert.Equal(200f, transducer.ScaleFactor);
            var trends = media.GetFtFileContents(new List<Guid> { pump }, Start, Start.AddHours(1), new CancellationTokenSource());
            Assert.All(trends, t => Assert.Equal(pump, t.Id));
            Assert.Equal(new[] { 1.0, 2.0, 3.0, 4.0, 5.0 }, trends.SelectMany(t => t.GetAll()).Select(v => v.DataValue));
            reader.Close();
        }

        [Fact]
        public void ACompressedTrendWithoutAFileTimeHoldsAllItsValuesAndAnEmptyOneHasNoPlotValues()
        {
            // Without a file time there is no interval to split at: the one record holds them all.
            var values = new[] { 1.0, 2.0, 3.0 }.Select((v, i) => new NormevexValue(Start.AddSeconds(10 * i), v, (uint)DataStatus.Valid)).ToList();
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, new FastTrendCompressedData(Guid.NewGuid(), values, null).GetAll().Select(v => v.DataValue));

            NormevexValue last = null;
            var empty = new FastTrendCompressedData(Guid.NewGuid(), new List<NormevexValue>(), null);
            Assert.Empty(empty.GetRange(Start, Start.AddHours(1), DataRetrievalAlgorithm.PlotValues, 0f, ref last));
        }
    }
}
