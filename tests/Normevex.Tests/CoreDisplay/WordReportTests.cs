using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using Normevex.CoreDisplay.Reports;
using Xunit;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Word report: plot images and value tables are written into a .docx, each cms: link held in a
    /// comment; reading the document back lists those links with the size of the picture that
    /// follows them (padded by 10%), none for attribute links, and 800 x 800 where no picture follows.
    /// </summary>
    public class WordReportTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "nvx-report-" + Guid.NewGuid().ToString("N") + ".docx");

        public void Dispose()
        {
            File.Delete(file);
        }

        private static Stream Image()
        {
            return new MemoryStream(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
        }

        [Fact]
        public void ReportHoldsImagesAndTableAndReadsBackItsLinks()
        {
            const string plot = "cms:rel#!#Plant/Compressor/Brg 1 X?type=Spectrum";
            const string speed = "cms:rel#!#Plant/Compressor?attribute=Speed";
            const string overall = "cms:rel#!#Plant/Compressor/Brg 1 Y";
            string plotId;
            using (var writer = new OpenXmlReportTemplateWriter(file, true))
            {
                plotId = writer.Write(plot, Image(), false, 200, 100);
                Assert.Equal(string.Empty, writer.Write(string.Empty, Image(), true));
                writer.WriteTable().WriteRow("Brg 1", new[] { speed, overall });
            }

            using (var doc = WordprocessingDocument.Open(file, false))
            {
                var body = doc.MainDocumentPart.Document.Body;
                Assert.Equal(2, doc.MainDocumentPart.ImageParts.Count());
                Assert.Single(body.Descendants<SectionProperties>());
                // Unique picture ids, section properties last in the body, each table with its
                // properties and grid, and paragraph properties ahead of the runs.
                Assert.Empty(new OpenXmlValidator(FileFormatVersions.Office2010).Validate(doc));
                var rows = body.Descendants<Table>().Single().Elements<TableRow>().Select(r => r.InnerText).ToList();
                Assert.Equal(new[] { "MeasurementValue", "Brg 1T T" }, rows);
            }

            using (var reader = new OpenXmlReportReader(file))
            {
                var links = reader.ToList();
                Assert.Equal(new[] { plot, speed, overall }, links.Select(l => l.Item2));
                Assert.Equal(plotId, links[0].Item1);
                Assert.Equal(220f, links[0].Item3, 3);
                Assert.Equal(110f, links[0].Item4, 3);
                Assert.Equal(Tuple.Create(0f, 0f), Tuple.Create(links[1].Item3, links[1].Item4));
                Assert.Equal(Tuple.Create(800f, 800f), Tuple.Create(links[2].Item3, links[2].Item4));
            }
        }
    }
}
