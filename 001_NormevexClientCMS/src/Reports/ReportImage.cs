/*
 * Embeds a JPEG stream into a Word document as an inline picture, placed in a new paragraph at the
 * end of the body. An optional ReportComment can be attached to the picture. Write stores the
 * bytes in a new image part and passes that part's relationship id to AddImageToBody.
 * AddImageToBody builds the drawing markup, inserts the paragraph and returns the run. Write then
 * uses that run to build the comment.
 */
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using Pictures = DocumentFormat.OpenXml.Drawing.Pictures;
using Wordprocessing = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PageSize = DocumentFormat.OpenXml.Wordprocessing.PageSize;

namespace Normevex.Client.CMS.Reports {
	public class ReportImage {
		private readonly WordprocessingDocument doc;

		public ReportImage(WordprocessingDocument doc) {
			this.doc = doc;
		}

		/// <summary>
		/// Width and height are in pixels and are converted to EMUs later. Returns the
		/// ReportComment Id when uri is non-empty, otherwise an empty string.
		/// </summary>
		public string Write(string uri, Stream image, bool isOnePlotPerPage, long width = 600, long height = 400) {
			var imagePart = doc.MainDocumentPart.AddImagePart(ImagePartType.Jpeg);
			// FeedData reads from the stream's current position, so the caller must not have
			// consumed the stream already.
			imagePart.FeedData(image);

			// Insert the picture into the body of the Word file and get its run back.
			var run = AddImageToBody(doc, doc.MainDocumentPart.GetIdOfPart(imagePart), uri, isOnePlotPerPage, width, height);

			if (!string.IsNullOrEmpty(uri)) {
				var comment = new ReportComment(doc, run, uri);
				return comment.Id;
			}

			return string.Empty;
		}

		private Run AddImageToBody(WordprocessingDocument wordDoc, string relationshipId, string path, bool isOnePlotPerPage,
			long width, long height) {

			// Define the reference of the image.

			var cx = (long)(width * 9525f);
			// 9525 EMUs make one pixel at 96 DPI, so 600 by 400 pixels becomes 5,715,000 by
			// 3,810,000 EMUs. cx and cy feed both the inline extent and the shape transform, which
			// must agree.
			var cy = (long)(height * 9525f);
			// Takes one above the largest existing DocProperties id, so ids 1 and 3 give 4 and a
			// document with none gives 1. This keeps each drawing's id unique.
			var docPropertiesId = wordDoc.MainDocumentPart.Document.Descendants<Wordprocessing.DocProperties>()
				.Select(p => p.Id != null ? p.Id.Value : 0U).DefaultIfEmpty(0U).Max() + 1U;
			// PageSize is measured in twentieths of a point, so 16840 is 842 points. These values
			// are used only when isOnePlotPerPage is set.
			UInt32Value w = 16840; // A3
			UInt32Value h = 12070;

			var run = new Run(
				new Drawing(
					new Wordprocessing.Inline(
						new Wordprocessing.Extent() { Cx = cx, Cy = cy },
						new Wordprocessing.EffectExtent() { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
						new Wordprocessing.DocProperties() { Id = (UInt32Value)docPropertiesId, Name = "Picture 1", Title = path, Description = relationshipId },
						new Wordprocessing.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks() { NoChangeAspect = true }),
						new A.Graphic(
							new A.GraphicData(new Pictures.Picture(
									new Pictures.NonVisualPictureProperties(
										new Pictures.NonVisualDrawingProperties() { Id = (UInt32Value)0U, Name = "New Bitmap Image.jpg", Description = path },
										new Pictures.NonVisualPictureDrawingProperties()),
									new Pictures.BlipFill(
										new A.Blip(
											new A.BlipExtensionList(
												new A.BlipExtension() { Uri = "{28A0092B-C50C-407E-A947-70E740481C1C}" }
											)
										) { Embed = relationshipId, CompressionState = A.BlipCompressionValues.Print },
										new A.Stretch(
											new A.FillRectangle()
										)
									),
									new Pictures.ShapeProperties(
										new A.Transform2D(
											new A.Offset() { X = 0L, Y = 0L },
											new A.Extents() { Cx = cx, Cy = cy }),
										new A.PresetGeometry(
											new A.AdjustValueList()
										) { Preset = A.ShapeTypeValues.Rectangle }

									)
								)
							) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }
						)
					) {
						DistanceFromTop = (UInt32Value)0U,
						DistanceFromBottom = (UInt32Value)0U,
						DistanceFromLeft = (UInt32Value)0U,
						DistanceFromRight = (UInt32Value)0U,
						EditId = "50D07946"
					})
			);

			var body = wordDoc.MainDocumentPart.Document.Body;
			var paragraph = new Paragraph(run);
			// A body-level SectionProperties must stay the body's last child, so the paragraph
			// goes in front of it when one is present.
			var bodySectionProperties = body.LastChild as SectionProperties;
			if (bodySectionProperties != null) {
				body.InsertBefore(paragraph, bodySectionProperties);
			} else {
				body.AppendChild(paragraph);
			}
			// Section properties inside a paragraph's properties end a section at that paragraph,
			// giving the pages up to it this landscape size. PrependChild keeps the
			// ParagraphProperties ahead of the run, as the schema requires.
			if (isOnePlotPerPage) {
				paragraph.PrependChild(new ParagraphProperties(
					new SectionProperties(
						// New PageSize settings
						new PageSize() { Width = w, Height = h, Orient = PageOrientationValues.Landscape })));
			}

			return run;
		}
	}
}
