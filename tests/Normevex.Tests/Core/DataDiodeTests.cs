using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Setpoint.Core.Model;
using Setpoint.Core.Service.Adapter.DataDiode;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Data diode: the sending side writes the rack configuration and batches of rack snapshots
    /// into a folder per rack; the receiving side reads that folder as if it were the rack: the
    /// configuration, then the snapshots in sequence order, each batch file once.
    /// </summary>
    public class DataDiodeTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-diode-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static SnapshotRecord Snapshot(ulong sequence, Guid pump, double value)
        {
            var time = Start.AddSeconds(sequence);
            return new SnapshotRecord
            {
                Id = Guid.NewGuid(), SequenceId = sequence, SnapshotTime = time,
                SnapshotRecords = new List<Record> { new FastTrendData(pump, new List<NormevexValue> { new NormevexValue(time, value, (uint)DataStatus.Valid) }) },
            };
        }

        [Fact]
        public void TheReceivingSideReadsTheConfigurationAndSnapshotsTheSendingSideWrote()
        {
            var root = Path.Combine(folder, "Diode");
            var pump = Guid.NewGuid();
            var writer = new DataDiodeBufferedDataWriter(root, "127.0.0.1");
            writer.Initialize("rack1");
            writer.WriteConfiguration("rack1", new List<Record> { new Transducer { Id = Guid.NewGuid(), Name = "Probe 8mm", ScaleFactor = 200f } }, Start);
            writer.WriteData("rack1", new List<SnapshotRecord> { Snapshot(10, pump, 3.0) }, "10");
            writer.WriteData("rack1", new List<SnapshotRecord> { Snapshot(2, pump, 1.0), Snapshot(3, pump, 2.0) }, "2-3");

            var rack = new DataDiodeFileStreamReader(root, "127.0.0.1", DataDiodeBufferedDataWriter.ConfigurationFileName,
                DataDiodeBufferedDataWriter.FileExtension, DataDiodeBufferedDataWriter.SnapshotsDirectoryName);

            Assert.Equal("Probe 8mm", Assert.IsType<Transducer>(Assert.Single(rack.GetConfig())).Name);
            // An empty queue starts reading the folder in the background; each batch file read is
            // deleted, and the count shows once the folder is empty.
            Assert.Equal(0, rack.GetBufferedDataCount(Start));
            Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(writer.SnapshotsPath).Length == 0, TimeSpan.FromSeconds(20)));
            Assert.Equal(3, rack.GetBufferedDataCount(Start));
            var snapshots = rack.GetBufferedData(Start, Start.AddHours(1), 1);
            Assert.Equal(new ulong[] { 2, 3, 10 }, snapshots.Select(s => s.SequenceId));
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, snapshots.SelectMany(s => s.SnapshotRecords).Cast<FastTrendData>().SelectMany(f => f.GetAll()).Select(v => v.DataValue));
            Assert.Empty(rack.GetBufferedData(Start, Start.AddHours(1), 10));
        }

        [Fact]
        public void AMissingConfigurationIsEmptyAnUnreadableBatchIsDroppedAndAnEmptyBatchIsRefused()
        {
            var root = Path.Combine(folder, "Diode");
            var pump = Guid.NewGuid();
            var writer = new DataDiodeBufferedDataWriter(root, "127.0.0.1");
            writer.Initialize("rack1");
            writer.WriteData("rack1", new List<SnapshotRecord> { Snapshot(5, pump, 5.0) }, "5");
            File.WriteAllBytes(Path.Combine(writer.SnapshotsPath, "4_4." + DataDiodeBufferedDataWriter.FileExtension), new byte[] { 0xFF, 0xFF, 0x07, 0x01 });

            var rack = new DataDiodeFileStreamReader(root, "127.0.0.1", DataDiodeBufferedDataWriter.ConfigurationFileName,
                DataDiodeBufferedDataWriter.FileExtension, DataDiodeBufferedDataWriter.SnapshotsDirectoryName);

            Assert.Empty(rack.GetConfig());
            rack.GetBufferedDataCount(Start);
            Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(writer.SnapshotsPath).Length == 0, TimeSpan.FromSeconds(20)));
            Assert.Equal(new ulong[] { 5 }, rack.GetBufferedData(Start, Start, 10).Select(s => s.SequenceId));
            Assert.Throws<InvalidOperationException>(() => writer.WriteData("rack1", new List<SnapshotRecord>(), "none"));
        }

        [Fact]
        public void ABatchIsStillReadBesideAFileWhoseNameHasNoSequenceId()
        {
            var root = Path.Combine(folder, "Diode");
            var writer = new DataDiodeBufferedDataWriter(root, "127.0.0.1");
            writer.Initialize("rack1");
            writer.WriteData("rack1", new List<SnapshotRecord> { Snapshot(5, Guid.NewGuid(), 5.0) }, "5");
            File.WriteAllBytes(Path.Combine(writer.SnapshotsPath, "copy." + DataDiodeBufferedDataWriter.FileExtension), new byte[0]);

            var rack = new DataDiodeFileStreamReader(root, "127.0.0.1", DataDiodeBufferedDataWriter.ConfigurationFileName,
                DataDiodeBufferedDataWriter.FileExtension, DataDiodeBufferedDataWriter.SnapshotsDirectoryName);

            rack.GetBufferedDataCount(Start);
            Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(writer.SnapshotsPath).Length == 0, TimeSpan.FromSeconds(20)));
            Assert.Equal(new ulong[] { 5 }, rack.GetBufferedData(Start, Start, 10).Select(s => s.SequenceId));
        }
    }
}
