/*
 * Keeps a row/column cursor on a 3D surface owned by an IThreeDHost. It highlights the current row
 * with a wider line and draws vertical cross-section lines through the matching positive column
 * and, when present, the negative column. Navigation methods change currentRow or currentColumn,
 * set the matching invalidate flag and call Draw. Draw redraws the row, then the columns, but only
 * where a flag is set, and clears that flag. Chart changes go through host.Draw callbacks, and the
 * created lines are kept in verticalLines so they can be removed later and so Visible can report
 * whether any are shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Arction.WPF.LightningChartUltimate;
using Arction.WPF.LightningChartUltimate.Series3D;
using Normevex.Core;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Extensions;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Controls.ThreeD
{
	public class StandardCursor : IThreeDCursor, IDisposable
	{
		protected int currentColumn = 0;
		protected int currentRow = 0;
		/// <summary>
		/// Row that currently carries the highlight, so it can be reset after currentRow has moved
		/// on.
		/// </summary>
		private int previousRow = 0;
		protected IThreeDHost host;
		/// <summary>
		/// Starts at 1 and is reset to 1 when a hidden cursor is moved to column 0 or below;
		/// subclasses that track orders keep it up to date.
		/// </summary>
		protected double current_orders = 1;

		private List<PointLineSeries3D> verticalLines = new List<PointLineSeries3D>();

		public const float rowHighlightWidth = 2f;
		public const float cursorHighlightIncreaseWidth = 3f;

		/// <summary>
		/// Dirty flags read by DrawRow and DrawColumns; volatile makes each read see the latest
		/// write from any thread. Both start true so the first Draw draws everything.
		/// </summary>
		protected volatile bool invalidate_horizontal_line = true;
		protected volatile bool invalidate_vertical_line = true;

		public StandardCursor(IThreeDHost host)
		{
			this.host = host;
		}

		/// <summary>
		/// This is what increments the current column.
		/// This also sets the invalidate_vertical_line flag
		/// so that the next Draw call will remove the old
		/// LineSeriese3D object and redraw a new one
		/// at the next column.
		/// </summary>
		public virtual void IncrementColumn()
		{
			if (this.currentColumn + 1 < host.ColumnCount())
			{
				this.invalidate_vertical_line = true;
				this.currentColumn++;
				this.Draw();
			}
		}

		public virtual void DecrementColumn()
		{
			if (this.currentColumn > 0)
			{
				this.invalidate_vertical_line = true;
				this.currentColumn--;
				this.Draw();
			}
		}

		public virtual void IncrementRow()
		{
			var next_row = this.currentRow;
			// At the last row nothing happens; rows the host lacks are then passed over by
			// TryChangeRow.
			if (CanIncrementRow())
			{
				TryChangeRow(() => ++next_row);
			}
		}

		public virtual void DecrementRow()
		{
			var next_row = this.currentRow;
			if (CanDecrementRow())
			{
				TryChangeRow(() => --next_row);
			}
		}

		public virtual void Move(int row)
		{
			Move(row, this.currentColumn);

		}

		public virtual void Move(int row, int column)
		{
			// A hidden cursor (no vertical lines) gets both parts redrawn even when the position
			// is unchanged.
			if (column != currentColumn || !Visible)
			{
				this.invalidate_vertical_line = true;
			}

			if (row != currentRow || !Visible)
			{
				this.invalidate_horizontal_line = true;

			}

			this.currentRow = row;
			this.currentColumn = column;


			// When nothing is shown and no real column was given, the cursor starts at order 1
			// rather than at column 0.
			if (!Visible && column <= 0)
			{
				this.DefaultCrosssectionTo1X();
			}

			this.Draw();
		}


		private void TryChangeRow(Func<int> getNextRow)
		{
			int next_row = getNextRow();
			bool rowChanged = false;

			// Walks in one direction until a row the host has is found; if the edge comes first,
			// the row and highlight stay as they were.
			while (!rowChanged && IsValidRow(next_row))
			{
				if (host.HasRow(next_row))
				{
					this.currentRow = next_row;
					this.invalidate_horizontal_line = true;
					this.Draw();
					rowChanged = true;
				}
				else
				{
					next_row = getNextRow();
				}
			}
		}


		public void Draw()
		{
			// Row first, then columns; each step runs through Log.It under its own label.
			Log.It("3D Cursor Draw Row", DrawRow, 0);
			Log.It("3D Cursor Draw Columns", DrawColumns, 0);
		}

		public void Hide()
		{
			// Setting this flag makes the next Draw restore the vertical lines; the row flag is
			// left alone, but Move sets it again whenever no lines are shown.
			this.invalidate_vertical_line = true;
			ClearRowHighlight();
			ClearCrossSectionCursors();
		}


		public Tuple<int, int> GetRowColumn()
		{
			return Tuple.Create(currentRow, currentColumn);
		}


		private void DefaultCrosssectionTo1X()
		{
			Log.AtDebug("default to 1X");
			current_orders = 1;
			var closestcolumn = host.FindClosestColumn(this.current_orders, currentRow);
			// With no column near order 1 on this row, it falls back to the last column.
			if (closestcolumn >= 0)
			{
				currentColumn = closestcolumn;
			}
			else
			{
				currentColumn = host.ColumnCount() - 1;
			}

			invalidate_vertical_line = true;
		}

		private void DrawColumns()
		{
			if (invalidate_vertical_line)
			{
				invalidate_vertical_line = false;
				ClearCrossSectionCursors();

				int negative_column = host.GetXColumnForNegative(currentRow, currentColumn);

				int positive_column = host.GetXColumnForPositive(currentRow, currentColumn);

				this.HighlightVerticalCrossSection(positive_column, currentRow, true);
				// The negative line is drawn only for a column above 0, while this method always
				// draws the positive line.
				if (negative_column > 0)
				{
					this.HighlightVerticalCrossSection(negative_column, currentRow, false);
				}
			}
		}


		private void ClearCrossSectionCursors()
		{
			foreach (var line in verticalLines)
			{
				// Each removal runs inside host.Draw with the chart it supplies; the list is
				// emptied here regardless of when those callbacks run.
				host.Draw(c =>
				{
					line.Clear();
					line.LineVisible = false;
					c.View3D.PointLineSeries3D.Remove(line);
				});
			}

			verticalLines.Clear();
		}

		private void ClearRowHighlight()
		{
			// Resets the previously highlighted row to the normal width of 2.
			host.Draw(c => host.SetRowAttributes(previousRow, false, StandardCursor.rowHighlightWidth));
		}

		private void HighlightVerticalCrossSection(int xColIndex, int row, bool postiveCrossSection)
		{
			// The new series is added to verticalLines inside the callback, so Visible reports
			// true only once the callback has run.
			host.Draw(c => verticalLines.Add(GetVerticalSeries(c, xColIndex, postiveCrossSection)));
		}


		protected virtual PointLineSeries3D GetVerticalSeries(LightningChartUltimate chart, int xColIndex, bool positive)
		{
			var sline = CreateSeriesOutline(chart);
			var slineCoords = new List<SeriesPoint3D>();

			if (xColIndex < host.ColumnCount())
			{
				SurfacePoint srpoint = default(SurfacePoint);
				// Collects one point per row at this column and skips points whose Z row is
				// invalid.
				for (int rowc = 0; rowc < host.RowCount(); rowc++)
				{
					srpoint = host.GetPoint(rowc, xColIndex);
					var notlastrow = !(rowc == host.RowCount());
					if (!srpoint.IsInvalidZRow() || !notlastrow)
					{
						double y = 0.0;
						// Points are lifted above the surface so the line stays visible: for Y
						// below 1 the lift is based on the Y-axis maximum, otherwise on Y itself.
						if (srpoint.Y < 1)
						{
							y = srpoint.Y + chart.View3D.YAxisPrimary3D.Maximum.PercentageOf(2);
						}
						else
						{
							y = srpoint.Y.AddPercentage(2);
						}

						slineCoords.Add(new SeriesPoint3D(srpoint.X, y, srpoint.Z));
					}
				}

				var min_curs = chart.View3D.ZAxisPrimary3D.Minimum;
				var max_curs = chart.View3D.ZAxisPrimary3D.Maximum;


				var max_post_line = host.YDataRange().Item1;
				var min_post_line = host.YDataRange().Item1;

				// With no collected points, both ends fall back to the first item of the host's Y
				// data range.
				if (slineCoords.Any())
				{
					min_post_line = slineCoords.Last().Y;
				}

				if (slineCoords.Any())
				{
					max_post_line = slineCoords.First().Y;
				}
				var findXonFirstRow = host.GetPoint(host.FirstNonZeroRow(), xColIndex).X;

				// need to add beginning and end points
				slineCoords.Insert(0, new SeriesPoint3D(findXonFirstRow, max_post_line, min_curs));
				// These extra end points sit at the Z-axis minimum and maximum, stretching the
				// line across the whole Z range at the X of the first non-zero row.
				slineCoords.Add(new SeriesPoint3D(findXonFirstRow, min_post_line, max_curs));

			}
			else
			{
				// An out-of-range column still returns a series, with no points, that is already
				// added to the chart.
				Log.AtError("Failed to set cursor due to indexing error");
			}
			
			sline.Points = slineCoords.ToArray();
			return sline;
		}

		protected PointLineSeries3D CreateSeriesOutline(LightningChartUltimate chart)
		{
			// The series is added to the chart here; callers keep it in verticalLines so it can be
			// removed later.
			var sline = new PointLineSeries3D(
				  chart.View3D,
				  Axis3DBinding.Primary,
				  Axis3DBinding.Primary,
				  Axis3DBinding.Primary);

			sline.LineStyle.Pattern = LinePattern.Solid;
			sline.LineStyle.Width = StandardCursor.rowHighlightWidth;
			sline.PointsVisible = false;
			// The line itself does not respond to the mouse.
			sline.MouseInteraction = false;

			sline.LineStyle.AntiAliasing = LineAntialias.Normal;

			sline.LineStyle.Width = 3;
			sline.LineStyle.Color = host.CursorXForeground.Color;
			chart.View3D.PointLineSeries3D.Add(sline);

			return sline;
		}

		public bool Visible
		{
			// True while any cross-section line is stored.
			get { return verticalLines.Any(); }
			set
			{
			}
		}

		private void DrawRow()
		{
			if (invalidate_horizontal_line)
			{
				invalidate_horizontal_line = false;
				// Clears the old row before highlighting the new one with width 3 and recording it
				// in previousRow, so the next change can undo it.
				this.ClearRowHighlight();
				this.host.SetRowAttributes(this.currentRow, true, cursorHighlightIncreaseWidth);
				this.previousRow = this.currentRow;
			}
		}

		public void Dispose()
		{
			this.Hide();
			// Navigation and drawing calls after this reach the null host.
			this.host = null;
		}

		protected void UpdateColumn(int column)
		{
			// Clamps to the last column, e.g. with 10 columns a request for 12 gives 9.
			if (column < host.ColumnCount())
			{
				currentColumn = column;
			}
			else
			{
				currentColumn = host.ColumnCount() - 1;

			}
		}


		protected bool CanIncrementRow()
		{
			return currentRow < (host.RowCount() - 1);
		}

		protected bool CanDecrementRow()
		{
			return currentRow > 0;
		}

		protected bool IsValidRow(int row)
		{
			// Valid rows run from 0 to RowCount - 1.
			return row < host.RowCount() && row >= 0;
		}

		protected virtual SurfacePoint PositivePosition()
		{
			int column = host.GetXColumnForPositive(this.currentRow, this.currentColumn);
			return host.GetPoint(this.currentRow, column);
		}

		protected virtual SurfacePoint NegativePosition()
		{
			int column = host.GetXColumnForNegative(this.currentRow, this.currentColumn);
			// Without a negative column, a default point with Y of 0 is returned, which
			// GetCurrentPosition then leaves out.
			if (column >= 0)
			{
				return host.GetPoint(this.currentRow, column);
			}

			return default(SurfacePoint);
		}

		protected virtual double GetOrder()
		{
			return host.GetOrder(this.currentRow, this.currentColumn);
		}

		protected virtual double GetSpeed()
		{
			return host.GetRowSpeed(this.currentRow);
		}

		protected virtual DateTime GetTime()
		{
			return host.GetRowTime(this.currentRow);
		}

		protected virtual State GetState()
		{
			return new State(State.Empty.SequenceNumber, host.GetRowState(this.currentRow), 0L);
		}

		protected virtual string GetColor()
		{
			var color = host.GetRowColor(currentRow);
			// A value without # is read as a decimal integer whose bytes, from high to low, are
			// alpha, blue, green and red; e.g. 4278190335 (0xFF0000FF) becomes #FFFF0000. A
			// non-numeric value makes Convert.ToInt64 throw.
			if (color != string.Empty && !color.StartsWith("#"))
			{
				var intcolor = Convert.ToInt64(color);
				// need to convert an int color to hex
				var A = Convert.ToByte((intcolor & 0xFF000000) >> 24);
				var B = Convert.ToByte((intcolor & 0x00FF0000) >> 16);
				var G = Convert.ToByte((intcolor & 0x0000FF00) >> 8);
				var R = Convert.ToByte((intcolor & 0x000000FF));
				color = System.Windows.Media.Color.FromArgb(A, R, G, B).ToString();
			}

			return color;
		}

		public IEnumerable<ChartValueDisplay> GetCurrentPosition()
		{
			var position = PositivePosition();
			var negative = NegativePosition();

			var order = GetOrder();

			var speed = GetSpeed();

			var time = GetTime();
			var color = GetColor();
			var state = GetState();

			var results = new List<ChartValueDisplay>();

			// The positive entry is always added; the negative one comes before it only when its Y
			// is non-zero.
			if (negative.Y != 0)
			{
				// TimeOffset carries the order, negated on this side, and Frequency carries the
				// point's X value.
				results.Add(new ChartValueDisplay()
				{
					Sample = new DataSample(DateTime.Now, negative.Y)
					{
						Status = ValueStatus.Suspect,
						TimeOffset = (order * -1),
						Frequency = negative.X,
						Speed = speed,
						DateTime = time,
						State = state,
						DataDotColor = color
					},

					NameId = "negative"
				});
			}

			results.Add(new ChartValueDisplay()
			{
				Sample = new DataSample(DateTime.Now, position.Y)
				{
					Status = ValueStatus.Suspect,
					TimeOffset = order,
					Frequency = position.X,
					Speed = speed,
					DateTime = time,
					State = state,
					DataDotColor = color
				},

				NameId = "positive"
			});

			return results;
		}

		/// <summary>
		/// Exposes the vertical-line flag so a caller can force or cancel the next column redraw.
		/// </summary>
		public bool LinesChanged
		{
			get { return this.invalidate_vertical_line; }
			set { this.invalidate_vertical_line = value; }
		}
	}
}
