/*
 * Attaches a Word comment holding given text to an existing run. It adds the comment to the
 * comments part, surrounds the run with range start and end markers carrying the same id, and
 * appends a reference run to the run's parent. The constructor does all of this, and Id exposes
 * the assigned id.
 */
#region

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Linq;

#endregion

namespace Normevex.Client.CMS.Reports
{
    public class ReportComment
    {
        private readonly WordprocessingDocument doc;
        public string Id { get; }

        public ReportComment(WordprocessingDocument doc, Run run, string uri)
        {
            this.doc = doc;
            Id = AddComment(run, uri);
        }

        /// <summary>
        /// The run must already have a parent, since the markers and the reference run are inserted
        /// relative to it.
        /// </summary>
        private string AddComment(Run run, string text)
        {
            var comments = doc.MainDocumentPart.WordprocessingCommentsPart;
            var id = AddComment(comments, text);

            var prevParent = run.Parent;

            // Start and end markers bracket exactly this run, so Word highlights only its content.
            prevParent.InsertBefore(new CommentRangeStart() { Id = id }, run);

            prevParent.InsertAfter(new CommentRangeEnd() { Id = id }, run);
            // The reference run goes at the end of the parent, not directly after the range end.
            prevParent.AppendChild(GenerateCommentReferenceRun(id.Value));

            return id.Value;
        }

        private Run GenerateCommentReferenceRun(string id)
        {
            var commentReferenceRun = new Run() { RsidRunAddition = (HexBinaryValue)"00090B0D" };

            var runProp = new RunProperties();
            var commentReferenceRunStyle = new RunStyle() { Val = "CommentReference" };
            runProp.Append(commentReferenceRunStyle);

            var commentReference = new CommentReference() { Id = id };

            commentReferenceRun.Append(runProp);
            commentReferenceRun.Append(commentReference);

            return commentReferenceRun;
        }
        private StringValue AddComment(WordprocessingCommentsPart comments, string text)
        {
            // The id is the current number of comments: with none the first gets "0", and with
            // three present the next gets "3".
            var id = new StringValue(comments.Comments.Count().ToString());
            var comment = new Comment() { Id = id, Author = "Setpoint" };

            var commentParaContent = new ParagraphProperties();
            var commentParaStyle = new ParagraphStyleId() { Val = "CommentText" };
            commentParaContent.Append(commentParaStyle);

            // The comment paragraph begins with an annotation mark run, followed by the text run.
            comment.Append(new Paragraph(commentParaContent, GenerateAnnotationMarkRun(),
                new Run(new Text(text))));

            comments.Comments.Append(comment);

            return id;
        }

        private Run GenerateAnnotationMarkRun()
        {
            var annotationMarkRun = new Run();

            var runProp = new RunProperties();
            var annotationMarkStyle = new RunStyle() { Val = "CommentReference" };
            runProp.Append(annotationMarkStyle);

            var annotationRef = new AnnotationReferenceMark();

            annotationMarkRun.Append(runProp);
            annotationMarkRun.Append(annotationRef);

            return annotationMarkRun;
        }
    }
}
