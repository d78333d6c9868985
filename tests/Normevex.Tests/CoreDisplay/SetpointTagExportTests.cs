using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Moq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Adapter;
using Normevex.CoreDisplay.ViewModels;
using Xunit;
using Module = Normevex.Core.Domain.Module;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Historian tag export: a tag file starts with its header and the service's status point;
    /// each rack's configuration then appends the rack's status point, named by the rack alias
    /// when one is given and otherwise by the rack's system record.
    /// </summary>
    public class SetpointTagExportTests
    {
        private static List<Record> Rack(string name)
        {
            var module = new Module { Id = Guid.NewGuid(), SlotNumber = 1 };
            return new List<Record> { module, new SystemRecord { Id = Guid.NewGuid(), ModuleId = module.Id, RackName = name } };
        }

        [Fact]
        public void TheFileHoldsTheServiceStatusThenEachRacksStatusPoint()
        {
            var file = Path.Combine(Path.GetTempPath(), "nvx-tags-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                var exporter = new SetpointTagExporter(new InstrumentResolver(), Encoding.Default.CodePage);
                exporter.ExportHeader(file);
                exporter.ExportInformation(file, Rack("RACK1"), string.Empty);
                exporter.ExportInformation(file, Rack("RACK2"), "NorthHall");
                exporter.ExportInformation(file, new List<Record>(), string.Empty);

                var lines = File.ReadAllLines(file, Encoding.Default).Where(l => l.Length > 0).ToList();
                Assert.Equal(4, lines.Count);
                Assert.Contains(SetpointTagExporter.GetServiceTagName(Environment.MachineName), lines[1]);
                Assert.Contains("RACK1.Instrument.Status.0", lines[2]);
                Assert.Contains("NorthHall.Instrument.Status.0", lines[3]);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void AnInterestingnessPointIsAPercentFromZeroToOneHundred()
        {
            // A 0-500 measurement with a waveform, and its interestingness point, named with the
            // measurement's index last as the tag map names it.
            var measurement = new Measurement { Id = Guid.NewGuid(), Minimum = 0, Maximum = 500 };
            var records = new List<Record> { measurement, new Waveform { Id = Guid.NewGuid(), MeasurementId = measurement.Id } };
            All.AllStores = new Dictionary<Stores, IStore> { [Stores.Templates] = new Mock<IStore>().Object };
            try
            {
                var info = new SetpointTagExporter(new InstrumentResolver(), Encoding.Default.CodePage)
                    .GetDefaultAttributes(measurement.Id, "RACK1.1.1.Interestingness.0", "RACK1.1.1.Interestingness.0", records);

                Assert.Equal(100f, info.Span);
                Assert.Equal("%", info.EngineeringUnits);
            }
            finally
            {
                All.AllStores = null;
            }
        }
    }
}
