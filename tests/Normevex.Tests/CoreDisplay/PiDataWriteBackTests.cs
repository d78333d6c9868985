using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.ViewModels;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Writing buffered data back to PI: the PI data writer maps the rack's records to the points
    /// the AF manager made for them and writes fast trend values there, which read back through the
    /// AF provider at their times.
    /// </summary>
    public class PiDataWriteBackTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-piw-" + Guid.NewGuid().ToString("N"));
        private readonly string server = "piw-" + Guid.NewGuid().ToString("N");
        private readonly SystemRecord rack = new SystemRecord { Id = Guid.NewGuid(), RackName = "RACK4" };
        private readonly DateTime first = DateTime.UtcNow.AddMinutes(-10);

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static FastTrendData Trend(Guid id, params Tuple<DateTime, double>[] values)
        {
            return new FastTrendData(id, values.Select(v => new NormevexValue(v.Item1, v.Item2, (uint)DataStatus.Valid)).ToList());
        }

        private object ReadBack(SetpointPiAFManager manager, DateTime time)
        {
            var rackElement = manager.TestDatabase.Elements["InstrumentRoot"].Elements.Single().Elements["RACK4"];
            var provider = new AFProvider(null, null, null, null, null);
            Assert.True(provider.Connect(new Database { ServerName = server, DatabaseName = "Setpoint", Type = DatabaseType.OSIPI }));
            return provider.GetAttributeValue(rackElement.Id(), "RackStatus", time);
        }

        [Fact]
        public void BufferedRackValuesAreWrittenToItsPointAndReadBackAtTheirTimes()
        {
            var manager = AFStructureTests.ConfigureRack(folder, server, rack, out _);
            var writer = new PiAFDataWriter(new InstrumentResolver(), Encoding.Default.CodePage);
            writer.Initialize(server);
            writer.WriteConfiguration(new List<Record> { rack }, DateTime.UtcNow, true);

            writer.AppendData(writer.DatabaseName, CrashFileTypes.FastTrend,
                new List<Record> { Trend(rack.Id, Tuple.Create(first, 7.0), Tuple.Create(first.AddMinutes(5), 9.0)) },
                new Range<DateTime>(first, first.AddMinutes(5)), string.Empty);

            Assert.Equal(7.0, Convert.ToDouble(ReadBack(manager, first.AddMinutes(1))));
            Assert.Equal(9.0, Convert.ToDouble(ReadBack(manager, first.AddMinutes(6))));
        }

        [Fact]
        public void NothingIsWrittenBeforeTheConfigurationOrForRecordsWithoutAPoint()
        {
            var manager = AFStructureTests.ConfigureRack(folder, server, rack, out _);
            var writer = new PiAFDataWriter(new InstrumentResolver(), Encoding.Default.CodePage);
            writer.Initialize(server);
            writer.WriteData(string.Empty, CrashFileTypes.FastTrend, new List<Record> { Trend(rack.Id, Tuple.Create(first, 5.0)) }, first, first, string.Empty);

            writer.WriteConfiguration(new List<Record> { rack }, DateTime.UtcNow, true);
            writer.WriteData(string.Empty, CrashFileTypes.FastTrend, new List<Record> { Trend(Guid.NewGuid(), Tuple.Create(first.AddMinutes(2), 8.0)) }, first, first, string.Empty);

            Assert.Null(ReadBack(manager, first.AddMinutes(3)));
        }
    }
}
