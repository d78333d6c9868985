/*
 * Builds a Word table in an open WordprocessingDocument's body and fills it with rows of text
 * cells. The constructor first lays down a blank spacing paragraph, then a table whose grid
 * columns and first row come from a comma-separated header string. Later calls add rows to that
 * same table. Row methods build their cells through AddCellAndWidth, which can show a placeholder
 * letter in each run and pass the real text to ReportComment instead. Rows, cells and paragraphs
 * made here carry fixed revision ids.
 */
using System;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Normevex.Client.CMS.Reports;

namespace Normevex.CoreDisplay.Reports
{
    public class ReportTable
    {
        /// <summary>
        /// The package the table is written into; it is also handed to ReportWhiteSpace and
        /// ReportComment.
        /// </summary>
        private WordprocessingDocument doc;
        /// <summary>
        /// The table built by Initialize; every row method appends to it.
        /// </summary>
        private Table table;

        
        public ReportTable(WordprocessingDocument doc, string header = "Measurement,Value")
        {
            this.doc = doc;
            this.table = Initialize(header);
            // Both this paragraph and the table are inserted before the section properties, the
            // paragraph first, so the blank paragraph ends up directly above the table.
            new ReportWhiteSpace(doc).Append();
            // The table goes before the body's closing section properties, which must stay last.
            var body = this.doc.MainDocumentPart.Document.Body;
            body.InsertBefore(table, body.LastChild as SectionProperties);
            
        }
        /// <summary>
        /// Adds a two-cell row: the header text, then one cell holding all value_uris in a single
        /// paragraph joined by spacer runs, so {"a","b"} shows "a b" when use_comments is false.
        /// The header cell never becomes a comment.
        /// </summary>
        public void WriteRow(string header, string[] value_uris, bool use_comments = true)
        {
            TableRow row = AddRow();
            TableCell headerCell = AddCell(false, header);
            TableCell valueCell = AddCell(use_comments, value_uris);
            row.Append(headerCell);
            row.Append(valueCell);
            table.Append(row);

        }

        /// <summary>
        /// Adds the header cell followed by one cell per entry, so three entries give a four-cell
        /// row; the grid columns set up by Initialize are not extended here.
        /// </summary>
        public void WriteHorizontalRow(string  header, string[] value_uris, bool use_comments = true)
        {
            TableRow row = AddRow();
            TableCell headerCell = AddCell(false, header);
            row.Append(headerCell);
            foreach(var uri in value_uris)
            {
                TableCell rowCell = AddCell(use_comments, uri);
                row.Append(rowCell);
            }
            table.Append(row);
        }

        /// <summary>
        /// Lets callers append a row they built themselves, for example with AddRow and
        /// AddCell(row, width, text).
        /// </summary>
        public void AppendRow(TableRow row)
        {
            table.Append(row);
        }


        private Table Initialize(string header_info)
        {
            // Each comma-separated piece becomes one column, so the default header gives two; a
            // header piece therefore cannot contain a comma.
            string[] headers = header_info.Split(',');
            Table table = new Table();

            //Set some table properties
            TableProperties tblProp = new TableProperties();
            // Width 0 with type Auto leaves the table's width to its content.
            tblProp.Append(
                new TableStyle() { Val = "TableGrid" },
                new TableWidth() { Width = "0", Type = TableWidthUnitValues.Auto },
                new TableLook() { Val = "0000" }
            );
            table.Append(tblProp);
            TableGrid grid = new TableGrid();
            table.Append(grid);
            //Table grid sets the overall grid, 
            //one column per header, each 1000 twips wide
            //Create columns
            foreach (var val in headers)
            {
                GridColumn gridCol = new GridColumn() { Width = "1000" };
                grid.Append(gridCol);
            }
            //Create a row object and add one table cell per header to the row
            TableRow tr = AddRow();
            foreach (var val in headers)
            {
                //We are using the same markup for all header cells
                TableCell td = AddCell(false, val);
                //Append the table cell to the table row
                tr.Append(td);
            }
            //Append the row to the table
            table.Append(tr);

            doc.MainDocumentPart.Document.Body.AppendChild(this.table);
            return table;
        }

        /// <summary>
        /// Public so callers can start a row for AppendRow; every row made here gets the same fixed
        /// revision ids.
        /// </summary>
        public TableRow AddRow()
        {
            return new TableRow() { RsidTableRowMarkRevision = "00894993", RsidTableRowAddition = "00D96191", RsidTableRowProperties = "00894993" };
        }

        /// <summary>
        /// Uses 1000 twips, matching each grid column created in Initialize.
        /// </summary>
        private TableCell AddCell(bool as_comment, params string[] text)
        {
            return AddCellAndWidth(as_comment, 1000, text);
        }

        public void AddCell(TableRow row, int width, string text)
        {
            TableCell cell = AddCellAndWidth( false, width, text);
            row.Append(cell);
        }

        /// <summary>
        /// Builds one cell whose width is in twentieths of a point (Dxa). All entries of text go
        /// into one paragraph, each in its own run, and every entry after the first is preceded by
        /// a spacer run holding a single space. With as_comment true each run shows only "T", and
        /// the entry's real text goes with that run to a new ReportComment. An empty text array
        /// leaves the cell with an empty paragraph.
        /// </summary>
        public TableCell AddCellAndWidth(bool as_comment, int width, params string[] text)
        {

            TableCell table_cell = new TableCell();
            //Create cell properties and set the width
            TableCellProperties tcb = new TableCellProperties();
            ConditionalFormatStyle tblStyle = new ConditionalFormatStyle()
            {
                Val = "000001000000",
                FirstRow = false,
                LastRow = false,
                FirstColumn = false,
                LastColumn = false,
                OddVerticalBand = false,
                EvenVerticalBand = true,
                OddHorizontalBand = false,
                EvenHorizontalBand = false,
                FirstRowFirstColumn = false,
                FirstRowLastColumn = false,
                LastRowFirstColumn = false,
                LastRowLastColumn = false
            };
            TableCellWidth tcw = new TableCellWidth() { Width = width.ToString(), Type = TableWidthUnitValues.Dxa };
            //Append the style and width to the cell properties

            tcb.Append(tblStyle);
            tcb.Append(tcw);

            //Do the same again with the text content, more or less exactly the same as above..
            Paragraph p = new Paragraph() { RsidParagraphMarkRevision = "00894993", RsidParagraphAddition = "00D96191", RsidRunAdditionDefault = "00894993" };
            
            // Marks the first entry, which gets no spacer before it.
            bool first = true;
            foreach (var t in text)
            {
                Run r = new Run();
                if (!first)
                {
                    Run spacer = new Run() { RsidRunProperties = "00894993" };
                    // Preserve keeps the lone space from being dropped as insignificant whitespace
                    // in the XML.
                    Text spacer_text = new Text() { Space = SpaceProcessingModeValues.Preserve };
                    spacer_text.Text = " ";
                    RunProperties rPr = new RunProperties();
                    FontSize fontSize = new FontSize() { Val = "16" };
                    FontSizeComplexScript fontSizeCs = new FontSizeComplexScript() { Val = "16" };

                    rPr.Append(fontSize);
                    rPr.Append(fontSizeCs);
                    spacer.Append(spacer_text);
                    ParagraphProperties pPrh = new ParagraphProperties();
                    ParagraphMarkRunProperties parMarkh = new ParagraphMarkRunProperties();
                    // Font sizes are in half-points, so 16 sets the paragraph mark to 8 pt.
                    FontSize markFontSize = new FontSize() { Val = "16" };
                    FontSizeComplexScript markFontSizeCs = new FontSizeComplexScript() { Val = "16" };

                    parMarkh.Append(markFontSize);
                    parMarkh.Append(markFontSizeCs);
                    pPrh.Append(parMarkh);
                    // Paragraph properties are set once, at the first spacer, ahead of all runs.
                    if (p.ParagraphProperties == null)
                    {
                        p.ParagraphProperties = pPrh;
                    }
                    p.Append(spacer);
                }
                Text txt = new Text();
                txt.Text = as_comment ? "T" : t;
                r.Append(txt);
                p.Append(r);
                if( as_comment)
                {
                    new ReportComment(doc, r, t);
                }
                first = false;
            }
            //Append properties and paragraph to the cell

            table_cell.Append(tcb);
             table_cell.Append(p);
            //Return the new table cell
            return table_cell;
        }
    }
}
