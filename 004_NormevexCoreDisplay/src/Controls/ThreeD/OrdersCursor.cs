/*
 * Makes the 3D cursor follow an order value instead of a fixed column: current_orders is kept as
 * an absolute value and mapped to a column through the host on each row. Column steps nudge the
 * order by 0.1 without crossing the next whole order. Row steps skip rows where the order has no
 * usable column. The drawn cross-section comes from the host's points for that order and its
 * negative.
 */
using System;
using Arction.WPF.LightningChartUltimate;
using Arction.WPF.LightningChartUltimate.Series3D;
using Normevex.Core;


namespace Normevex.CoreDisplay.Controls.ThreeD
{
	public class OrdersCursor : StandardCursor
	{

		public OrdersCursor(IThreeDHost host) : base(host)
		{
		}

		public override void IncrementRow()
		{
			var next_row = this.currentRow;
			// Each call of the lambda advances the captured local, so TryChangeRow can keep
			// stepping the same way past unusable rows.
			TryChangeRow(() => ++next_row);
		}

		public override void DecrementRow()
		{
			var next_row = this.currentRow;
			TryChangeRow(() => --next_row);
		}

		public override void IncrementColumn()
		{
			var nextColumn = this.currentColumn;

			// Example: at 1.95 the cap is 2 and 2.05 exceeds it, so the proposal is 2; at 1.0 it
			// is 1.1.
			var max_order = Math.Truncate(current_orders) + 1;
			var proposed_order = current_orders + .1 > max_order ? max_order : current_orders + .1;
			this.invalidate_vertical_line = true;
			nextColumn = host.FindClosestColumn(proposed_order, currentRow);

			if (nextColumn == -1)
				return;

			// If the closest column is the current one, step one column anyway so the press still
			// moves unless already at the last column.
			if (nextColumn < (host.ColumnCount() - 1) && nextColumn == currentColumn)
				nextColumn = nextColumn + 1;

			if (host.GetPoint(currentRow, nextColumn).X >= 0)
			{
				UpdateColumn(nextColumn);
				UpdateOrders();
				Draw();
			}
		}

		public override void DecrementColumn()
		{
			var nextColumn = this.currentColumn;
			var min_order = Math.Truncate(current_orders);
			// From a whole order such as 2.0 the floor is 2 itself, so the proposal stays at 2 and
			// the one-column step below does the moving.
			var proposed_order = current_orders - .1 < min_order ? min_order : current_orders - .1;
			this.invalidate_vertical_line = true;
			nextColumn = host.FindClosestColumn(proposed_order, currentRow);
			if (nextColumn == -1)
				return;

			if (nextColumn > 0 && nextColumn == currentColumn)
				nextColumn = nextColumn - 1;


			if (host.GetPoint(currentRow, nextColumn).X >= 0)
			{
				UpdateColumn(nextColumn);
				UpdateOrders();
				Draw();
			}
		}


		protected override SurfacePoint NegativePosition()
		{
			var point = host.GetOrderPoint(current_orders * -1, currentRow);
			return new SurfacePoint(point.X, point.Y, point.Z, DefaultColors.AnnotationArrowWPF);
		}

		protected override SurfacePoint PositivePosition()
		{
			var point = host.GetOrderPoint(current_orders, currentRow);
			return new SurfacePoint(point.X, point.Y, point.Z, DefaultColors.AnnotationArrowWPF);
		}

		protected override PointLineSeries3D GetVerticalSeries(LightningChartUltimate chart, int xColIndex, bool positive)
		{
			var order = positive ? current_orders : (current_orders * -1);
			var points = host.GetOrderPoints(order);

			var sline = CreateSeriesOutline(chart);
			sline.Points = points.ToArray();	
			return sline;
		}

		/// <summary>
		/// Keeps the current order and finds its column on the new row; base.Move is called
		/// directly, so current_orders is not recomputed.
		/// </summary>
		public override void Move(int row)
		{
			var nextColumn = host.FindClosestColumn(current_orders, row);
			base.Move(row, nextColumn);
		}

		public override void Move(int row, int column)
		{
			// Absolute value, so a point on the negative side tracks the same order as its
			// positive mirror.
			current_orders = Math.Abs(host.GetOrder(row, column));
			base.Move(row, column);
		}

		private void TryChangeRow(Func<int> getNextRow)
		{
			int next_row = getNextRow();

			var rowChanged = false;
			while (!rowChanged && IsValidRow(next_row))
			{
				var next_col = host.FindClosestColumn(this.current_orders, next_row);
				// A closest column of 0 or -1 counts as no match; if no row in that direction
				// matches, the row is left unchanged.
				if (next_col > 0)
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


		private void UpdateOrders()
		{
			// Column 0 leaves the previous order in place.
			if (currentColumn > 0)
			{
				this.current_orders = Math.Abs(host.GetOrder(this.currentRow, this.currentColumn));
				Log.AtDebug("Orders is" + current_orders);
			}
		}

		protected override double GetOrder()
		{
			// Rounded to one decimal for display, e.g. 1.96 becomes 2.0.
			return Math.Round(current_orders, 1);
		}
	}
}
