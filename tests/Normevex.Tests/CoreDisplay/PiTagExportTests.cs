using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Normevex.Core.Domain.CMS;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.DataExporters;
using Normevex.CoreDisplay.ViewModels;
using OSIsoft.AF.PI;
using Xunit;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// PI tag export: the SETPOINT points of one rack, written as a tab-separated list; status,
    /// diagnostic and non-compressing points and other racks' points are left out.
    /// </summary>
    public class PiTagExportTests
    {
        private static SetpointTagInformation Tag(string name, string instrumentTag, int compressing, string source = "SETPOINT")
        {
            return new SetpointTagInformation(string.Empty, Guid.NewGuid(), Guid.Empty, name, new Dictionary<string, object>())
            {
                SetpointTagName = name,
                InstrumentTag = instrumentTag,
                Source = source,
                IsCompressing = compressing,
                PointType = SetpointPointType.Float32,
                EngineeringUnits = "mm/s"
            };
        }

        [Fact]
        public void ExportsOnlyTheRacksCompressingValueTags()
        {
            var server = new PIServers()["piexport-" + Guid.NewGuid().ToString("N")];
            var manager = new PiTagManager(Encoding.Default.CodePage);
            manager.CreatePiPoints(server, new List<SetpointTagInformation>
            {
                Tag("RACK1.1.1.Direct", "RACK1.1.1.Direct", 1),
                Tag("RACK1.1.1.Quality", "RACK1.1.1.Quality", 1),
                Tag("RACK1.1.Status.Bus", "RACK1.1.Status.Bus", 1),
                Tag("RACK1.2.1.Gap.Voltage", "RACK1.2.1.Gap.Voltage", 1),
                Tag("RACK1.1.2.Old", "RACK1.1.2.Old", 0),
                Tag("RACK2.1.1.Direct", "RACK2.1.1.Direct", 1),
                Tag("RACK1.1.3.Other", "RACK1.1.3.Other", 1, "OTHER")
            });

            var file = Path.Combine(Path.GetTempPath(), "piexport-" + Guid.NewGuid().ToString("N"), "tags.txt");
            try
            {
                var exporter = new PiTagExporter(server, new InstrumentResolver(), Encoding.Default.CodePage);
                string text;
                using (var stream = exporter.ExportPiTagInformation(file, "RACK1"))
                using (var reader = new StreamReader(stream, Encoding.Unicode))
                {
                    text = reader.ReadToEnd();
                }

                var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(2, lines.Length); // the header and the one kept point
                Assert.Contains("RACK1.1.1.Direct", lines[1].Split('\t'));
                Assert.Contains("mm/s", lines[1].Split('\t'));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(file), true);
            }
        }
    }
}
