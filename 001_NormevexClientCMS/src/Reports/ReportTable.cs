/*
 * Builds a Word table at the end of the document body. The constructor makes a header row from a
 * comma-separated list, lets ReportWhiteSpace append its content, then appends the table after it.
 * WriteRow adds two-cell rows: a plain label, and a cell listing several values, each optionally
 * shown as a placeholder run carrying a ReportComment. AddRow, AddCell and AppendRow let callers
 * assemble rows with their own cell widths. Every cell is built by AddCellAndWidth.
 */
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Normevex.Client.CMS.Reports {
	public class ReportTable {
		private readonly WordprocessingDocument doc;
		private readonly Table table;

		/// <summary>
		/// The header is split on commas, so the default gives two columns, Measurement and Value.
		/// An empty string gives one column with an empty header cell.
		/// </summary>
		public ReportTable(WordprocessingDocument doc, string header = "Measurement,Value") {
			this.doc = doc;
			table = Initialize(header);

			var space = new ReportWhiteSpace(doc);
			space.Append();

			doc.MainDocumentPart.Document.Body.Append(table);
		}

		/// <summary>
		/// All entries of valueUris share one paragraph in the second cell, separated by space
		/// runs. An empty array yields a cell whose paragraph has no runs.
		/// </summary>
		public void WriteRow(string header, string[] valueUris, bool useComments = true) {
			var trow = AddRow();
			var c1 = AddCell(false, header);
			var c2 = AddCell(useComments, valueUris);

			trow.Append(c1);
			trow.Append(c2);

			table.Append(trow);
		}

		/// <summary>
		/// Adds a caller-built row unchanged, for example one from AddRow filled through
		/// AddCell(row, width, text).
		/// </summary>
		public void AppendRow(TableRow row) {
			table.Append(row);
		}

		private Table Initialize(string headerInfo) {
			var info = headerInfo.Split(',');

			var Table1 = new Table();

			// Create a TableProperties object and specify its style.
			var tblProp = new TableProperties(
				new TableStyle() { Val = "TableGrid" },
				new TableWidth() { Width = "0", Type = TableWidthUnitValues.Auto },
				new TableLook() { Val = "0000" });

			Table1.Append(tblProp);
			var tblGrid = new TableGrid();
			Table1.Append(tblGrid);
			// Adds one 1000-wide grid column per header entry, matching the default width AddCell
			// gives each cell.
			foreach (var _ in info) {
				var grid = new GridColumn() { Width = "1000" };
				tblGrid.Append(grid);
			}

			var headerRow = AddRow();
			foreach (var n in info) {
				var cell = AddCell(false, n);
				headerRow.Append(cell);
			}

			Table1.Append(headerRow);
			doc.MainDocumentPart.Document.Body.AppendChild(table);

			return Table1;
		}

		public TableRow AddRow() =>
			new TableRow() { RsidTableRowMarkRevision = "00894993", RsidTableRowAddition = "00D96191", RsidTableRowProperties = "00894993" };

		private TableCell AddCell(bool asComment, params string[] text) {
			return AddCellAndWidth(asComment, 1000, text);
		}

		public void AddCell(TableRow row, int width, string text) {
			var cell = AddCellAndWidth(false, width, text);
			row.Append(cell);
		}

		/// <summary>
		/// Width is in twentieths of a point (Dxa), so 1000 is 50 points. With asComment set, each
		/// entry is displayed as the letter T, and the entry text is handed to a ReportComment on
		/// that run.
		/// </summary>
		public TableCell AddCellAndWidth(bool asComment, int width, params string[] text) {
			var headerCell = new TableCell();
			var tcp = new TableCellProperties(
				new ConditionalFormatStyle() {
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
				},
				new TableCellWidth() {
					Width = width.ToString(),
					Type = TableWidthUnitValues.Dxa
				}
			);
			headerCell.Append(tcp);

			var hp = new Paragraph() {
				RsidParagraphMarkRevision = "00894993",
				RsidParagraphAddition = "00D96191",
				RsidRunAdditionDefault = "00894993"
			};

			bool first = true;
			foreach (var t in text) {
				var run = new Run();

				// A space run separates consecutive entries
				if (!first) {
					var runSpace = new Run() { RsidRunProperties = "00894993" };
					var text2 = new Text() { Space = SpaceProcessingModeValues.Preserve };
					text2.Text = " ";
					// FontSize counts half-points, so 16 sets the separating space in 8-point
					// type.
					var runProperties2 = new RunProperties(
						new FontSize() { Val = "16" },
						new FontSizeComplexScript() { Val = "16" }
					);
					runSpace.Append(runProperties2);
					runSpace.Append(text2);
					var paragraphMarkRunProperties2 = new ParagraphProperties(
						new ParagraphMarkRunProperties(
							new FontSize() { Val = "16" },
							new FontSizeComplexScript() { Val = "16" }
						)
					);
					// Paragraph properties are set once, at the first separator, ahead of all runs.
					if (hp.ParagraphProperties == null) {
						hp.ParagraphProperties = paragraphMarkRunProperties2;
					}
					hp.Append(runSpace);
				}

				var text1 = new Text();
				text1.Text = asComment ? "T" : t;
				run.Append(text1);
				hp.Append(run);

				// Each entry gets its own ReportComment, built from the run just appended and that
				// entry's text.
				if (asComment) {
					var comment = new ReportComment(doc, run, t);
				}

				first = false;
			}

			headerCell.Append(hp);

			return headerCell;
		}
	}
}
