/*
 * Wraps a Word package for report output: it opens or creates the file, makes sure the main part,
 * body and comments part exist, and hands out image and table writers bound to the same package.
 * Disposing the writer disposes the package.
 */
#region

using CsvHelper;
using CsvHelper.Configuration;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Normevex.Client.CMS.Technology;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Body = DocumentFormat.OpenXml.Wordprocessing.Body;
using Path = System.IO.Path;
using Point = System.Drawing.Point;

#endregion

namespace Normevex.Client.CMS.Reports
{
    public sealed class OpenXmlReportTemplateWriter : IDisposable
    {
        private readonly WordprocessingDocument doc;

        /// <summary>
        /// Word measures drawings in EMUs: 914400 per inch at 96 pixels per inch gives 9525 per
        /// pixel.
        /// </summary>
        public const float EmuPerPixel = 9525;

        public OpenXmlReportTemplateWriter(String file, bool overwrite = false)
        {
            // An existing file is opened for editing unless overwrite is set. Otherwise a new
            // document package is created at the path.
            if (File.Exists(file) && !overwrite)
                doc = WordprocessingDocument.Open(file, true);
            else
                doc = WordprocessingDocument.Create(file, WordprocessingDocumentType.Document);

            InitializeDocument();
        }

        public String Write(String uri, Stream image, bool isOnePlotPerPage, long width = 400L, long height = 400L)
        {
            return new ReportImage(doc).Write(uri, image, isOnePlotPerPage, width, height);
        }

        /// <summary>
        /// The header is one comma-separated string, defaulting to two columns.
        /// </summary>
        public ReportTable WriteTable(String header = "Measurement,Value")
        {
            return new ReportTable(doc, header);
        }

        public void Dispose()
        {
            doc.Dispose();
        }

        /// <summary>
        /// Ensures an empty document with a body exists, so writers can append content to it.
        /// </summary>
        private void InitializeDocument()
        {
            if (doc.MainDocumentPart == null)
            {
                var mainDocumentPart = doc.AddMainDocumentPart();
                mainDocumentPart.Document = new Document();
                mainDocumentPart.Document.AppendChild(new Body());
            }


            // A comments part is added when missing, because ReportComment reads
            // WordprocessingCommentsPart directly.
            if (!doc.MainDocumentPart.GetPartsOfType<WordprocessingCommentsPart>().Any())
            {
                var wordprocessingCommentsPart = doc.MainDocumentPart.AddNewPart<WordprocessingCommentsPart>();
                wordprocessingCommentsPart.Comments = new Comments();
            }
        }
    }
}
