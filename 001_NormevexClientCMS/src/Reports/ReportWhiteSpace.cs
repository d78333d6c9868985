/*
 * Appends an empty, styled paragraph to the end of a Word document body so that a report gets
 * vertical space between its blocks. The constructor captures the open document. Append builds the
 * paragraph through GenerateParagraph and adds it, so each call adds one more blank line.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Normevex.Client.CMS.Reports;

public class ReportWhiteSpace(WordprocessingDocument doc)
{
    public void Append()
    {
        // The null-forgiving operators do no checking, so this throws if the document has no main
        // part or body.
        doc.MainDocumentPart!.Document.Body!.AppendChild(GenerateParagraph());
    }

    private Paragraph GenerateParagraph()
    {
        var parapgraph = new Paragraph
        {
            RsidParagraphAddition = "00282AAA",
            RsidParagraphProperties = "00BF5973",
            RsidRunAdditionDefault = "00282AAA"
        };

        var paragraphProperties1 = new ParagraphProperties();
        // With no line rule set, 240 means single spacing. The auto-spacing flags let Word replace
        // the 100-twip before and after values with its own spacing.
        var spacingBetweenLines1 = new SpacingBetweenLines
        {
            Line = "240", Before = "100", BeforeAutoSpacing = true, After = "100", AfterAutoSpacing = true
        };

        var paragraphMarkRunProperties1 = new ParagraphMarkRunProperties();
        var runFonts1 = new RunFonts { EastAsia = "Times New Roman", ComplexScriptTheme = ThemeFontValues.MinorHighAnsi };
        // The size is in half-points, so 22 means 11 pt. It applies only to the paragraph mark,
        // because the paragraph holds no runs.
        var fontSizeComplexScript1 = new FontSizeComplexScript { Val = "22" };

        paragraphMarkRunProperties1.Append(runFonts1);
        paragraphMarkRunProperties1.Append(fontSizeComplexScript1);

        paragraphProperties1.Append(spacingBetweenLines1);
        paragraphProperties1.Append(paragraphMarkRunProperties1);

        parapgraph.Append(paragraphProperties1);

        return parapgraph;
    }
}
