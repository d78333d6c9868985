/*
 * Inserts a blank paragraph with no runs into a WordprocessingDocument's body as vertical space,
 * ahead of the body's final section properties. The constructor only stores the document; each
 * Append call builds and inserts one new paragraph.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Normevex.CoreDisplay.Reports
{
    public class ReportWhiteSpace
    {

        private WordprocessingDocument doc;
        public ReportWhiteSpace(WordprocessingDocument doc)
        {
            this.doc = doc;
        }
        public void Append()
        {
            // The paragraph goes before the body's closing section properties, which must stay
            // last.
            var body = doc.MainDocumentPart.Document.Body;
            body.InsertBefore(GenerateParagraph(), body.LastChild as SectionProperties);
        }
         private Paragraph GenerateParagraph()
        {
            // The paragraph holds only properties and no runs, so it renders as an empty line.
            Paragraph paragraph = new Paragraph() { RsidParagraphAddition = "00282AAA", RsidParagraphProperties = "00BF5973", RsidRunAdditionDefault = "00282AAA" };

            ParagraphProperties paragraphProperties = new ParagraphProperties();
            SpacingBetweenLines spacingBetweenLines = new SpacingBetweenLines() { Line = "240", LineRule = LineSpacingRuleValues.Auto, Before = "100", BeforeAutoSpacing = true, After = "100", AfterAutoSpacing = true };

            ParagraphMarkRunProperties paragraphMarkRunProperties = new ParagraphMarkRunProperties();
            RunFonts runFonts = new RunFonts() { EastAsia = "Times New Roman", ComplexScriptTheme = ThemeFontValues.MajorBidi };
            // Sizes are in half-points: 22 gives the empty paragraph mark 11 pt for complex-script
            // text.
            FontSizeComplexScript fontSizeComplexScript = new FontSizeComplexScript() { Val = "22" };

            paragraphMarkRunProperties.Append(runFonts);
            paragraphMarkRunProperties.Append(fontSizeComplexScript);

            paragraphProperties.Append(spacingBetweenLines);
            paragraphProperties.Append(paragraphMarkRunProperties);

            paragraph.Append(paragraphProperties);

            return paragraph;
        }
    }
}
