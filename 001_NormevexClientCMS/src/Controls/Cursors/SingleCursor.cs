using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Setpoint.Core.Domain.CMS;
using Setpoint.Core.Extensions;

namespace Normevex.Client.CMS.Controls.Cursors
{
	public class SingleCursor: SpectrumCursor
	{
		public static readonly Guid SingleType = Guid.NewGuid();

		public SingleCursor()
			: base(true)
		{
			VerticalTemplate = "DragVerticalLine";
			CursorTypeId = SingleType;
			Name = "Single";
			Template = "SingleLine";
			AddVertical = false;
		}

		/// <summary>
		/// This rebuilds every trace's reading at the primary trace's frequency and amplitude, so
		/// all values line up on one cursor line.
		/// </summary>
		protected override List<ChartValueDisplay> GetLabels(
			List<Tuple<Point, DataSample, Trace>> intercepts,
			int order = 0)
		{
			// grab the top-most trace as the primary cursor line
			var primary = intercepts.FirstOrDefault();
			// With no intercepts there is nothing to anchor the line, so the result is empty.
			if (primary == null)
			{
				return new List<ChartValueDisplay>();
			}
			CursorLines = new List<ChartValueDisplay>();
			var freq = primary.Item2.Frequency;
			var amp = primary.Item2.Double;
			// The primary sample's frequency and amplitude are converted back to a screen point,
			// and the intercept search is repeated from there.
			var triplePos = Host.ToScreenCoordinates(Host.GetSeriesControl(primary.Item3), freq, amp);
			// Order 1 keeps these labels separate from order-0 labels of other cursors.
			var result = base.GetLabels(FindIntercepts(triplePos), 1);

			// make the topmost cursor line a special label which manages the drawing of all the rest of the grid lines
			var topmost = result.First();
			// The topmost label carries offsets for every trace's reading, so one visual draws the
			// whole stack.
			topmost.TraceIntercepts = result.Select(x => new VisualIntercept
			{
				Pos = new Point(0, x.Point.Y - topmost.Y),
				Brush = x.Brush,
				Amplitude = x.Sample.Double,
				Frequency = x.Sample.Frequency,
				Label = x,
			}).ToList();

			// manage the visibility of the top cursor depending if there are others
			var spectrumChart = Host as SpectrumTrackingElement;
			if (spectrumChart != null)
			{
				// This only applies on a spectrum tracking chart. Elsewhere the visibility is left
				// as the host set it.
				topmost.CursorVisibility = spectrumChart.ShowSingle ? Visibility.Visible : Visibility.Collapsed;
			}

			// manage the visibility of the rest of the cursor lines
			var i = 0;
			foreach (var extra in result)
			{
				if (i > 0)
				{
					extra.TraceIntercepts = new List<VisualIntercept>
					{
						new VisualIntercept
						{
							Pos = new Point(0, extra.Point.Y - extra.Y),
							Brush = extra.Brush,
							Amplitude = extra.Sample.Double,
							Frequency = extra.Sample.Frequency,
							Label = extra,
						}
					};
					// The extra lines are drawn through the topmost label, so their own cursor is
					// hidden.
					extra.CursorVisibility = Visibility.Collapsed;
				}
				CursorLines.Append(extra);
				i++;
			}

			// sort cursor lines so color priority is consistent
			CursorLines = CursorLines.OrderBy(r => r.Trace.Id).ToList();
			return CursorLines;
		}
	}
}
