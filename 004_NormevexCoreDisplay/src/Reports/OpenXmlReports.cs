/*
 * Reads and writes Word documents whose comments starting with "cms:" mark content slots.
 * OpenXmlReportBase finds the first element of a given type after a comment's range start. The
 * reader enumerates those comments and yields each id, the comment text and a pixel size taken
 * from the nearest drawing extents. The template writer opens or creates a package, makes sure it
 * has a body and a comments part, and passes images and tables to ReportImage and ReportTable.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Client.CMS.Reports;
namespace Normevex.CoreDisplay.Reports
{
    public class OpenXmlReportBase
    {
        /// <summary>
        /// Drawing sizes are in EMUs, with 914400 per inch; at 96 pixels per inch that gives 9525
        /// per pixel.
        /// </summary>
        public const Single EMU_Per_Pixel = 9525f;
        protected WordprocessingDocument doc;
        protected T FindSiblingElement<T>(string comment_id) where T: OpenXmlElement
        {
            var crs = FindStart(comment_id);
            T res = null;
            if (crs != null)
            {
                res = FindSibling<T>(crs);
            }
            return res;
        }
        public CommentRangeStart FindStart(string id)
        {
            // Returns null when no comment range start carries the id.
            return doc.MainDocumentPart.Document.Descendants<CommentRangeStart>().FirstOrDefault(crs => crs.Id.Value == id);
        }
        protected T FindSibling<T>(CommentRangeStart commentRangeStart) where T: OpenXmlElement
        {
            // Checks the siblings after the range start in order. Only each sibling's descendants
            // are searched, not the sibling itself, and the search stops at the first match.
            var relative = commentRangeStart.NextSibling();
            T res = null;
            while (res == null && relative != null)
            {
                res = relative.Descendants<T>().FirstOrDefault();
                relative = relative.NextSibling();
            }
            return res;
        }
    }
    public class OpenXmlReportReader: OpenXmlReportBase, IEnumerable<Tuple<string, string, Single, Single>>, IDisposable
    {
        public OpenXmlReportReader(string file)
        {
            doc = WordprocessingDocument.Open(file, false);
        }
        public void Dispose()
        {
            if (doc != null)
            {
                doc.Dispose();
                doc = null;
            }
        }
        public IEnumerator<Tuple<string, string, Single, Single>> GetEnumerator()
        {
            var css = from c in doc.MainDocumentPart.WordprocessingCommentsPart.Comments.ChildElements
                      select c as Comment;
            foreach (var cs in css)
            {
                if (cs.InnerText.StartsWith("cms:"))
                {
                    var resolver = cs.InnerText;
                    var dimensions = new Tuple<Single, Single>(0, 0);
                    // Slots whose text contains "attribute" skip the size lookup and report 0 by
                    // 0.
                    if (!resolver.Contains("attribute"))
                    {
                        dimensions = GetDimensions(cs.Id.Value);
                    }
                    yield return new Tuple<string, string, Single, Single>(cs.Id.Value, resolver, dimensions.Item1, dimensions.Item2);
                }
            }
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        private Tuple<Single, Single> GetDimensions(string comment_id)
        {
            var ext = FindSiblingElement<Extents>(comment_id);
            if (ext != null)
            {
                // Converts to pixels and adds 10 percent. For example, a Cx of 3810000 EMU gives
                // 400 px, which becomes 440.
                return new Tuple<Single, Single>((long)ext.Cx / EMU_Per_Pixel * 1.1f, (long)ext.Cy / EMU_Per_Pixel * 1.1f);
            }
            // When no extents follow the comment, the size falls back to 800 by 800.
            return new Tuple<Single, Single>(800, 800);
        }
    }
    public class OpenXmlReportTemplateWriter : OpenXmlReportBase, IDisposable
    {
        public OpenXmlReportTemplateWriter(string file, bool overwrite = false)
        {

            // An existing file is edited in place unless overwrite is set; otherwise Create builds
            // a fresh package at the path.
            if (File.Exists(file) && !overwrite)
            {
                doc = WordprocessingDocument.Open(file, true);
            }
            else
            {
                doc = WordprocessingDocument.Create(file, WordprocessingDocumentType.Document);
            }
            // A new package gets a main part with an empty body, and any package without a
            // comments part gets an empty one.
            InitializeDocument();
        }
        public string Write(string uri, Stream image, bool isOnePlotPerPage, long width = 400, long height = 400)
        {
            return new ReportImage(doc).Write(uri, image, isOnePlotPerPage, width, height);
        }
        public ReportTable WriteTable(string header = "Measurement,Value")
        {
            return new ReportTable(doc, header);
        }
        public void Dispose()
        {
            // The trailing white space is appended while the package is still open, because it is
            // disposed on the next line.
            new ReportWhiteSpace(doc).Append();
            doc.Dispose();
        }
        private void InitializeDocument()
        {
            if (doc.MainDocumentPart == null)
            {
                MainDocumentPart mainPart = doc.AddMainDocumentPart();
                Body body = new Body();
                mainPart.Document = new Document();
                mainPart.Document.AppendChild(body);
            }
            if (doc.MainDocumentPart.GetPartsCountOfType<WordprocessingCommentsPart>() == 0)
            {
                var commentsPart = doc.MainDocumentPart.AddNewPart<WordprocessingCommentsPart>();
                commentsPart.Comments = new Comments();
            }
        }
    }
}
